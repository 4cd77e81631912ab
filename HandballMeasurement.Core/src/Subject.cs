namespace HandballMeasurement.Core;

public sealed class Subject
{
    /// <summary>Operator-visible label, e.g. "A". Becomes the subject identifier in the recording. See <see cref="IsValidId"/>.</summary>
    public string Id { get; set; } = "";

    /// <summary>Optional operator free text.</summary>
    public string? Notes { get; set; }

    /// <summary>Age in years; null = not entered.</summary>
    public int? Age { get; set; }

    public BiologicalSex Sex { get; set; } = BiologicalSex.Unspecified;

    public SubjectCategory Category { get; set; } = SubjectCategory.Unspecified;

    /// <summary>Free-form key/value extras adjacent to <see cref="Notes"/>.</summary>
    public Dictionary<string, string> Extra { get; set; } = new();

    /// <summary>
    /// Set when the object is constructed; deserialization overwrites it with the stored value.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Shallow copy for a form working draft; <see cref="Extra"/> is the same dictionary
    /// instance as in the original. <see cref="SubjectRepository.Upsert"/> writes the copy back into the list.</summary>
    public Subject ShallowCopy() => (Subject)MemberwiseClone();

    /// <summary>A subject ID must be non-empty printable ASCII without whitespace and without any of
    /// <c>\ / : * ? " &lt; &gt; |</c>, which are illegal in Windows file names.</summary>
    public static bool IsValidId(string id)
    {
        // Whitespace-only ids are rejected here; embedded whitespace is rejected by the range
        // check below.
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        const string IllegalChars = "\\/:*?\"<>|";
        foreach (var c in id)
        {
            // Only 0x21 to 0x7E pass, so spaces, control characters and all non-ASCII letters are
            // rejected.
            if (c is < '\x21' or > '\x7E' || IllegalChars.Contains(c))
            {
                return false;
            }
        }

        return true;
    }
}
