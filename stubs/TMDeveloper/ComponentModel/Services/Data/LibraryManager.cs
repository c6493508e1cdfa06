// Stand-in for the test executive's framework (not the maker's code): the library's validation results.
namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>The library service; here only the result of validating a library item.</summary>
    public class LibraryManager
    {
        /// <summary>Outcome of a validation (Error, Success and Failure are older names of the first three).</summary>
        public enum ValidationDataStatus
        {
            NotFound,
            Valid,
            Invalid,
            Error = NotFound,
            Success = Valid,
            Failure = Invalid
        }

        /// <summary>Why a validation came out as it did.</summary>
        public class ValidationDataInfo
        {
            public ValidationDataInfo(string message)
            {
                Message = message;
            }

            public string Message { get; private set; }
        }

        /// <summary>The validation of one adapter key.</summary>
        public class ValidationData
        {
            public ValidationData(ValidationDataStatus status, string typeName, string adapterName, string adapterKey)
                : this(status, typeName, adapterName, adapterKey, null)
            {
            }

            public ValidationData(ValidationDataStatus status, string typeName, string adapterName, string adapterKey, ValidationDataInfo info)
            {
                Status = status;
                TypeName = typeName;
                AdapterName = adapterName;
                AdapterKey = adapterKey;
                Info = info;
            }

            public ValidationDataStatus Status { get; private set; }

            public string TypeName { get; private set; }

            public string AdapterName { get; private set; }

            public string AdapterKey { get; private set; }

            public ValidationDataInfo Info { get; private set; }
        }
    }
}
