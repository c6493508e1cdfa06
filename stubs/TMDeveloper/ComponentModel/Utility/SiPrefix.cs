// Stand-in for the test executive's framework (not the maker's code): an SI prefix (its power of ten and symbol).
namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public struct SiPrefix
    {
        public static readonly SiPrefix Default = new SiPrefix(0, "");

        public SiPrefix(int value, string symbol)
            : this()
        {
            Value = value;
            Symbol = symbol;
        }

        /// <summary>The power of ten.</summary>
        public int Value { get; private set; }

        public string Symbol { get; private set; }
    }
}
