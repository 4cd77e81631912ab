/*
 * Covers the subject store: which ids are valid, saving and loading with a .bak of the previous
 * file, how missing, null and corrupt files load, replacing and removing by id, and the next
 * automatic letter id.
 */
using System.Text.Json;
using HandballMeasurement.Core;
using Xunit;

namespace HandballMeasurement.Tests;

public class SubjectRepositoryTests
{
    [Fact]
    public void IsValidId_takes_printable_ASCII_without_blanks_or_file_name_symbols()
    {
        Assert.True(Subject.IsValidId("A"));
        Assert.True(Subject.IsValidId("P-01_b"));
        // Refused in turn: empty, blank, inner space, slash, colon, question mark, non-ASCII
        // letters and a tab.
        foreach (var bad in new[] { "", "  ", "a b", "x/y", "a:b", "q?", "名前", "tab\t" })
            Assert.False(Subject.IsValidId(bad), bad);
    }

    [Fact]
    public void Save_then_Load_gives_the_same_subjects_and_keeps_the_old_file_as_bak()
    {
        // The sub folder does not exist yet, so Save has to create it.
        var path = Path.Combine(TestSupport.NewTempDir(), "sub", "subjects.json");
        var repo = new SubjectRepository(path);
        repo.Upsert(new Subject
        {
            Id = "A", Age = 21, Notes = "left-handed", Sex = BiologicalSex.Female,
            Category = SubjectCategory.UniversityStudent, Extra = { ["club"] = "HC" },
        });
        repo.Save();
        repo.Upsert(new Subject { Id = "B" });
        // The second Save keeps the first file, without B, as subjects.json.bak.
        repo.Save();

        var loaded = new SubjectRepository(path);
        loaded.Load();

        Assert.Equal(new[] { "A", "B" }, loaded.Subjects.Select(s => s.Id));
        var a = loaded.Subjects[0];
        Assert.Equal((21, "left-handed", BiologicalSex.Female, SubjectCategory.UniversityStudent, "HC"),
                     (a.Age, a.Notes, a.Sex, a.Category, a.Extra["club"]));
        // Enums are written by name.
        Assert.Contains("\"UniversityStudent\"", File.ReadAllText(path));
        Assert.Contains("\"Female\"", File.ReadAllText(path));
        Assert.DoesNotContain("\"B\"", File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void A_missing_or_null_file_loads_as_empty_and_a_corrupt_one_throws_and_is_kept()
    {
        var dir = TestSupport.NewTempDir();
        File.WriteAllText(Path.Combine(dir, "null.json"), "null");
        File.WriteAllText(Path.Combine(dir, "corrupt.json"), "[{\"Id\":");

        foreach (var name in new[] { "missing.json", "null.json" })
        {
            var repo = new SubjectRepository(Path.Combine(dir, name));
            repo.Load();
            Assert.Empty(repo.Subjects);
        }

        var corrupt = new SubjectRepository(Path.Combine(dir, "corrupt.json"));
        // A corrupt file throws a JsonException or subclass and leaves the list empty; Save then
        // refuses to overwrite it with IOException until FilePath points elsewhere.
        Assert.ThrowsAny<JsonException>(corrupt.Load);
        Assert.Empty(corrupt.Subjects);
        corrupt.Upsert(new Subject { Id = "N" });
        Assert.Throws<IOException>(corrupt.Save);
        Assert.Equal("[{\"Id\":", File.ReadAllText(corrupt.FilePath));
        corrupt.FilePath = Path.Combine(dir, "elsewhere.json");
        corrupt.Save();
        Assert.Contains("\"N\"", File.ReadAllText(corrupt.FilePath));
    }

    [Fact]
    public void Upsert_replaces_by_exact_id_and_Remove_reports_a_missing_id()
    {
        // The path is never read or written in this test.
        var repo = new SubjectRepository("unused.json");
        repo.Upsert(new Subject { Id = "A", Notes = "old" });
        repo.Upsert(new Subject { Id = "a" });
        repo.Upsert(new Subject { Id = "A", Notes = "new" });

        // Ids match case-sensitively, and the replacing Upsert keeps A in its first place.
        Assert.Equal(new[] { "A", "a" }, repo.Subjects.Select(s => s.Id));
        Assert.Equal("new", repo.Find("A")!.Notes);
        Assert.True(repo.Remove("a"));
        Assert.False(repo.Remove("a"));
    }

    [Fact]
    public void NextAutoLetterId_follows_the_highest_letters_only_id()
    {
        var repo = new SubjectRepository("unused.json");
        Assert.Equal("A", repo.NextAutoLetterId());

        repo.Upsert(new Subject { Id = "C" });
        repo.Upsert(new Subject { Id = "A" });
        repo.Upsert(new Subject { Id = "X1" });
        repo.Upsert(new Subject { Id = "zz" });
        // Only upper-case letter-only ids count: X1 and zz are skipped, so the highest is C.
        Assert.Equal("D", repo.NextAutoLetterId());

        repo.Upsert(new Subject { Id = "Z" });
        // Ids count like spreadsheet columns: after Z comes AA, and after AZ comes BA.
        Assert.Equal("AA", repo.NextAutoLetterId());
        repo.Upsert(new Subject { Id = "AZ" });
        Assert.Equal("BA", repo.NextAutoLetterId());
    }
}
