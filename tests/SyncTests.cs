/*
 * Runs two devices of one account through configuring a shared sync code, exchanging notes, and
 * rating codes. SyncDevice wraps the NotesAccountSync and IndexNotesSync calls, blocking on the
 * async ones and returning status strings such as "ok" or an error name. Notes are found by exact
 * text, so each test tags its texts with a fresh GUID.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

/// <summary>
/// "Automatische synchronisatie" between two devices of one account, as ShowAccountSync and the
/// exchange in Refresh call NotesAccountSync.
/// </summary>
[Collection("store")]
public class SyncTests
{
    public sealed class SyncDevice : AccountTests.AccountDevice
    {
        /// <summary>
        /// Code runs the call and returns its status string, which the tests compare with "ok" or
        /// an error name.
        /// </summary>
        public string Configure(string code) { return Code(() => NotesAccountSync.Configure(code)); }
        public string Exchange() { return Code(NotesAccountSync.Exchange); }
        public bool HasRemoteKey() { return NotesAccountSync.HasRemoteKey().GetAwaiter().GetResult(); }
        public bool Configured() { return NotesAccountSync.Configured; }
        public string ReadCode() { return NotesAccountSync.ReadCode(); }
        /// <summary>
        /// Single throws unless exactly one note has this text, so the helpers below need texts
        /// that are unique on the device.
        /// </summary>
        IndexNotesSync.Record Find(string text) { return IndexNotesSync.ReadRecords().Single(note => note.Text == text); }
        public void Edit(string text, string replacement) { IndexNotesSync.QueueEdit(Find(text), replacement); }
        public void Trash(string text) { IndexNotesSync.TrashNote(Find(text)); }
        public void Pin(string text) { var pins = IndexNotesSync.ReadPins(); pins.Add(Find(text).Note); IndexNotesSync.SavePins(pins); }
        public bool Pinned(string text) { return IndexNotesSync.ReadPins().Contains(Find(text).Note); }
        public string[] Trashed() { return IndexNotesSync.ReadTrash().Select(entry => entry.Note.Text).ToArray(); }
        /// <summary>
        /// What the account service holds for the notes, as it answers GET sync.
        /// </summary>
        public string Stored() { return NotesAccount.Request("sync", null, NotesAccount.Read().token, HttpMethod.Get).GetAwaiter().GetResult(); }
    }

    [Fact]
    public void TheCodeIsSetOnceAndOtherDevicesNeedTheSameOne()
    {
        var (first, second) = AccountTests.TwoDevices<SyncDevice>("key", "Sleutel1234");
        Assert.False(first.HasRemoteKey());

        var code = NotesAccountSync.NewCode();
        // A code with its first two characters cut off is refused as invalid and leaves the device
        // unconfigured.
        Assert.Equal("invalid_sync_key", first.Configure(code.Substring(2)));
        Assert.False(first.Configured());
        // Surrounding spaces are trimmed before the code is checked and stored, so ReadCode later
        // returns the bare code.
        Assert.Equal("ok", first.Configure(" " + code + " "));
        Assert.True(first.HasRemoteKey());
        Assert.True(first.Configured());
        Assert.Equal(code, first.ReadCode());

        // Once the account holds a key, a different new code on the second device is a mismatch,
        // and the device reads back an empty code.
        Assert.Equal("sync_key_mismatch", second.Configure(NotesAccountSync.NewCode()));
        Assert.False(second.Configured());
        Assert.Equal("", second.ReadCode());
        Assert.Equal("ok", second.Configure(code));
        Assert.Equal(code, second.ReadCode());
    }

    [Fact]
    public void NotesEditsTrashAndPinsTravelEncrypted()
    {
        var tag = Guid.NewGuid().ToString("N");
        var (laptop, desktop) = AccountTests.TwoDevices<SyncDevice>("sync", "Samen12345");
        // Exchange fails with invalid_sync_key until a code is configured.
        Assert.Equal("invalid_sync_key", laptop.Exchange());
        var code = NotesAccountSync.NewCode();
        Assert.Equal("ok", laptop.Configure(code));
        Assert.Equal("ok", desktop.Configure(code));

        var text = "Geheime boodschap " + tag;
        laptop.Write(text);
        laptop.Write("Vastzetten " + tag);
        Assert.Equal("ok", laptop.Exchange());
        Assert.Equal("ok", desktop.Exchange());
        Assert.Contains(text, desktop.Texts());
        // The account service's copy never contains the tag in plain text, so the notes are stored
        // encrypted.
        Assert.DoesNotContain(tag, laptop.Stored());

        desktop.Edit(text, "Aangepast " + tag);
        Assert.Equal("ok", desktop.Exchange());
        Assert.Equal("ok", laptop.Exchange());
        Assert.Contains("Aangepast " + tag, laptop.Texts());
        // The edit replaces the text on the other device rather than adding a second note.
        Assert.DoesNotContain(text, laptop.Texts());

        laptop.Pin("Vastzetten " + tag);
        laptop.Trash("Aangepast " + tag);
        Assert.Equal("ok", laptop.Exchange());
        Assert.Equal("ok", desktop.Exchange());
        Assert.True(desktop.Pinned("Vastzetten " + tag));
        Assert.DoesNotContain("Aangepast " + tag, desktop.Texts());
        Assert.Contains("Aangepast " + tag, desktop.Trashed());
        // A further round changes nothing on either side.
        Assert.Equal("ok", laptop.Exchange());
        // After the edit and the trash, only the pinned note is left as a note on each device.
        Assert.Equal(new[] { "Vastzetten " + tag }, laptop.Texts());
        Assert.Equal(new[] { "Vastzetten " + tag }, desktop.Texts());
    }

    [Fact]
    public void CodeStrengthRatesTheCodes()
    {
        var code = NotesAccountSync.NewCode();
        Assert.Equal(43, code.Length);
        Assert.Equal(3, NotesAccountSync.CodeStrength(code));
        // A 22-character prefix of a strong code rates 2, a short code rates 1, as does a
        // full-length code of one repeated letter, and empty rates 0.
        Assert.Equal(2, NotesAccountSync.CodeStrength(code.Substring(0, 20) + "a1"));
        Assert.Equal(1, NotesAccountSync.CodeStrength("kort1"));
        Assert.Equal(1, NotesAccountSync.CodeStrength(new string('a', 43)));
        Assert.Equal(0, NotesAccountSync.CodeStrength(""));
    }
}
