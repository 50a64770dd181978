/*
 * Checks how FileHistoryProjector turns candidate files that share a family key into a history
 * snapshot. The snapshot holds entries ordered newest first, a current entry, the selected entry
 * and a count of earlier versions. Create returns null when the family cannot be built.
 */
using BlendDock.Core.History;

namespace BlendDock.Tests.Core;

public class HistoryTests
{
    private static readonly DateTimeOffset Day = new(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each candidate gets a fresh id, a path built from its name, the given sequence and a time
    /// offset by whole days from the fixed base.
    /// </summary>
    private static FileHistoryCandidate Candidate(string name, long? sequence, int day = 0) =>
        new(Guid.NewGuid(), $"/p/{name}.blend", name, sequence, Day.AddDays(day), true);

    private static string Names(FileHistorySnapshot snapshot) => string.Join(",", snapshot.Entries.Select(entry => entry.Name));

    [Fact]
    public void Family_runs_newest_first_with_the_newest_as_current_by_default()
    {
        FileHistoryCandidate v1 = Candidate("v1", 1), v2 = Candidate("v2", 2), v10 = Candidate("v10", 10);

        // Sequences sort as numbers, so 10 comes before 2, and the duplicate v2 appears once. With
        // no current id the newest entry is current and the two older ones count as previous. The
        // blank family name falls back to the current entry's name.
        var snapshot = FileHistoryProjector.Create("scene", "", v1.FileId, [v10, v1, v2, v2])!;

        Assert.Equal("v10,v2,v1", Names(snapshot));
        Assert.Equal((v10.FileId, 2, v2.FileId, "v10"), (snapshot.Current.FileId, snapshot.PreviousCount, snapshot.LatestPrior!.FileId, snapshot.FamilyName));
        Assert.Equal(v1.FileId, snapshot.Entries.Single(entry => entry.IsSelected).FileId);
    }

    [Fact]
    public void Relations_are_measured_against_the_chosen_current_entry()
    {
        FileHistoryCandidate v1 = Candidate("v1", 1), v2 = Candidate("v2", 2), v3 = Candidate("v3", 3);

        // Choosing v2 as current makes v3 later and v1 prior, so only one previous entry remains.
        var snapshot = FileHistoryProjector.Create("scene", "Scene", v3.FileId, [v1, v2, v3], currentFileId: v2.FileId)!;

        Assert.Equal([FileHistoryRelation.Later, FileHistoryRelation.Current, FileHistoryRelation.Prior], snapshot.Entries.Select(entry => entry.Relation));
        Assert.Equal((1, v1.FileId, "Scene"), (snapshot.PreviousCount, snapshot.LatestPrior!.FileId, snapshot.FamilyName));
    }

    [Fact]
    public void Without_sequences_times_order_the_family_when_allowed()
    {
        FileHistoryCandidate late = Candidate("a_late", null, 2), early = Candidate("b_early", null, 1);

        // Without sequence numbers the family is refused unless requireSequence is false. In that
        // case the later time comes first.
        Assert.Null(FileHistoryProjector.Create("scene", "", late.FileId, [late, early]));
        Assert.Equal("a_late,b_early", Names(FileHistoryProjector.Create("scene", "", late.FileId, [late, early], requireSequence: false)!));
    }

    [Fact]
    public void No_family_without_key_selection_two_usable_files_or_the_selected_file()
    {
        FileHistoryCandidate v1 = Candidate("v1", 1), v2 = Candidate("v2", 2);
        // A blank path makes v2 unusable, which leaves only one usable file.
        var unusable = v2 with { FilePath = " " };

        Assert.Null(FileHistoryProjector.Create(" ", "", v1.FileId, [v1, v2]));
        Assert.Null(FileHistoryProjector.Create("scene", "", Guid.Empty, [v1, v2]));
        Assert.Null(FileHistoryProjector.Create("scene", "", v1.FileId, [v1, unusable]));
        Assert.Null(FileHistoryProjector.Create("scene", "", Guid.NewGuid(), [v1, v2]));
    }
}
