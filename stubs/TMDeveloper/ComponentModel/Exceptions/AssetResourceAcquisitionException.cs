// Stand-in for the test executive's framework (not the maker's code): an asset that the station doesn't define or can't hand out.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class AssetResourceAcquisitionException : TmException
    {
        public AssetResourceAcquisitionException() { }
        public AssetResourceAcquisitionException(string message) : base(message) { }
        public AssetResourceAcquisitionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
