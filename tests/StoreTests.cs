/*
 * Exercises the note store through the static IndexNotesSync calls and the NotesInboxStorage
 * helpers, covering notes, edits, trash with repeats, agenda rules, pins, completed tasks,
 * projects, order, view settings, and the path and codec rules. Each test finds its own notes by
 * unique text or by id. Several tests depend on call order, such as setting a repeat before
 * trashing so the trash entry gets a due time, and re-reading the trash after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

/// <summary>
/// The local store as the window calls it. The store is shared by every test in the process, so
/// each test works on notes of its own and looks only at those.
/// </summary>
[Collection("store")]
public class StoreTests
{
    /// <summary>
    /// Writes a note and reads back the record the store made for it. Single throws if two notes
    /// share the text, so callers pass text made by Unique.
    /// </summary>
    internal static IndexNotesSync.Record Write(string text)
    {
        IndexNotesSync.NewText(text);
        return IndexNotesSync.ReadRecords().Single(note => note.Text == text);
    }

    /// <summary>
    /// Appends a 32-hex-digit GUID so that no other test in the shared store writes the same text.
    /// </summary>
    static string Unique(string text) { return text + " " + Guid.NewGuid().ToString("N"); }

    [Fact]
    public void WritesANoteAndRefusesBlankText()
    {
        var text = Unique("Boodschappen");
        var note = Write(text);
        Assert.True(note.Created > 0);
        // Whitespace-only text is refused with an IOException rather than stored as an empty note.
        Assert.Throws<IOException>(() => IndexNotesSync.NewText("   "));
    }

    [Fact]
    public void EditedTextIsWhatTheStoreGives()
    {
        var note = Write(Unique("Eerste versie"));
        var edited = Unique("Tweede versie");
        // The padding around the edit checks that the store trims the text; the revision must also
        // grow past the one the note had before the edit.
        IndexNotesSync.QueueEdit(note, "  " + edited + "  ");
        var stored = IndexNotesSync.ReadRecords().Single(item => item.Note == note.Note);
        Assert.Equal(edited, stored.Text);
        Assert.True(stored.Revision > note.Revision);
    }

    [Fact]
    public void TrashRestoresAndPurges()
    {
        var text = Unique("Weg en terug");
        var note = Write(text);
        IndexNotesSync.TrashNote(note);
        Assert.DoesNotContain(IndexNotesSync.ReadRecords(), item => item.Note == note.Note);
        var entry = IndexNotesSync.ReadTrash().Single(item => item.Note.Note == note.Note);
        Assert.Equal(0, entry.Due);
        IndexNotesSync.RestoreTrash(entry);
        // A restored note comes back with the same text but a new note id, so the old id must not
        // reappear.
        Assert.Contains(IndexNotesSync.ReadRecords(), item => item.Text == text && item.Note != note.Note);
        Assert.DoesNotContain(IndexNotesSync.ReadTrash(), item => item.Note.Note == note.Note);

        var first = Write(Unique("Definitief weg"));
        var second = Write(Unique("Ook weg"));
        IndexNotesSync.TrashNote(first); IndexNotesSync.TrashNote(second);
        // PurgeTrash removes one entry and PurgeTrashEntries takes any sequence of entries; both
        // are checked, each on its own note.
        IndexNotesSync.PurgeTrash(IndexNotesSync.ReadTrash().Single(item => item.Note.Note == first.Note));
        Assert.DoesNotContain(IndexNotesSync.ReadTrash(), item => item.Note.Note == first.Note);
        IndexNotesSync.PurgeTrashEntries(IndexNotesSync.ReadTrash().Where(item => item.Note.Note == second.Note));
        Assert.DoesNotContain(IndexNotesSync.ReadTrash(), item => item.Note.Note == second.Note);
    }

    [Fact]
    public void MaintainTrashPurgesOldNotesAndBringsADueRepeatBack()
    {
        var old = Write(Unique("Verlopen"));
        var repeatText = Unique("Elke dag");
        var repeating = Write(repeatText);
        // A repeat of 1 is set before trashing, so the trash entry is created with a due time in
        // the future rather than 0.
        IndexNotesSync.SetRepeat(repeating.Note, 1);
        IndexNotesSync.TrashNote(old); IndexNotesSync.TrashNote(repeating);
        var scheduled = IndexNotesSync.ReadTrash().Single(item => item.Note.Note == repeating.Note);
        Assert.True(scheduled.Due > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // With 48 neither entry leaves the trash: the old note is kept and the repeat is not yet
        // due.
        IndexNotesSync.MaintainTrash(48);
        Assert.Contains(IndexNotesSync.ReadTrash(), item => item.Note.Note == old.Note);
        Assert.Contains(IndexNotesSync.ReadTrash(), item => item.Note.Note == repeating.Note);

        // The due time as another device shares it: already past.
        IndexNotesSync.SetLive("trash:" + repeating.Note, "1000,0");
        // With 0 the old note is purged, and the repeat, now past due, goes back to the notes with
        // its repeat value of 1.
        IndexNotesSync.MaintainTrash(0);
        Assert.DoesNotContain(IndexNotesSync.ReadTrash(), item => item.Note.Note == old.Note || item.Note.Note == repeating.Note);
        var back = IndexNotesSync.ReadRecords().Single(item => item.Text == repeatText);
        Assert.Equal(1, IndexNotesSync.ReadRepeat(back.Note));
    }

    [Fact]
    public void PausingARepeatHoldsItAndResumingMovesItsDueTime()
    {
        var note = Write(Unique("Wekelijks"));
        IndexNotesSync.SetRepeat(note.Note, 4);
        IndexNotesSync.TrashNote(note);
        var entry = IndexNotesSync.ReadTrash().Single(item => item.Note.Note == note.Note);
        // SetRepeatPaused toggles: the first call sets Paused above 0, and the second, given the
        // paused entry, clears it to 0.
        IndexNotesSync.SetRepeatPaused(entry);
        var paused = IndexNotesSync.ReadTrash().Single(item => item.Note.Note == note.Note);
        Assert.True(paused.Paused > 0);
        IndexNotesSync.SetRepeatPaused(paused);
        var resumed = IndexNotesSync.ReadTrash().Single(item => item.Note.Note == note.Note);
        Assert.Equal(0, resumed.Paused);
        // Resuming may push the due time later but never earlier than it was before the pause.
        Assert.True(resumed.Due >= entry.Due);
    }

    [Fact]
    public void AgendaRulesAreKeptAndCountForward()
    {
        var note = Write(Unique("Planten water geven"));
        // An interval of 4 is kept with today as the start date, 0 removes the rule, and 9 is
        // refused with an IOException.
        IndexNotesSync.SetAgenda(note.Note, note.Text, 4);
        var rule = IndexNotesSync.ReadAgenda()[note.Note];
        Assert.Equal(4, rule.Interval);
        Assert.Equal(DateTime.Today, rule.StartDate);
        IndexNotesSync.SetAgenda(note.Note, note.Text, 0);
        Assert.False(IndexNotesSync.ReadAgenda().ContainsKey(note.Note));
        Assert.Throws<IOException>(() => IndexNotesSync.SetAgenda(note.Note, note.Text, 9));

        var weekly = new IndexNotesSync.AgendaRule { Start = "2024-01-01", Interval = 4, Text = "x" };
        // From a start of 2024-01-01, asking from Jan 10 expects Jan 15, and asking from a date
        // before the start expects Jan 8 rather than the start itself.
        Assert.Equal(new DateTime(2024, 1, 15), weekly.Next(new DateTime(2024, 1, 10)));
        Assert.Equal(new DateTime(2024, 1, 8), weekly.Next(new DateTime(2023, 6, 1)));
        // A monthly rule from the 31st lands on the last day of a shorter month.
        var monthly = new IndexNotesSync.AgendaRule { Start = "2024-01-31", Interval = 6, Text = "x" };
        Assert.Equal(new DateTime(2024, 4, 30), monthly.Next(new DateTime(2024, 4, 10)));
        // Asking from May 1 expects May 31, so the day drops to 30 only in April and does not
        // carry forward into later months.
        Assert.Equal(new DateTime(2024, 5, 31), monthly.Next(new DateTime(2024, 5, 1)));

        IndexNotesSync.AgendaRule parsed;
        // TryAgenda rejects both an interval out of range and text that is not JSON.
        Assert.False(IndexNotesSync.TryAgenda("{\"start\":\"2024-01-01\",\"interval\":9,\"text\":\"x\"}", out parsed));
        Assert.False(IndexNotesSync.TryAgenda("{niet json", out parsed));
    }

    [Fact]
    public void PinsAndCompletedTasksAreKept()
    {
        var note = Write(Unique("Vastgezet"));
        // ReadPins returns a mutable set that SavePins writes back whole, so removing a pin means
        // saving the set again without it.
        var pins = IndexNotesSync.ReadPins();
        pins.Add(note.Note);
        IndexNotesSync.SavePins(pins);
        Assert.Contains(note.Note, IndexNotesSync.ReadPins());
        pins.Remove(note.Note);
        IndexNotesSync.SavePins(pins);
        Assert.DoesNotContain(note.Note, IndexNotesSync.ReadPins());

        var tasks = IndexNotesSync.ReadCompletedTasks();
        tasks[note.Note] = 0;
        // Completed tasks take both a plain note id and a key of the form note:date:interval, each
        // with its own number, and both keys must survive a save and read.
        tasks[note.Note + ":2024-01-01:4"] = 19730;
        IndexNotesSync.SaveCompletedTasks(tasks);
        var stored = IndexNotesSync.ReadCompletedTasks();
        Assert.Equal(0, stored[note.Note]);
        Assert.Equal(19730, stored[note.Note + ":2024-01-01:4"]);
    }

    [Fact]
    public void ProjectsTakeNotesAndGoToTheTrashWithThem()
    {
        var title = Unique("Project");
        IndexNotesSync.QueueProject(title);
        var project = IndexNotesSync.ReadProjects().Projects.Single(item => item.Value == title);
        var note = Write(Unique("In het project"));
        IndexNotesSync.QueueProjectMoves(new[] { note.Note }, project.Id);
        Assert.Contains(IndexNotesSync.ReadProjects().Members, member => member.Id == note.Note && member.Value == project.Id);
        // Moving a note into a project id the store does not know is refused, and so is an
        // 81-character title.
        Assert.Throws<IOException>(() => IndexNotesSync.QueueProjectMoves(new[] { note.Note }, Guid.NewGuid().ToString("D")));
        Assert.Throws<IOException>(() => IndexNotesSync.QueueProject(new string('x', 81)));

        IndexNotesSync.MoveProjectToTrash(project.Id);
        // The project stays listed with a null Value after the move, while its member notes leave
        // the records and appear in the trash.
        Assert.Null(IndexNotesSync.ReadProjects().Projects.Single(item => item.Id == project.Id).Value);
        Assert.DoesNotContain(IndexNotesSync.ReadRecords(), item => item.Note == note.Note);
        Assert.Contains(IndexNotesSync.ReadTrash(), item => item.Note.Note == note.Note);
    }

    [Fact]
    public void OrderGivesEachNoteItsFirstPosition()
    {
        var first = Guid.NewGuid().ToString("D"); var second = Guid.NewGuid().ToString("D");
        // The second id is listed twice; only its first position counts, so it maps to 0, the
        // other id to 1, and there are two entries.
        IndexNotesSync.SetLive("order", second + "," + first + "," + second);
        var order = IndexNotesSync.ReadAndroidOrder();
        Assert.Equal(0, order[second]);
        Assert.Equal(1, order[first]);
        Assert.Equal(2, order.Count);
    }

    [Fact]
    public void SettingsAreKeptAndInvalidOnesRefused()
    {
        var settings = IndexNotesSync.ReadViewSettings();
        settings.Skin = "Slate"; settings.Size = 21; settings.Hours = 12; settings.Clock12 = true;
        IndexNotesSync.SaveViewSettings(settings);
        var stored = IndexNotesSync.ReadViewSettings();
        Assert.Equal("Slate", stored.Skin); Assert.Equal(21, stored.Size); Assert.Equal(12, stored.Hours); Assert.True(stored.Clock12);

        stored.Size = 40;
        // A size of 40 is refused, and so is the skin "Neon"; after both refusals the stored size
        // is still 21.
        Assert.Throws<IOException>(() => IndexNotesSync.SaveViewSettings(stored));
        stored.Size = 21; stored.Skin = "Neon";
        Assert.Throws<IOException>(() => IndexNotesSync.SaveViewSettings(stored));
        Assert.Equal(21, IndexNotesSync.ReadViewSettings().Size);
    }

    [Fact]
    public void StorageRules()
    {
        // IsNonce accepts only the lowercase 32-digit form: uppercase, the dashed form and null
        // are refused.
        Assert.True(NotesInboxStorage.PathSafety.IsNonce(Guid.NewGuid().ToString("N")));
        Assert.False(NotesInboxStorage.PathSafety.IsNonce(Guid.NewGuid().ToString("N").ToUpperInvariant()));
        Assert.False(NotesInboxStorage.PathSafety.IsNonce(Guid.NewGuid().ToString("D")));
        Assert.False(NotesInboxStorage.PathSafety.IsNonce(null));

        var record = new IndexNotesSync.Record { Note = Guid.NewGuid().ToString("D"), Created = 5, Text = "Één notitie" };
        var encoded = NotesInboxStorage.Codec.Encode(record);
        // The encoded JSON holds the accented text as it is, not as escape sequences.
        Assert.Contains("\"text\":\"Één notitie\"", NotesInboxStorage.Codec.Utf8.GetString(encoded));
        var decoded = NotesInboxStorage.Codec.Decode<IndexNotesSync.Record>(encoded);
        Assert.Equal(record.Note, decoded.Note); Assert.Equal(record.Text, decoded.Text);
        // Truncated JSON makes Decode throw a SerializationException.
        Assert.Throws<SerializationException>(() => NotesInboxStorage.Codec.Decode<IndexNotesSync.Record>(Encoding.ASCII.GetBytes("{\"note\":")));
        // Utf8 throws on invalid input, such as the byte 0xff, which can never appear in UTF-8,
        // rather than replacing it.
        Assert.ThrowsAny<ArgumentException>(() => NotesInboxStorage.Codec.Utf8.GetString(new byte[] { 0x7b, 0xff, 0x7d }));

        // SafeHttpsUri refuses plain http and any URI with user info; a valid https URI comes back
        // parsed.
        Assert.Throws<IOException>(() => NotesInboxStorage.PathSafety.SafeHttpsUri("http://sync.example/"));
        Assert.Throws<IOException>(() => NotesInboxStorage.PathSafety.SafeHttpsUri("https://user@sync.example/"));
        Assert.Equal("sync.example", NotesInboxStorage.PathSafety.SafeHttpsUri("https://sync.example/v1/").Host);
    }

    [Fact]
    public void NoReparsePointsRefusesALink()
    {
        var folder = Path.Combine(DataFolder.Root, "links-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(folder, "target");
        var link = Path.Combine(folder, "link");
        Directory.CreateDirectory(target);
        NotesInboxStorage.PathSafety.NoReparsePoints(target);
        // The link is made with the ln command, and WaitForExit makes sure it exists before the
        // assertions run.
        using (var process = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
            process.WaitForExit();
        Assert.Throws<IOException>(() => NotesInboxStorage.PathSafety.NoReparsePoints(link));
        Assert.Throws<IOException>(() => NotesInboxStorage.PathSafety.NoReparsePoints(Path.Combine(link, "records")));
        // Paths that pass through the link are refused both by the check and by
        // EnsurePrivateDirectory, and nothing is created inside the real target.
        Assert.Throws<IOException>(() => NotesInboxStorage.StorePaths.EnsurePrivateDirectory(Path.Combine(link, "records")));
        Assert.False(Directory.Exists(Path.Combine(target, "records")));
    }
}
