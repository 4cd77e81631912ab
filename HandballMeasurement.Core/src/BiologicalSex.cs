namespace HandballMeasurement.Core;

// Recorded per participant. In the subject catalog it is written by member name
// through JsonStringEnumConverter.
public enum BiologicalSex
{
    /// <summary>
    /// Zero is the default, so a subject with no stored value reads as Unspecified.
    /// </summary>
    Unspecified = 0,
    Male = 1,
    Female = 2,
    Other = 3,
}
