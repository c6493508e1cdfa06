// Stand-in for the test executive's framework (not the maker's code): replaces logical assets of path ends by the physical assets connected to them.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public interface ILogicalAssetReplacer
    {
        string[] LogicalAssetReplacements(Path path, PathEnd end);
        bool IsLogicalAsset(string assetName);
        string ReplaceLogicalAsset(Path path, PathEnd end);
    }
}
