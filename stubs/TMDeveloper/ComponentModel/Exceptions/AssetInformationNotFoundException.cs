// Stand-in for the test executive's framework (not the maker's code): an asset whose manufacturer information is missing.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class AssetInformationNotFoundException : AssetResourceAcquisitionException
    {
        public AssetInformationNotFoundException() { }
        public AssetInformationNotFoundException(string message) : base(message) { }
        public AssetInformationNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}
