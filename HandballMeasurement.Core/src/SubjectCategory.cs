namespace HandballMeasurement.Core;

// Fixed participant category list. In the subject catalog it is written by member name
// through JsonStringEnumConverter.
public enum SubjectCategory
{
    /// <summary>
    /// Names are persisted, so renaming a member breaks existing catalog files.
    /// </summary>
    Unspecified = 0,
    ElementarySchool = 1,
    MiddleSchool = 2,
    HighSchool = 3,
    UniversityStudent = 4,
    ProAthlete = 5,
    AmateurAdult = 6,
}
