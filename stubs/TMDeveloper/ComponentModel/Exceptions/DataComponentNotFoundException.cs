// Stand-in for the test executive's framework (not the maker's code): requested data not found.
namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    /// <summary>No data matches a request.</summary>
    public class DataComponentNotFoundException : DataComponentException
    {
        public DataComponentNotFoundException(string message)
            : base(message)
        {
        }

        public DataComponentNotFoundException(string message, object request)
            : base(message)
        {
            Request = request;
        }

        /// <summary>The request that found nothing.</summary>
        public object Request { get; set; }
    }
}
