// Stand-in for the test executive's framework (not the maker's code): calibration data and its standard properties.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Data
{
    /// <summary>Calibration data: what was calibrated, when, how, and until when it is valid.</summary>
    public class CalibrationData : TmDataComponent
    {
        private Guid uniqueIdentifier = Guid.NewGuid();

        public CalibrationData()
        {
            TimeStamp = DateTime.Now;
            Expiration = DateTime.MaxValue;
            EnvironmentalConditions = new EnvironmentalConditions();
        }

        [Standard(true)]
        public Guid UniqueIdentifier
        {
            get { return uniqueIdentifier; }
        }

        [Standard(true)]
        public string SubjectOfCalibration { get; set; }

        [Standard(true)]
        public string Label { get; set; }

        [Standard(true)]
        public string Agency { get; set; }

        [Standard(true)]
        public string ProcedureName { get; set; }

        [Standard(true)]
        public string ProcedureReference { get; set; }

        [Standard(true)]
        public DateTime TimeStamp { get; set; }

        [Standard(true)]
        public DateTime Expiration { get; set; }

        [Standard(true)]
        public string TraceabilityStatus { get; set; }

        [Standard(true)]
        public EnvironmentalConditions EnvironmentalConditions { get; set; }

        public void SetUniqueIdentifier(Guid id)
        {
            uniqueIdentifier = id;
        }
    }
}
