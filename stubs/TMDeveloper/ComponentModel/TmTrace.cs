// Stand-in for the test executive's framework (not the maker's code): trace levels, the framework's trace switch and a trace record.
using System;
using System.Diagnostics;

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum TmTraceLevel
    {
        Error,
        Warning,
        Status,
        Info,
        Info3,
        Verbose
    }

    public class TmTraceSwitch : TraceSwitch
    {
        public static readonly TmTraceSwitch StationSwitch = new TmTraceSwitch("Station", "Station services");
        public static readonly TmTraceSwitch DataSwitch = new TmTraceSwitch("Data", "Data services");
        public static readonly TmTraceSwitch ConnectionSwitch = new TmTraceSwitch("Connection", "Connection service");

        /// <summary>Status messages (state changes) are traced from the Info level up.</summary>
        public bool TraceStatus
        {
            get { return TraceInfo; }
        }

        /// <summary>The most detailed information level.</summary>
        public bool TraceInfo3
        {
            get { return TraceVerbose; }
        }

        public TmTraceSwitch(string displayName, string description) : base(displayName, description) { }
    }

    public class TmTraceEntry
    {
        public TmTraceEntry(object source, TmTraceSwitch traceSwitch, TmTraceLevel level, string format, params object[] args)
            : this(source, traceSwitch, level, null, args == null || args.Length == 0 ? format : string.Format(format, args))
        {
        }

        public TmTraceEntry(object source, TmTraceSwitch traceSwitch, TmTraceLevel level, Exception exception)
            : this(source, traceSwitch, level, exception, exception == null ? string.Empty : exception.Message)
        {
        }

        public TmTraceEntry(object source, TmTraceSwitch traceSwitch, TmTraceLevel level, Exception exception, string format, params object[] args)
            : this(source, traceSwitch, level, exception, args == null || args.Length == 0 ? format : string.Format(format, args))
        {
        }

        public TmTraceEntry(object source, TmTraceSwitch traceSwitch, TmTraceLevel level, Exception exception, string message)
        {
            Source = source;
            Switch = traceSwitch;
            Level = level;
            Exception = exception;
            Message = message;
        }

        public object Source { get; private set; }
        public TmTraceSwitch Switch { get; private set; }
        public TmTraceLevel Level { get; private set; }
        public Exception Exception { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            return Level + ": " + Message + (Exception == null ? "" : " (" + Exception.Message + ")");
        }
    }
}
