// Stand-in for the test executive's framework (not the maker's code): one end of a connection: a port of an asset.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class PathEnd
    {
        public PathEnd()
        {
        }

        public PathEnd(string assetName, string portName)
        {
            AssetName = assetName;
            PortName = portName;
        }

        public string AssetName { get; set; }
        public string PortName { get; set; }

        /// <summary>True where the end names no asset or no port: nothing is connected there.</summary>
        public bool IsUnconnected
        {
            get { return string.IsNullOrEmpty(AssetName) || string.IsNullOrEmpty(PortName); }
        }

        public override bool Equals(object obj)
        {
            PathEnd other = obj as PathEnd;
            return other != null && (AssetName ?? "") == (other.AssetName ?? "") && (PortName ?? "") == (other.PortName ?? "");
        }

        public override int GetHashCode()
        {
            return (AssetName ?? "").GetHashCode() ^ (PortName ?? "").GetHashCode() * 31;
        }

        public override string ToString()
        {
            return AssetName + "." + PortName;
        }
    }
}
