/*
 * The tests write notes, pins, a project, view settings and trash in the test domain's own store,
 * export all of it to a password-protected file, and import it on a fresh Importer device in
 * another AppDomain. The store is shared by the whole "store" collection, so the export also
 * carries other tests' notes, and every check uses a per-test tag. A wrong password, one flipped
 * byte or a cut-off file must throw CryptographicException and import nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

/// <summary>
/// The backup job: Instellingen, "Back-up exporteren" on this device and "Back-up importeren" on
/// another, through the same calls TransferArchive makes.
/// </summary>
[Collection("store")]
public class ArchiveTests
{
    public sealed class Importer : Device
    {
        /// <summary>
        /// Import returns how many notes it added; the tests compare it with the exporting store's
        /// count and expect 0 on a repeat.
        /// </summary>
        public int Import(string path, string password) { return IndexNotesSync.ImportArchive(path, password); }
        public string[] Texts() { return IndexNotesSync.ReadRecords().Select(note => note.Text).ToArray(); }
        public string[] Pinned()
        {
            var pins = IndexNotesSync.ReadPins();
            return IndexNotesSync.ReadRecords().Where(note => pins.Contains(note.Note)).Select(note => note.Text).ToArray();
        }
        public string ProjectOf(string text)
        {
            var id = IndexNotesSync.ReadRecords().Single(note => note.Text == text).Note;
            var board = IndexNotesSync.ReadProjects();
            // Members maps a note id to its project id, and Projects maps that id to the project's
            // name.
            var project = board.Members.Single(member => member.Id == id).Value;
            return board.Projects.Single(item => item.Id == project).Value;
        }
        public string Settings() { var settings = IndexNotesSync.ReadViewSettings(); return settings.Skin + " " + settings.Size; }
        /// <summary>
        /// Each trashed note's text, with "+" when it is to come back.
        /// </summary>
        public string[] Trash() { return IndexNotesSync.ReadTrash().Select(entry => entry.Note.Text + (entry.Due > 0 ? "+" : "")).ToArray(); }
    }

    static string Export(string password)
    {
        // Each export gets a new file name under Root, so repeated exports never overwrite each
        // other.
        var path = Path.Combine(DataFolder.Root, "backup-" + Guid.NewGuid().ToString("N") + ".notesbackup");
        IndexNotesSync.ExportArchive(path, password);
        return path;
    }

    [Fact]
    public void BackupBringsNotesPinsProjectsSettingsAndTrashToAnotherDevice()
    {
        var tag = Guid.NewGuid().ToString("N");
        var plain = StoreTests.Write("Gewone notitie " + tag);
        var pinned = StoreTests.Write("Vastgezette notitie " + tag);
        var member = StoreTests.Write("Projectnotitie " + tag);
        var gone = StoreTests.Write("Weggegooid " + tag);
        var back = StoreTests.Write("Komt terug " + tag);
        var pins = IndexNotesSync.ReadPins(); pins.Add(pinned.Note); IndexNotesSync.SavePins(pins);
        IndexNotesSync.QueueProject("Verbouwing " + tag);
        var project = IndexNotesSync.ReadProjects().Projects.Single(item => item.Value == "Verbouwing " + tag);
        IndexNotesSync.QueueProjectMove(member.Note, project.Id);
        var settings = IndexNotesSync.ReadViewSettings(); settings.Skin = "Peach"; settings.Size = 19; IndexNotesSync.SaveViewSettings(settings);
        IndexNotesSync.TrashNote(gone);
        // The repeat is set before trashing, so the trash entry carries a due time and Trash marks
        // it with "+".
        IndexNotesSync.SetRepeat(back.Note, 2);
        IndexNotesSync.TrashNote(back);
        // This counts every active note in the store, including other tests' notes, because the
        // import must bring all of them. Trashed notes are not counted.
        var active = IndexNotesSync.ReadRecords().Count;

        var path = Export("lang genoeg wachtwoord");
        var device = DataFolder.OtherDevice<Importer>("archive-" + tag);
        Assert.Equal(active, device.Import(path, "lang genoeg wachtwoord"));
        Assert.Contains(plain.Text, device.Texts());
        // The tag filter leaves out pins from other tests that travel in the same export.
        Assert.Equal(new[] { pinned.Text }, device.Pinned().Where(text => text.EndsWith(tag)));
        Assert.Equal("Verbouwing " + tag, device.ProjectOf(member.Text));
        Assert.Equal("Peach 19", device.Settings());
        Assert.Contains(gone.Text, device.Trash());
        Assert.Contains(back.Text + "+", device.Trash());
        Assert.DoesNotContain(back.Text, device.Texts());

        // Importing the same file again adds nothing and returns 0, so notes that are already
        // present are not duplicated.
        Assert.Equal(0, device.Import(path, "lang genoeg wachtwoord"));
        Assert.Equal(active, device.Texts().Length);
    }

    [Fact]
    public void WrongPasswordChangedByteOrCutFileImportNothing()
    {
        var tag = Guid.NewGuid().ToString("N");
        StoreTests.Write("Geheim " + tag);
        var path = Export("het goede wachtwoord");
        var bytes = File.ReadAllBytes(path);
        // Flipping the lowest bit of the middle byte changes one bit while keeping the file's
        // length.
        var changed = (byte[])bytes.Clone(); changed[bytes.Length / 2] ^= 1;
        var changedPath = path + ".changed"; File.WriteAllBytes(changedPath, changed);
        // Dropping the last 40 bytes gives a file that ends early.
        var cutPath = path + ".cut"; File.WriteAllBytes(cutPath, bytes.Take(bytes.Length - 40).ToArray());

        var device = DataFolder.OtherDevice<Importer>("refused-" + tag);
        Assert.Throws<CryptographicException>(() => device.Import(path, "een verkeerd wachtwoord"));
        Assert.Throws<CryptographicException>(() => device.Import(changedPath, "het goede wachtwoord"));
        Assert.Throws<CryptographicException>(() => device.Import(cutPath, "het goede wachtwoord"));
        // After three refused imports the device is still empty, so a failed import leaves nothing
        // behind.
        Assert.Empty(device.Texts());
        Assert.Empty(device.Trash());
    }
}
