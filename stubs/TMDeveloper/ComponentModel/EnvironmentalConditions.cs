// Stand-in for the test executive's framework (not the maker's code): the conditions a calibration was made in.
using System;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>Temperature, humidity, pressure and line frequency; each NaN when unknown.</summary>
    [Serializable]
    public class EnvironmentalConditions
    {
        public EnvironmentalConditions()
            : this(EnvironmentalCondition.NaN, EnvironmentalCondition.NaN, EnvironmentalCondition.NaN)
        {
        }

        public EnvironmentalConditions(EnvironmentalCondition temperature, EnvironmentalCondition relativeHumidity, EnvironmentalCondition atmosphericPressure)
            : this(temperature, relativeHumidity, atmosphericPressure, EnvironmentalCondition.NaN)
        {
        }

        public EnvironmentalConditions(EnvironmentalCondition temperature, EnvironmentalCondition relativeHumidity, EnvironmentalCondition atmosphericPressure, EnvironmentalCondition lineFrequency)
        {
            Temperature = temperature;
            RelativeHumidity = relativeHumidity;
            AtmosphericPressure = atmosphericPressure;
            LineFrequency = lineFrequency;
        }

        public EnvironmentalCondition Temperature { get; private set; }

        public EnvironmentalCondition RelativeHumidity { get; private set; }

        public EnvironmentalCondition AtmosphericPressure { get; private set; }

        public EnvironmentalCondition LineFrequency { get; private set; }
    }
}
