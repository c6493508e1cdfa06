// Stand-in for the test executive's framework (not the maker's code): a request for calibration data.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>
    /// Asks for the calibration data of a subject, label and type that is valid at <see cref="TimeStamp"/>
    /// (now, unless given) and, when <see cref="Duration"/> is not zero, no older than that.
    /// </summary>
    public class CalibrationDataRequest
    {
        public CalibrationDataRequest(object subjectOfCalibration, string label, Type type)
            : this(subjectOfCalibration, label, type, DateTime.Now, TimeSpan.Zero)
        {
        }

        public CalibrationDataRequest(object subjectOfCalibration, string label, Type type, DateTime timeStamp, TimeSpan duration)
        {
            SubjectOfCalibration = subjectOfCalibration;
            Label = label;
            Type = type;
            TimeStamp = timeStamp;
            Duration = duration;
        }

        public object SubjectOfCalibration { get; private set; }

        public string Label { get; private set; }

        public Type Type { get; private set; }

        public DateTime TimeStamp { get; private set; }

        public TimeSpan Duration { get; private set; }

        /// <summary>True if data with these header values answers the request.</summary>
        public bool IsAMatch(string subjectOfCalibration, string label, string typeFullName, DateTime created, DateTime expires)
        {
            return IsAffected(subjectOfCalibration, label, typeFullName, created, expires, true);
        }

        /// <summary>
        /// True if data with these header values is the request's subject, label (""/"*"/null = any) and type
        /// (null = any); when <paramref name="checkTime"/> is set, it must also be valid at the request's time.
        /// </summary>
        public bool IsAffected(string subjectOfCalibration, string label, string typeFullName, DateTime created, DateTime expires, bool checkTime)
        {
            if (!string.Equals(subjectOfCalibration, SubjectOfCalibration as string, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(Label) && Label != "*" && !string.Equals(label, Label, StringComparison.OrdinalIgnoreCase))
                return false;
            if (Type != null && typeFullName != Type.FullName)
                return false;
            if (!checkTime)
                return true;
            return created <= TimeStamp && expires >= TimeStamp
                && (Duration == TimeSpan.Zero || created >= TimeStamp - Duration);
        }

        public override string ToString()
        {
            return string.Format("SubjectOfCalibration={0}, Label={1}, Type={2}, TimeStamp={3:o}, Duration={4}", SubjectOfCalibration, Label, Type, TimeStamp, Duration);
        }
    }
}
