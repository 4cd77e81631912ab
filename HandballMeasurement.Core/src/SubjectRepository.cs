using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HandballMeasurement.Core;

// Persisted as a JSON list (by default under LocalApplicationData/HandballMeasurement/subjects.json).
// Whole-file rewrite via .tmp + File.Replace; the catalog is small.
public sealed class SubjectRepository
{
    public SubjectRepository(string filePath) => FilePath = filePath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HandballMeasurement", "subjects.json");

    public string FilePath { get; set; }

    public List<Subject> Subjects { get; private set; } = new();

    // The file that Load could not read; Save keeps it rather than overwrite it.
    private string? _unreadablePath;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public void Load()
    {
        if (!File.Exists(FilePath))
        {
            Subjects = new List<Subject>();
            return;
        }

        try
        {
            var json = File.ReadAllText(FilePath);
            // A JSON "null" file yields null here and is treated as an empty catalog.
            Subjects = JsonSerializer.Deserialize<List<Subject>>(json, Options) ?? new List<Subject>();
            _unreadablePath = null;
        }
        catch
        {
            // Corrupt/garbage file — the catalog is empty and the caller gets the error. The file
            // is kept: Save does not overwrite it (and then its .bak) with the empty catalog.
            Subjects = new List<Subject>();
            _unreadablePath = FilePath;
            throw;
        }
    }

    public void Save()
    {
        if (FilePath == _unreadablePath)
        {
            throw new IOException($"{FilePath} could not be read, so it is not overwritten.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The full file is written to .tmp first, so a crash mid-write leaves the previous file
        // intact.
        var tmpPath = FilePath + ".tmp";
        var json = JsonSerializer.Serialize(Subjects, Options);
        File.WriteAllText(tmpPath, json);
        if (File.Exists(FilePath))
        {
            // File.Replace swaps the new file in and keeps the previous contents as .bak.
            File.Replace(tmpPath, FilePath, FilePath + ".bak", ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tmpPath, FilePath);
        }
    }

    public Subject? Find(string id) => Subjects.FirstOrDefault(s => s.Id == id);

    public void Upsert(Subject s)
    {
        // The passed object is stamped and stored as is, so the caller's instance becomes the
        // catalog entry.
        s.UpdatedAtUtc = DateTime.UtcNow;
        // Ids are matched with exact ordinal equality, so "a" and "A" are different subjects.
        var idx = Subjects.FindIndex(x => x.Id == s.Id);
        if (idx < 0)
        {
            Subjects.Add(s);
        }
        else
        {
            Subjects[idx] = s;
        }
    }

    public bool Remove(string id)
    {
        var idx = Subjects.FindIndex(s => s.Id == id);
        if (idx < 0)
        {
            return false;
        }

        Subjects.RemoveAt(idx);
        return true;
    }

    /// <summary>"A","B",…,"Z","AA","AB",… — next label after the highest letter-only id in the
    /// catalog (ids that are not uppercase letters only are ignored here).</summary>
    public string NextAutoLetterId()
    {
        var maxIndex = -1;
        foreach (var s in Subjects)
        {
            var idx = LetterIdToIndex(s.Id);
            if (idx > maxIndex)
            {
                maxIndex = idx;
            }
        }

        // With no letter-only ids, maxIndex stays -1 and the result is "A".
        return IndexToLetterId(maxIndex + 1);
    }

    private static int LetterIdToIndex(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return -1;
        }

        var n = 0;
        foreach (var c in id)
        {
            if (c is < 'A' or > 'Z')
            {
                return -1;
            }

            // Bijective base 26: "A" gives 1 and "AA" gives 27, so the result after the final
            // minus one is A=0, Z=25, AA=26.
            n = (n * 26) + (c - 'A' + 1);
        }

        return n - 1;
    }

    private static string IndexToLetterId(int index)
    {
        if (index < 0)
        {
            return "A";
        }

        var sb = new StringBuilder();
        var n = index + 1;
        while (n > 0)
        {
            // The decrement makes digits run 1 to 26, not 0 to 25; index 26 gives n=27, producing
            // "AA".
            n -= 1;
            sb.Insert(0, (char)('A' + (n % 26)));
            n /= 26;
        }

        return sb.ToString();
    }
}
