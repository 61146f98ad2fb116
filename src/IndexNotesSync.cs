/*
 * Keeps a per-user, DPAPI-protected note store on disk and syncs it with a relay server through
 * encrypted mailbox lanes, with password-protected archive export and import alongside. Local
 * changes are first written as protected files: records, queued edits, media jobs, project deltas
 * and a small live key/value document holding pins, repeats, agenda rules, trash timing, order and
 * settings. PollAsync later uploads what is queued, drains the incoming lanes and merges them with
 * last-writer-wins rules based on a revision and then a change id. Tombstones in the deleted
 * folder and files in the trash folder are checked before records are read, written or merged.
 * Which branch runs depends on whether the account uses the local store and whether the admin file
 * marks this PC as the processing PC.
 */
#pragma warning disable 8618,8619,8602,8603,168,169,414
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// All state is static: the folder layout under Root, the cached live document and the polling flag
/// are shared by every caller in the process, and LiveGate and ProjectsGate serialise access to the
/// live document and to the project files.
/// </summary>
internal static class IndexNotesSync
{
    /// <summary>
    /// Key prefix for agenda rules in the live document; the note id follows it, and ReadAgenda
    /// strips the prefix off again to key its result by note id.
    /// </summary>
    private const string AgendaPrefix = "agenda:";
    /// <summary>
    /// In-memory copy of the live-fields file. ReadLive fills it on first use and SaveLive replaces
    /// it after each successful write, so it is read and changed only while LiveGate is held.
    /// </summary>
    private static LiveDocument liveCache;
    /// <summary>
    /// Set once a live upload succeeds in this process; after that SendLiveAsync uploads only when
    /// the document carries a Pending change id.
    /// </summary>
    private static bool liveSessionAnnounced;
    /// <summary>
    /// 2 MiB cap on the JSON entry list sent or accepted on the live lane.
    /// </summary>
    private const int LiveLimit = 2097152;
    /// <summary>
    /// 2 MiB cap on an encoded project board, checked when a delta is packed and when the synced
    /// board is saved.
    /// </summary>
    private const int ProjectLimit = 2097152;
    /// <summary>
    /// 4 MiB cap on sealed projects and live packets, so a packet whose plaintext is near the 2 MiB
    /// limit, grown by about a third through base64, still fits.
    /// </summary>
    private const int ProjectPacketLimit = 4194304;
    /// <summary>
    /// Ceiling for project entry revisions; ProjectChange refuses to produce a higher one and
    /// ValidateEntries rejects anything above it.
    /// </summary>
    private const long ProjectRevisionLimit = 9007199254740991L;
    /// <summary>
    /// 12 MiB cap on a full-size photo, applied to incoming photo messages, to re-encoded outgoing
    /// photos and to stored files read by ReadPhoto.
    /// </summary>
    private const int PhotoLimit = 12582912;
    /// <summary>
    /// 64 KiB cap used for thumbnails, for the device list response and for the admin settings
    /// file.
    /// </summary>
    private const int ThumbnailLimit = 65536;
    /// <summary>
    /// 18 MiB read cap for photo-lane packets, staged archive entries, trash photos and queued
    /// media jobs.
    /// </summary>
    private const int PhotoPacketLimit = 18874368;
    /// <summary>
    /// Re-entrancy flag for PollAsync: 1 while a pass runs, switched with Interlocked so an
    /// overlapping call returns at once.
    /// </summary>
    private static int polling;
    /// <summary>
    /// Recurring reminder stored as JSON in a live field; Start is a yyyy-MM-dd anchor and Interval
    /// uses the same 1..8 scale as RepeatLabels.
    /// </summary>
    [DataContract]
    internal sealed class AgendaRule
    {
        [DataMember(Name="start", IsRequired=true)]
        public string Start;
        [DataMember(Name="interval", IsRequired=true)]
        public int Interval;
        [DataMember(Name="text", IsRequired=true)]
        public string Text;
        /// <summary>
        /// Parsed with the invariant culture; a malformed value throws FormatException, so rules
        /// should pass TryAgenda before Next is used.
        /// </summary>
        internal DateTime StartDate { get { return DateTime.ParseExact(Start, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Returns the next occurrence counted in whole days or months from Start, and at least one
        /// full period after Start. Intervals 1-5 step in days (1, 2, 3, 7, 14), 6-8 in months (1,
        /// 3, 12).
        /// </summary>
        internal DateTime Next(DateTime since)
        {
            var start = StartDate;
            if (Interval <= 5)
            {
                int days = Interval <= 3 ? Interval : Interval == 4 ? 7 : 14;
                // Rounds the elapsed whole days up to full periods: start on day 0, since on day
                // 9, weekly (7) gives (9 + 6) / 7 = 2 periods, so day 14. A since before Start
                // gives zero or a negative count, which Math.Max lifts to 1.
                int periods = Math.Max(1, ((since - start).Days + days - 1) / days);
                return start.AddDays(periods * days);
            }
            int months = Interval == 6 ? 1 : Interval == 7 ? 3 : 12;
            // Month difference that ignores the day of month; the day is settled by the candidate
            // check below.
            int current = (since.Year - start.Year) * 12 + since.Month - start.Month;
            // Truncated to whole periods: start in month 0 and since in month 7 with a quarterly
            // rule give 7 / 3 = 2, so the candidate lies in month 6.
            int periodCount = Math.Max(1, current / months);
            var candidate = start.AddMonths(periodCount * months);
            // If the candidate day has already passed, one more period is added: start on the
            // 10th, since on the 20th two months later, monthly, gives the 10th of the second
            // month, which is earlier, so the 10th of the third month is returned.
            return candidate >= since ? candidate : start.AddMonths((periodCount + 1) * months);
        }
    }
    /// <summary>
    /// Parses a live agenda value. "off" succeeds with a null rule, meaning no reminder; bad JSON,
    /// missing or over-long text, an interval outside 1..8, or a start outside years 1970-9800
    /// fail. Only serialization, IO and argument exceptions become false; other exceptions
    /// propagate.
    /// </summary>
    internal static bool TryAgenda(string value, out AgendaRule rule)
    {
        rule = null;
        if (value == "off")
            return true;
        try
        {
            var parsed = NotesInboxStorage.Codec.Decode<AgendaRule>(NotesInboxStorage.Codec.Utf8.GetBytes(value));
            DateTime date;
            if (parsed == null || parsed.Text == null || parsed.Text.Length > 32000 || parsed.Interval < 1 || parsed.Interval > 8 || !DateTime.TryParseExact(parsed.Start, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) || date.Year < 1970 || date.Year > 9800)
                return false;
            rule = parsed;
            return true;
        }
        catch (Exception error) when (error is SerializationException || error is IOException || error is ArgumentException)
        {
            return false;
        }
    }
    /// <summary>
    /// Collects valid agenda rules from the live document keyed by note id; "off" values and
    /// invalid ones are dropped. LiveGate is held for the whole scan so no writer replaces the
    /// cached document while it is enumerated.
    /// </summary>
    internal static Dictionary<string, AgendaRule> ReadAgenda()
    {
        lock (LiveGate)
        {
            var result = new Dictionary<string, AgendaRule>(StringComparer.Ordinal);
            // Without the Android profile there is no live document to read, so the result stays
            // empty.
            if (!UsesAndroidProfile)
                return result;
            foreach (var entry in ReadLive().Entries.Where(entry => entry.Key.StartsWith(AgendaPrefix, StringComparison.Ordinal)))
            {
                AgendaRule rule;
                if (TryAgenda(entry.Value, out rule) && rule != null)
                    result.Add(entry.Key.Substring(AgendaPrefix.Length), rule);
            }
            return result;
        }
    }
    /// <summary>
    /// Writes an agenda rule for a note, or "off" when interval is 0. The id must be canonical and
    /// interval inside the RepeatLabels range. The rule and a "repeat:" value of 0 go out in one
    /// live batch, so the reminder replaces any repeat setting for that note under one revision and
    /// change id.
    /// </summary>
    internal static void SetAgenda(string id, string text, int interval)
    {
        if (!IsCanonicalId(id) || interval < 0 || interval >= RepeatLabels.Length)
            throw new IOException("Ongeldige herhaling.");
        var serialized = "off";
        if (interval > 0)
        {
            AgendaRule previous;
            // Keeps the existing Start when the interval is unchanged, so editing only the text
            // does not shift the schedule; a new interval restarts from today.
            TryAgenda(LiveValue(AgendaPrefix + id) ?? "off", out previous);
            var rule = new AgendaRule
            {
                Interval = interval,
                Text = text,
                Start = previous != null && previous.Interval == interval ? previous.Start : DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            };
            serialized = NotesInboxStorage.Codec.Utf8.GetString(NotesInboxStorage.Codec.Encode(rule));
        }
        // Without the live document the choice falls back to the plain repeat setting and the text
        // is not stored.
        if (!UsesAndroidProfile)
        {
            SetRepeat(id, interval);
            return;
        }
        SetLiveFields(new Dictionary<string, string>
        {
            [AgendaPrefix + id] = serialized,
            ["repeat:" + id] = "0",
        });
    }
    /// <summary>
    /// Archive JSON uses the simple dictionary format, so Dictionary members serialize as JSON
    /// objects instead of key/value arrays; export and import both go through this method so they
    /// read each other's output.
    /// </summary>
    private static DataContractJsonSerializer ArchiveJson(Type type)
    {
        return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings {
            UseSimpleDictionaryFormat = true
        });
    }

    /// <summary>
    /// Per-note JSON shape in an archive. Active notes leave Removed, Due and Paused at 0; trash
    /// entries carry the removal time and, when a restore is scheduled, the due and paused times in
    /// Unix milliseconds.
    /// </summary>
    [DataContract]
    private sealed class ArchiveNote
    {
        [DataMember(Name="id")]
        public string Id;
        [DataMember(Name="body")]
        public string Text;
        [DataMember(Name="created")]
        public long Created;
        [DataMember(Name="revision")]
        public long Revision;
        [DataMember(Name="change")]
        public string Change;
        [DataMember(Name="image")]
        public bool Image;
        [DataMember(Name="pinned")]
        public bool Pinned;
        [DataMember(Name="repeat")]
        public int Repeat;
        [DataMember(Name="removed")]
        public long Removed;
        [DataMember(Name="due")]
        public long Due;
        [DataMember(Name="pausedAt")]
        public long Paused;
        [DataMember(Name="project", EmitDefaultValue=false)]
        public string Project;
    }
    /// <summary>
    /// Board part of an archive: display order of note ids, live projects, and note-to-project
    /// membership restricted to those projects.
    /// </summary>
    [DataContract]
    private sealed class ArchiveLayout
    {
        [DataMember(Name="order")]
        public List<string> Order = new List<string>();
        [DataMember(Name="projects")]
        public List<ArchiveProject> Projects = new List<ArchiveProject>();
        [DataMember(Name="members")]
        public Dictionary<string, string> Members = new Dictionary<string, string>();
    }
    [DataContract]
    private sealed class ArchiveProject
    {
        [DataMember(Name="id")]
        public string Id;
        [DataMember(Name="title")]
        public string Title;
        [DataMember(Name="removed")]
        public long Removed;
    }
    /// <summary>
    /// Extra state written only by the account export: completed-task values keyed by task id, and
    /// raw agenda rule JSON keyed by note id.
    /// </summary>
    [DataContract]
    private sealed class AccountArchiveState
    {
        [DataMember(Name="tasks")]
        public Dictionary<string, long> Tasks = new Dictionary<string, long>();
        [DataMember(Name="agenda")]
        public Dictionary<string, string> Agenda = new Dictionary<string, string>();
    }
    /// <summary>
    /// Exports notes, board, settings, photos and trash without the account state.
    /// </summary>
    internal static void ExportArchive(string path, string password)
    {
        ExportArchive(path, password, false);
    }
    internal static void ExportAccountArchive(string path, string password)
    {
        ExportArchive(path, password, true);
    }
    /// <summary>
    /// Writes an encrypted archive through NotesArchiveCipher into a hidden temp file beside the
    /// target, then swaps it in, so an interrupted export leaves an earlier archive untouched.
    /// Entries go in this order: notes, board, settings, optional account-state, photo/preview
    /// pairs of active image notes, then for each trash item a trash- entry, an optional repeat-
    /// entry and its preview and photo.
    /// </summary>
    private static void ExportArchive(string path, string password, bool includeAccountState)
    {
        // Same directory as the target so the final replace or move stays on one volume; CreateNew
        // fails instead of reusing a leftover file.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(path), "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var temporary = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = NotesArchiveCipher.Open(temporary, password, true))
            {
                var notes = ReadRecords();
                var pinned = ReadPins();
                var board = ReadProjects();
                // Order starts as the current record order, newest first; projects with a null
                // title are removed ones and are left out.
                var layout = new ArchiveLayout { Order = notes.Select(item => item.Note).ToList(), Projects = board.Projects.Where(item => item.Value != null).Select(item => new ArchiveProject { Id = item.Id, Title = item.Value }).ToList() };
                var settings = ReadViewSettings();
                var accountState = new AccountArchiveState();
                if (includeAccountState)
                {
                    // Strict read: an unreadable task file throws here instead of exporting an
                    // empty task list.
                    accountState.Tasks = ReadCompletedTasks(true);
                    accountState.Agenda = ReadAgenda().ToDictionary(item => item.Key, item => NotesInboxStorage.Codec.Utf8.GetString(NotesInboxStorage.Codec.Encode(item.Value)));
                    // On the processing PC the live fields sit in its own live file, so settings,
                    // order, pins and agenda are taken from there on top of the local values.
                    if (File.Exists(AdminPath))
                    {
                        var live = ReadProcessorLive();
                        var liveSettings = live.FirstOrDefault(item => item.Key == "settings");
                        if (liveSettings != null)
                        {
                            settings = NotesInboxStorage.Codec.Decode<ViewSettings>(NotesInboxStorage.Codec.Utf8.GetBytes(liveSettings.Value));
                            // A newer local topic preference overrides the auto-group flag decoded
                            // from the live settings.
                            settings.AutoGroup = ReadProcessorAutoGroup() ?? settings.AutoGroup;
                        }
                        var liveOrder = live.FirstOrDefault(item => item.Key == "order");
                        if (liveOrder != null)
                            layout.Order = liveOrder.Value.Split(',').Where(IsCanonicalId).Concat(layout.Order).Distinct().ToList();
                        foreach (var entry in live.Where(item => item.Key.StartsWith("pin:", StringComparison.Ordinal)))
                        {
                            var id = entry.Key.Substring(4);
                            // Live pin values override the pin file: "1" pins, "0" unpins, any
                            // other value leaves the pin as it was.
                            if (entry.Value == "1")
                                pinned.Add(id);
                            else if (entry.Value == "0")
                                pinned.Remove(id);
                        }
                        // Agenda rules from the live file replace the ones read earlier, stored as
                        // their raw JSON; "off" values are skipped because TryAgenda returns a
                        // null rule for them.
                        foreach (var entry in live.Where(item => item.Key.StartsWith(AgendaPrefix, StringComparison.Ordinal)))
                        {
                            AgendaRule rule;
                            if (TryAgenda(entry.Value, out rule) && rule != null)
                                accountState.Agenda[entry.Key.Substring(AgendaPrefix.Length)] = entry.Value;
                        }
                    }
                }
                // Memberships pointing at removed or unknown projects are dropped so the archive
                // only references projects it contains.
                var activeProjects = new HashSet<string>(layout.Projects.Select(item => item.Id));
                layout.Members = board.Members.Where(item => item.Value != null && activeProjects.Contains(item.Value)).ToDictionary(item => item.Id, item => item.Value);
                // Each note's pin flag comes from the merged pin set built above, so live pin
                // changes reach the archive.
                JsonEntry("notes", notes.Select(note => ArchiveEntry(note, pinned)).ToList(), temporary, writer);
                JsonEntry("board", layout, temporary, writer);
                JsonEntry("settings", settings, temporary, writer);
                if (includeAccountState)
                    JsonEntry("account-state", accountState, temporary, writer);
                // Photo and preview of each active image note; BinaryEntry clears each buffer
                // after writing it.
                foreach (var note in notes.Where(note => note.Image))
                {
                    BinaryEntry("photo-" + note.Note, ReadPhoto(note.Note, false), temporary, writer);
                    BinaryEntry("preview-" + note.Note, ReadPhoto(note.Note, true), temporary, writer);
                }
                // A trash entry with a due time is written a second time under repeat-, which
                // import uses to restore Due and Paused.
                foreach (var deleted in ReadTrash())
                {
                    var archived = ArchiveEntry(deleted.Note, pinned);
                    archived.Removed = deleted.Removed;
                    archived.Due = deleted.Due;
                    archived.Paused = deleted.Paused;
                    JsonEntry("trash-" + archived.Id, archived, temporary, writer);
                    if (archived.Due > 0)
                        JsonEntry("repeat-" + archived.Id, archived, temporary, writer);
                    if (!archived.Image)
                        continue;
                    // Trash keeps only the full photo, so a 240-pixel quality-78 preview is
                    // rebuilt here with the settings QueuePhoto uses for thumbnails.
                    var bytes = ReadTrashPhoto(archived.Id);
                    try
                    {
                        BinaryEntry("preview-" + archived.Id, EncodeJpeg(bytes, 240, 78), temporary, writer);
                    }
                    catch
                    {
                        // Clears the decrypted photo before a failed encode escapes, because the
                        // BinaryEntry call below, which would clear it, is never reached.
                        Array.Clear(bytes, 0, bytes.Length);
                        throw;
                    }
                    BinaryEntry("photo-" + archived.Id, bytes, temporary, writer);
                }
                // Finish runs before Flush(true), so the cipher's closing data reaches the disk
                // before the temp file replaces the target.
                writer.Finish(temporary);
                temporary.Flush(true);
            }
            // The using blocks close the streams first, since File.Replace and File.Move need the
            // temp file unlocked.
            if (File.Exists(path))
                File.Replace(temporaryPath, path, null);
            else
                File.Move(temporaryPath, path);
        }
        finally
        {
            // After a successful move the temp file is gone; after a failure it holds a partial
            // archive and is removed here.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
    /// <summary>
    /// Snapshot of one record for the archive: pin state comes from the merged pin set, Repeat from
    /// the live value or repeat file, and a null change id is stored as an empty string.
    /// </summary>
    private static ArchiveNote ArchiveEntry(Record note, HashSet<string> pins)
    {
        return new ArchiveNote { Id = note.Note, Text = note.Text, Created = note.Created, Revision = note.Revision, Change = note.Change ?? "", Pinned = pins.Contains(note.Note), Image = note.Image, Repeat = ReadRepeat(note.Note) };
    }
    /// <summary>
    /// Public import path; fromAndroid is false, so project editing rights are checked before
    /// anything is read.
    /// </summary>
    internal static int ImportArchive(string path, string password)
    {
        return ImportArchive(path, password, false);
    }
    /// <summary>
    /// Decrypts the archive into a private staging folder under Root, validates the whole content,
    /// then adds only notes whose id is not already stored, trashed or tombstoned. Returns the
    /// number of active notes added; trash entries are restored without being counted. Staged files
    /// are removed in the finally block whether or not the import succeeds.
    /// </summary>
    private static int ImportArchive(string path, string password, bool fromAndroid)
    {
        var baseDirectory = Root;
        if (!fromAndroid)
            EnsureProjectEditing();
        var staging = Path.Combine(baseDirectory, "backup-import-" + Guid.NewGuid().ToString("N"));
        var entries = new HashSet<string>(StringComparer.Ordinal);
        // Each decrypted entry is stored DPAPI-protected in staging under its archive name; a name
        // seen twice aborts the import.
        Action<string, byte[]> writeProtected = (name, data) => {
            if (!entries.Add(name)) throw new IOException("Dubbel onderdeel in de back-up.");
            WriteProtectedAt(baseDirectory, Path.Combine(staging, name), data, false);
        };
        // Reads a staged entry back; asking for a name the archive did not contain is treated as a
        // broken archive.
        Func<string, byte[]> readProtected = (name) => {
            if (!entries.Contains(name)) throw new IOException("De back-up mist een onderdeel.");
            return ProtectedData.Unprotect(ReadFileBounded(Path.Combine(staging, name), PhotoPacketLimit), Entropy, DataProtectionScope.CurrentUser);
        };
        T fromJson<T>(string name)
        {
            var bytes = readProtected(name);
            // The decrypted JSON bytes are cleared once deserialised, also when deserialisation
            // throws.
            try { using (var memory = new MemoryStream(bytes, false)) return (T)ArchiveJson(typeof(T)).ReadObject(memory); } finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        Func<string, byte[]> fromBinary = (name) => readProtected(name);
        try
        {
            // writeProtected is handed to the reader as the sink for entries, which is how the
            // names reach entries before validation starts.
            using (var source = File.OpenRead(path))
            using (var reader = NotesArchiveCipher.Open(source, password, false))
                reader.Read(source, writeProtected);
            // All validation runs before the store is touched, so a rejected archive changes
            // nothing besides the staging folder removed below.
            var settings = fromJson<ViewSettings>("settings");
            ValidateViewSettings(settings);
            var layout = fromJson<ArchiveLayout>("board");
            // Project ids must be canonical, titles present and at most 80 characters; Members is
            // only null-checked here and is filtered later by RestoreArchiveProjects.
            if (layout == null || layout.Projects == null || layout.Members == null || layout.Projects.Any(item => item == null || !IsCanonicalId(item.Id) || item.Title == null || item.Title.Length > 80))
                throw new IOException("Ongeldige projectindeling.");
            var active = fromJson<List<ArchiveNote>>("notes");
            // Trash and repeat entries are found by name prefix, so their count depends only on
            // what the archive contains.
            var trashed = entries.Where(name => name.StartsWith("trash-", StringComparison.Ordinal)).Select(name => fromJson<ArchiveNote>(name)).ToList();
            var repeated = entries.Where(name => name.StartsWith("repeat-", StringComparison.Ordinal)).Select(name => fromJson<ArchiveNote>(name)).ToList();
            // A trash entry needs a removal time and a repeat entry a due time; null items fall
            // through to the per-item check below, which rejects them.
            if (active == null || trashed.Any(item => item != null && item.Removed <= 0) || repeated.Any(item => item != null && item.Due <= 0))
                throw new IOException("Ongeldige back-upinhoud.");
            // Same per-note rules as the live sync: non-blank text up to 32000 characters, repeat
            // inside RepeatLabels, a nonce change id whenever revision is positive, and both photo
            // and preview entries for an image note.
            foreach (var item in active.Concat(trashed).Concat(repeated))
                if (item == null || !IsCanonicalId(item.Id) || string.IsNullOrWhiteSpace(item.Text) || item.Text.Length > 32000 || item.Created < 0 || item.Created > 253402300799999L || item.Repeat < 0 || item.Repeat >= RepeatLabels.Length || item.Revision < 0 || item.Revision >= 9007199254740992L || (item.Revision > 0 && !NotesInboxStorage.PathSafety.IsNonce(item.Change)) || (item.Image && (!entries.Contains("photo-" + item.Id) || !entries.Contains("preview-" + item.Id))))
                    throw new IOException("Ongeldige notitie in de back-up.");
            // Duplicate ids are rejected among active notes and among projects; trash and repeat
            // entries may share an id because they are grouped later.
            if (active.Select(note => note.Id).Distinct().Count() != active.Count || layout.Projects.Select(project => project.Id).Distinct().Count() != layout.Projects.Count)
                throw new IOException("Dubbele notitie of project in de back-up.");
            var accountState = entries.Contains("account-state") ? fromJson<AccountArchiveState>("account-state") : null;
            // Task keys are a lowercase canonical id optionally followed by ":dddd-dd-dd:N" with N
            // from 1 to 8, values lie between 0 and 3649637; agenda values must parse to an actual
            // rule, so "off" is rejected.
            if (accountState != null && (accountState.Tasks == null || accountState.Agenda == null || accountState.Tasks.Any(task => !Regex.IsMatch(task.Key, "\\A[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}(?::[0-9]{4}-[0-9]{2}-[0-9]{2}:[1-8])?\\z") || task.Value < 0 || task.Value > 3649637L) || accountState.Agenda.Any(rule => { AgendaRule parsedRule; return !IsCanonicalId(rule.Key) || !TryAgenda(rule.Value, out parsedRule) || parsedRule == null; })))
                throw new IOException("Ongeldige taak of herinnering in de back-up.");
            var pinned = ReadPins();
            var existing = new HashSet<string>(ReadRecords().Select(note => note.Note));
            var added = new HashSet<string>();
            foreach (var note in active)
            {
                // Stored, tombstoned or trashed notes win over the archive, so importing the same
                // archive twice adds nothing the second time.
                if (existing.Contains(note.Id) || File.Exists(DeletedPath(note.Id)) || File.Exists(TrashFile(note.Id))) continue;
                if (note.Image)
                {
                    // Image notes are re-queued from the full photo under the original id and
                    // creation time; QueuePhoto rebuilds the thumbnail, so the archived preview is
                    // not read.
                    var photo = fromBinary("photo-" + note.Id);
                    try { QueuePhoto(note.Text, photo, note.Id, note.Created); }
                    finally { Array.Clear(photo, 0, photo.Length); }
                }
                else if (NotesAccount.UsesLocalStore) KeepAcceptedText(FromArchive(note));
                else WriteProtected(Path.Combine(Outgoing, FromArchive(note).Change + ".dpapi"), NotesInboxStorage.Codec.Encode(FromArchive(note)));
                if (note.Pinned) pinned.Add(note.Id);
                // A repeat choice is written only when it is on, so an existing local repeat is
                // not reset to 0.
                if (note.Repeat > 0) SetRepeat(note.Id, note.Repeat);
                added.Add(note.Id);
            }
            // Trash and repeat entries are grouped by id: the first one supplies the note and
            // removal time, and any entry with a due time supplies Due and Paused.
            foreach (var group in trashed.Concat(repeated).GroupBy(item => item.Id))
            {
                var first = group.First();
                if (existing.Contains(first.Id) || added.Contains(first.Id) || File.Exists(TrashFile(first.Id)) || File.Exists(DeletedPath(first.Id))) continue;
                var meta = group.FirstOrDefault(note => note.Due > 0);
                // Trash photos are stored without a preview; ReadTrashPhoto reads this file back
                // on restore or export.
                if (first.Image) WriteProtected(Path.Combine(TrashFolder, first.Id + ".photo"), fromBinary("photo-" + first.Id));
                if (first.Repeat > 0) SetRepeat(first.Id, first.Repeat);
                // A missing removal time falls back to now, so the entry starts its retention
                // period at import.
                WriteProtected(TrashFile(first.Id), NotesInboxStorage.Codec.Encode(new TrashRecord { Note = FromArchive(first), Removed = first.Removed > 0 ? first.Removed : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Due = meta != null ? meta.Due : 0, Paused = meta != null ? meta.Paused : 0 }));
            }
            // Pins, projects and settings are written after the notes so memberships can be
            // limited to the notes this import added.
            SavePins(pinned);
            RestoreArchiveProjects(layout, added);
            SaveViewSettings(settings);
            if (accountState != null)
            {
                // Strict read, then merge: local task entries win and only missing keys come from
                // the archive, so the save below cannot drop tasks.
                var tasks = ReadCompletedTasks(true);
                foreach (var task in accountState.Tasks.Where(task => !tasks.ContainsKey(task.Key)))
                    tasks.Add(task.Key, task.Value);
                SaveCompletedTasks(tasks);
                // Agenda rules are added only for notes with no live agenda value yet; an explicit
                // "off" counts as a value and is kept.
                var agendaChanges = accountState.Agenda.Where(rule => LiveValue(AgendaPrefix + rule.Key) == null).ToDictionary(rule => AgendaPrefix + rule.Key, rule => rule.Value);
                if (agendaChanges.Count > 0)
                    SetLiveFields(agendaChanges);
            }
            return added.Count;
        }
        finally
        {
            // Staged files are deleted by the names recorded in entries, then the emptied staging
            // folder.
            foreach (var name in entries) File.Delete(Path.Combine(staging, name));
            if (Directory.Exists(staging)) Directory.Delete(staging);
        }
    }
    /// <summary>
    /// Turns an archive note into a record with revision at least 1. A note exported without a
    /// revision gets its dashless id as change id, so repeated imports produce the same value:
    /// revision 0 for id "ab12…-…" becomes revision 1 with change "ab12…".
    /// </summary>
    private static Record FromArchive(ArchiveNote item)
    {
        return new Record { Note = item.Id, Text = item.Text, Created = item.Created, Image = item.Image, Revision = Math.Max(1, item.Revision), Change = item.Revision > 0 ? item.Change : item.Id.Replace("-", "") };
    }
    /// <summary>
    /// Adds archived live projects (Removed 0) that have no local entry at all, so a project
    /// removed locally is not revived, and memberships for notes this import added into projects
    /// that now exist. All changes go into one outbox delta, written only when something changed.
    /// </summary>
    private static void RestoreArchiveProjects(ArchiveLayout layout, HashSet<string> added)
    {
        lock (ProjectsGate)
        {
            var local = ReadProjects();
            var changes = new ProjectBoard();
            foreach (var item in layout.Projects.Where(item => item.Removed == 0))
                if (!local.Projects.Any(project => project.Id == item.Id))
                    changes.Projects.Add(ProjectChange(local, item.Id, item.Title));
            // Projects with a null title are removed and cannot receive members.
            var availableProjects = new HashSet<string>(local.Projects.Concat(changes.Projects).Where(project => project.Value != null).Select(project => project.Id), StringComparer.Ordinal);
            foreach (var pair in layout.Members)
                if (added.Contains(pair.Key) && pair.Value != null && availableProjects.Contains(pair.Value))
                    changes.Members.Add(ProjectChange(local, pair.Key, pair.Value));
            // The delta gets a fresh random name, which becomes its relay event id when uploaded.
            if (changes.Projects.Count > 0 || changes.Members.Count > 0)
                SaveProjectChange(changes, Guid.NewGuid().ToString("N"));
        }
    }
    /// <summary>
    /// Serialises with the archive settings and hands the bytes to the writer; the plaintext copy
    /// is cleared even when the write fails.
    /// </summary>
    private static void JsonEntry<T>(string name, T data, FileStream stream, NotesArchiveCipher writer)
    {
        using (var memory = new MemoryStream()) { ArchiveJson(typeof(T)).WriteObject(memory, data); var bytes = memory.ToArray(); try { writer.Write(stream, name, bytes); } finally { Array.Clear(bytes, 0, bytes.Length); } }
    }
    /// <summary>
    /// Clears the caller's buffer after writing, so callers must not use it afterwards.
    /// </summary>
    private static void BinaryEntry(string name, byte[] bytes, FileStream stream, NotesArchiveCipher writer)
    {
        try { writer.Write(stream, name, bytes); } finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    /// <summary>
    /// One live key/value pair; conflicting copies of a key are settled by the higher Revision,
    /// then by the ordinally greater Change id.
    /// </summary>
    [DataContract]
    private sealed class LiveEntry
    {
        [DataMember(Name = "key", IsRequired = true)]
        public string Key;
        [DataMember(Name = "value", IsRequired = true)]
        public string Value;
        [DataMember(Name = "rev", IsRequired = true)]
        public long Revision;
        [DataMember(Name = "change", IsRequired = true)]
        public string Change;
    }

    /// <summary>
    /// Local live store: Pending holds the change id of the latest unsent local edit and is cleared
    /// after upload; Seeded records that SeedLive has run.
    /// </summary>
    [DataContract]
    private sealed class LiveDocument
    {
        [DataMember]
        public string Pending;

        [DataMember]
        public bool Seeded;

        [DataMember]
        public List<LiveEntry> Entries = new List<LiveEntry>();
    }

    /// <summary>
    /// Versioned board entry. In Projects, Id is a project id and Value its title, null once
    /// removed; in Members, Id is a note id and Value a project id, null when the note is in no
    /// project.
    /// </summary>
    [DataContract]
    internal sealed class ProjectEntry
    {
        [DataMember(Name = "id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "value", IsRequired = true)]
        public string Value { get; set; }

        [DataMember(Name = "rev", IsRequired = true)]
        public long Revision { get; set; }

        [DataMember(Name = "change", IsRequired = true)]
        public string Change { get; set; }
    }

    /// <summary>
    /// Either the full synced board or a single delta in the outbox; MergeProjects combines them
    /// per id.
    /// </summary>
    [DataContract]
    internal sealed class ProjectBoard
    {
        [DataMember(Name = "projects", IsRequired = true)]
        public List<ProjectEntry> Projects { get; set; } = new List<ProjectEntry>();

        [DataMember(Name = "members", IsRequired = true)]
        public List<ProjectEntry> Members { get; set; } = new List<ProjectEntry>();
    }
    /// <summary>
    /// Pairing file content: relay URL, device id, bearer token, and base64url 32-byte keys; "down"
    /// opens received messages and "up" seals uploads.
    /// </summary>
    [DataContract]
    private sealed class Pairing
    {
        [DataMember(Name="version", IsRequired=true)]
        public int Version { get; set; }
        [DataMember(Name="url", IsRequired=true)]
        public string Url { get; set; }
        [DataMember(Name="device", IsRequired=true)]
        public string Device { get; set; }
        [DataMember(Name="token", IsRequired=true)]
        public string Token { get; set; }
        [DataMember(Name="down", IsRequired=true)]
        public string Key { get; set; }
        [DataMember(Name="up")]
        public string UploadKey { get; set; }
    }
    /// <summary>
    /// Plaintext metadata that precedes a newline byte and the body in each sealed packet;
    /// SaveRecord checks Version, Device, Event and Lane against the mailbox it came from.
    /// </summary>
    [DataContract]
    private sealed class Header
    {
        [DataMember(Name="version", IsRequired=true)]
        public int Version { get; set; }
        [DataMember(Name="device", IsRequired=true)]
        public string Device { get; set; }
        [DataMember(Name="lane", IsRequired=true)]
        public string Lane { get; set; }
        [DataMember(Name="event", IsRequired=true)]
        public string Event { get; set; }
        [DataMember(Name="note", IsRequired=true)]
        public string Note { get; set; }
        [DataMember(Name="kind", IsRequired=true)]
        public string Kind { get; set; }
        [DataMember(Name="created", IsRequired=true)]
        public long Created { get; set; }
        [DataMember(Name="mime", EmitDefaultValue=false)]
        public string Mime { get; set; }
        [DataMember(Name="revision", EmitDefaultValue=false)]
        public long Revision { get; set; }
        [DataMember(Name="change", EmitDefaultValue=false)]
        public string Change { get; set; }
        [DataMember(Name="name", EmitDefaultValue=false)]
        public string Name { get; set; }
        [DataMember(Name="thumb", EmitDefaultValue=false)]
        public int ThumbnailSize { get; set; }
        [DataMember(Name="language", EmitDefaultValue=false)]
        public string Language { get; set; }
    }
    /// <summary>
    /// Stored note. Revision and Change decide which text wins, and text updates leave image
    /// records, whose Text is the photo name, unchanged.
    /// </summary>
    [DataContract]
    internal sealed class Record
    {
        [DataMember(Name="note", IsRequired=true)]
        public string Note { get; set; }
        [DataMember(Name="created", IsRequired=true)]
        public long Created { get; set; }
        [DataMember(Name="text", IsRequired=true)]
        public string Text { get; set; }
        [DataMember(Name="revision", EmitDefaultValue=false)]
        public long Revision { get; set; }
        [DataMember(Name="change", EmitDefaultValue=false)]
        public string Change { get; set; }
        [DataMember(Name="image", EmitDefaultValue=false)]
        public bool Image { get; set; }
        /// <summary>
        /// Created is Unix milliseconds; 0 shows a fixed unknown-date label instead of a date.
        /// </summary>
        internal string Date { get { return Created == 0 ? "Datum onbekend" : DateTimeOffset.FromUnixTimeMilliseconds(Created).ToLocalTime().ToString("d MMMM yyyy HH:mm"); } }
    }
    /// <summary>
    /// Tombstone in the deleted folder; the class checks only whether the file exists, not what it
    /// contains.
    /// </summary>
    [DataContract]
    private sealed class DeletedRecord
    {
        [DataMember(Name="note")]
        public string Note { get; set; }
        [DataMember(Name="created")]
        public long Created { get; set; }
        [DataMember(Name="deleted")]
        public bool Deleted { get; set; }
    }
    /// <summary>
    /// Processing-PC admin file: relay URL, admin bearer token, and display labels per device id.
    /// </summary>
    [DataContract]
    private sealed class AdminSettings
    {
        [DataMember(Name = "url", IsRequired = true)]
        public string Url { get; set; }
        [DataMember(Name = "admin", IsRequired = true)]
        public string Token { get; set; }
        [DataMember(Name = "devices", IsRequired = true)]
        public Dictionary<string, DeviceLabel> Labels { get; set; }
    }
    [DataContract]
    private sealed class DeviceLabel
    {
        [DataMember(Name = "label")]
        public string Name { get; set; }
    }
    /// <summary>
    /// Device as listed by the relay; LastSeen is Unix seconds and null before first contact, and
    /// Label is filled locally from AdminSettings.
    /// </summary>
    [DataContract]
    internal sealed class Device
    {
        [DataMember(Name = "device", IsRequired = true)]
        public string Id { get; set; }
        [DataMember(Name = "last_seen")]
        public long? LastSeen { get; set; }
        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }
        internal string Label { get; set; }
        internal string Display { get { return Label + (Blocked ? " · Geblokkeerd" : LastSeen == null ? " · Wacht op eerste verbinding" : " · Laatst actief " + DateTimeOffset.FromUnixTimeSeconds(LastSeen.Value).ToLocalTime().ToString("d MMM HH:mm")); } }
        public override string ToString() { return Display; }
    }
    /// <summary>
    /// Trashed note with Removed, Due and Paused in Unix ms: Due 0 means purge after the retention
    /// hours, otherwise the note is restored once Due passes unless Paused is set.
    /// </summary>
    [DataContract]
    internal sealed class TrashRecord
    {
        [DataMember]
        public Record Note;
        [DataMember]
        public long Removed;
        [DataMember]
        public long Due;
        [DataMember]
        public long Paused;
    }
    /// <summary>
    /// Appearance settings shared through the "settings" live field; the field initialisers give
    /// the values used when no settings exist yet.
    /// </summary>
    [DataContract]
    internal sealed class ViewSettings
    {
        [DataMember(Name = "mode")]
        public int Mode;
        [DataMember(Name = "note-font")]
        public int Font;
        [DataMember(Name = "wallpaper")]
        public int Wallpaper;
        [DataMember(Name = "clock-12")]
        public bool Clock12;
        [DataMember(Name = "warn-delete")]
        public bool Warn;
        [DataMember(Name = "icon")]
        public int Icon;
        [DataMember(Name = "auto-group", EmitDefaultValue = false)]
        public bool? AutoGroup;
        [DataMember(Name = "skin")]
        public string Skin = "Mint";
        [DataMember(Name = "note-size")]
        public int Size = 17;
        [DataMember(Name = "trash-hours")]
        public int Hours = 48;
        [DataMember(Name = "app-language")]
        public string AppLanguage = "nl";
        [DataMember(Name = "ai-language")]
        public string Language = "nl";
    }
    /// <summary>
    /// Constant switches read by the sync paths in this class.
    /// </summary>
    internal static bool UsesAndroidProfile { get { return true; } }
    internal static bool IsLinked { get { return false; } }
    internal static bool CanEdit { get { return true; } }
    /// <summary>
    /// True when any local trace of synced data exists: a pairing, the admin file, or the records
    /// or outgoing folders.
    /// </summary>
    internal static bool HasPrivateNotes { get { return IsLinked || File.Exists(AdminPath) || Directory.Exists(Records) || Directory.Exists(Outgoing); } }
    /// <summary>
    /// Lists devices with the admin token. The raw response is capped at 64 KiB before decoding,
    /// every id is checked before labels are looked up, and devices without a saved non-blank label
    /// show their id.
    /// </summary>
    internal static async Task<Device[]> GetDevicesAsync()
    {
        var admin = ReadAdmin();
        using (var client = MakeClient(admin.Token))
        {
            var response = await client.GetByteArrayAsync(new Uri(RelayUri(admin.Url), "v1/devices")).ConfigureAwait(false);
            if (response.Length > ThumbnailLimit) throw new IOException("Apparatenlijst is te groot.");
            var devices = NotesInboxStorage.Codec.Decode<Device[]>(response);
            foreach (var device in devices)
            {
                if (!NotesInboxStorage.PathSafety.IsNonce(device.Id)) throw new IOException("Ongeldig apparaat-ID.");
            }
            foreach (var device in devices) { DeviceLabel saved; device.Label = (admin.Labels.TryGetValue(device.Id, out saved) && !string.IsNullOrWhiteSpace(saved.Name)) ? saved.Name : device.Id; }
            return devices;
        }
    }
    /// <summary>
    /// Blocks a device by DELETE on its relay entry; the id is validated first because it becomes
    /// part of the URL path, and only 204 counts as success.
    /// </summary>
    internal static async Task BlockDeviceAsync(string device)
    {
        if (!NotesInboxStorage.PathSafety.IsNonce(device)) throw new IOException("Ongeldig apparaat-ID.");
        var admin = ReadAdmin();
        using (var client = MakeClient(admin.Token))
        using (var response = await client.DeleteAsync(new Uri(RelayUri(admin.Url), "v1/devices/" + device)).ConfigureAwait(false))
            if (response.StatusCode != HttpStatusCode.NoContent) throw new IOException("Blokkeren is mislukt.");
    }
    /// <summary>
    /// Loads the protected admin file with a 64 KiB read cap and at most 512 objects in the graph,
    /// checks token format and labels, and clears the decrypted bytes in every case.
    /// </summary>
    private static AdminSettings ReadAdmin()
    {
        if (!File.Exists(AdminPath)) throw new InvalidOperationException("Stel eerst de verwerkende pc in voor apparaatbeheer.");
        var data = ProtectedData.Unprotect(ReadFileBounded(AdminPath, ThumbnailLimit), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            using (var source = new MemoryStream(data, false))
            {
                var settings = (AdminSettings)new DataContractJsonSerializer(typeof(AdminSettings), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true, MaxItemsInObjectGraph = 512 }).ReadObject(source);
                if (settings.Token == null || !DeviceToken.IsMatch(settings.Token) || settings.Labels == null) throw new IOException("Ongeldige beheerinstellingen.");
                return settings;
            }
        }
        finally { Array.Clear(data, 0, data.Length); }
    }
    /// <summary>
    /// Relay client: no redirects, cookies or decompression, TLS 1.2 with revocation checks, a
    /// 25-second timeout and a 64 KiB cap on fully buffered responses. The caller disposes the
    /// client, which also disposes the handler.
    /// </summary>
    private static HttpClient MakeClient(string token)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None, SslProtocols = System.Security.Authentication.SslProtocols.Tls12, CheckCertificateRevocationList = true };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 65536 };
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }
    /// <summary>
    /// Stores a pairing file after checking that it decodes and validates; the key extracted during
    /// validation is cleared at once, and WriteProtected clears the raw bytes after storing them.
    /// </summary>
    internal static void Link(string file)
    {
        if (IsLinked) throw new InvalidOperationException("Deze pc is al gekoppeld.");
        var bytes = ReadFileBounded(file, 16384);
        try { byte[] key; Validate(NotesInboxStorage.Codec.Decode<Pairing>(bytes), out key); Array.Clear(key, 0, key.Length); WriteProtected(PairingPath, bytes); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    /// <summary>
    /// One sync pass. It returns at once with the local store, without a pairing or while another
    /// pass runs. A non-processing PC first uploads queued edits, jobs and project deltas; then up
    /// to 20 receive rounds drain the lanes, and the live exchange comes last. All requests share
    /// one 25-second cancellation.
    /// </summary>
    internal static async Task PollAsync()
    {
        if (NotesAccount.UsesLocalStore || !IsLinked || Interlocked.CompareExchange(ref polling, 1, 0) != 0) return;
        byte[] key = null;
        try
        {
            var settings = ReadProtected<Pairing>(PairingPath, 32768);
            var site = Validate(settings, out key);
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
            using (var client = MakeClient(settings.Token))
            {
                if (!File.Exists(AdminPath))
                {
                    await SendEditsAsync(client, site, settings, timeout.Token).ConfigureAwait(false);
                    await SendDesktopJobsAsync(client, site, settings, timeout.Token).ConfigureAwait(false);
                    await SendProjectsAsync(client, site, settings, timeout.Token).ConfigureAwait(false);
                }
                for (var step = 0; step < 20; step++)
                {
                    // Each round restarts from erase after any delivery, so deletions are applied
                    // before later text, photo or project messages; a round that finds nothing on
                    // any lane ends the loop.
                    if (await ReceiveAsync(client, site, settings.Device, "erase", key, timeout.Token).ConfigureAwait(false)) continue;
                    if (await ReceiveAsync(client, site, settings.Device, "revision", key, timeout.Token).ConfigureAwait(false)) continue;
                    if (await ReceiveAsync(client, site, settings.Device, "down", key, timeout.Token).ConfigureAwait(false)) continue;
                    if (await ReceiveAsync(client, site, settings.Device, "photo", key, timeout.Token).ConfigureAwait(false)) continue;
                    if (await ReceiveAsync(client, site, settings.Device, "projects", key, timeout.Token).ConfigureAwait(false)) continue;
                    break;
                }
                if (UsesAndroidProfile)
                {
                    // Processing PCs only receive the live lane; other PCs publish their live
                    // fields first.
                    if (!File.Exists(AdminPath)) await SendLiveAsync(client, site, settings, timeout.Token).ConfigureAwait(false);
                    await ReceiveAsync(client, site, settings.Device, "live", key, timeout.Token).ConfigureAwait(false);
                }
            }
        }
        finally { if (key != null) Array.Clear(key, 0, key.Length); Interlocked.Exchange(ref polling, 0); }
    }
    /// <summary>
    /// Records a text edit as a new revision of max(now in ms, previous + 1), so a clock behind the
    /// stored value still moves forward: previous 5000 with now 4000 gives 5001. With the local
    /// store the record is written directly; otherwise it waits in outgoing under its change id.
    /// </summary>
    internal static void QueueEdit(Record note, string text)
    {
        Guid ignored;
        text = text.Trim();
        // Image notes, non-GUID ids, text that is empty after trimming and text over 32000
        // characters are refused before anything is written.
        if (!CanEdit || note.Image || !Guid.TryParseExact(note.Note, "D", out ignored) || text.Length == 0 || text.Length > 32000) throw new IOException("Ongeldige bewerking.");
        if (File.Exists(Path.Combine(Deleted, note.Note + ".dpapi"))) throw new IOException("Deze notitie is verwijderd.");
        // A paired, non-processing PC must hold a valid upload key, or the queued edit could never
        // be sent; the decoded key is cleared right away.
        if (!NotesAccount.UsesLocalStore && !File.Exists(AdminPath)) { byte[] verifiedUploadKey = UploadKey(ReadProtected<Pairing>(PairingPath, 32768)); Array.Clear(verifiedUploadKey, 0, verifiedUploadKey.Length); }
        var change = Guid.NewGuid().ToString("N");
        var updated = new Record { Note = note.Note, Created = note.Created, Text = text, Change = change, Revision = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), note.Revision + 1) };
        if (NotesAccount.UsesLocalStore) { KeepAcceptedText(updated); return; }
        WriteProtected(Path.Combine(Outgoing, change + ".dpapi"), NotesInboxStorage.Codec.Encode(updated));
    }
    /// <summary>
    /// Pin set from the pin file with the live pin fields applied on top: "1" adds, any other value
    /// removes.
    /// </summary>
    internal static HashSet<string> ReadPins()
    {
        var pinned = File.Exists(Pins) ? new HashSet<string>(ReadProtected<string[]>(Pins, 384000)) : new HashSet<string>();
        if (UsesAndroidProfile)
        {
            lock (LiveGate)
                foreach (var entry in ReadLive().Entries.Where(item => item.Key.StartsWith("pin:", StringComparison.Ordinal)))
                {
                    var id = entry.Key.Substring(4);
                    if (entry.Value == "1") pinned.Add(id); else pinned.Remove(id);
                }
        }
        return pinned;
    }
    /// <summary>
    /// Writes only the pins that changed against the current merged set as live fields, then the
    /// whole set to the pin file. Example: current {a,b} and new {b,c} give pin:a=0 and pin:c=1.
    /// </summary>
    internal static void SavePins(HashSet<string> pinned)
    {
        if (UsesAndroidProfile)
        {
            var previous = ReadPins();
            SetLiveFields(previous.Union(pinned).Where(id => previous.Contains(id) != pinned.Contains(id)).ToDictionary(id => "pin:" + id, id => pinned.Contains(id) ? "1" : "0"));
        }
        WriteProtected(Pins, NotesInboxStorage.Codec.Encode(pinned.ToArray()), true);
    }

    /// <summary>
    /// Decodes the pairing's upload key; anything other than 32 bytes is cleared and rejected.
    /// Callers own the returned array and clear it.
    /// </summary>
    private static byte[] UploadKey(Pairing settings)
    {
        if (string.IsNullOrEmpty(settings.UploadKey)) throw new IOException("De koppeling heeft geen verzendsleutel.");
        var key = Base64Url(settings.UploadKey);
        if (key.Length == 32) return key;
        Array.Clear(key, 0, key.Length); throw new CryptographicException("Ongeldige verzendsleutel.");
    }
    /// <summary>
    /// Uploads up to 10 queued edits, oldest write time first. An edit is kept as accepted text
    /// only after the relay answers 201 or 204, and its queue file is deleted after that; any error
    /// stops the batch and leaves the rest for the next poll.
    /// </summary>
    private static async Task SendEditsAsync(HttpClient client, Uri site, Pairing settings, CancellationToken cancel)
    {
        if (!Directory.Exists(Outgoing)) return;
        var files = Directory.GetFiles(Outgoing, "*.dpapi"); if (files.Length == 0) return;
        var key = UploadKey(settings);
        try
        {
            foreach (var file in files.OrderBy(File.GetLastWriteTimeUtc).Take(10))
            {
                var name = Path.GetFileNameWithoutExtension(file); var note = ReadProtected<Record>(file, 384000); Guid noteId;
                // The file name must equal the record's change id because it doubles as the relay
                // event id in the URL.
                if (!NotesInboxStorage.PathSafety.IsNonce(name) || name != note.Change || !Guid.TryParseExact(note.Note, "D", out noteId)) throw new IOException("Ongeldige bewerking.");
                // Edits for notes deleted in the meantime are dropped instead of sent.
                if (File.Exists(Path.Combine(Deleted, note.Note + ".dpapi"))) { File.Delete(file); continue; }
                var header = new Header { Version = 1, Device = settings.Device, Lane = "up", Event = name, Note = note.Note, Created = note.Created, Kind = "edit", Mime = "text/plain", Revision = note.Revision };
                var wire = MakeEditPacket(key, header, note.Text);
                using (var content = new ByteArrayContent(wire))
                using (var response = await client.PutAsync(new Uri(site, "v1/" + settings.Device + "/up/" + name), content, cancel).ConfigureAwait(false))
                    if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.NoContent) throw new IOException("De bewerking wacht op synchronisatie.");
                // The record is stored before the queue file is deleted, so a crash between the
                // two steps resends the edit instead of losing it.
                KeepAcceptedText(note);
                File.Delete(file);
            }
        }
        finally { Array.Clear(key, 0, key.Length); }
    }
    /// <summary>
    /// Packet layout: header JSON, byte 10 (newline), UTF-8 text; the plaintext copies are cleared
    /// and only the sealed form is returned.
    /// </summary>
    private static byte[] MakeEditPacket(byte[] key, Header header, string text)
    {
        var meta = NotesInboxStorage.Codec.Encode(header); var body = NotesInboxStorage.Codec.Utf8.GetBytes(text); var packet = new byte[meta.Length + 1 + body.Length];
        try { Array.Copy(meta, packet, meta.Length); packet[meta.Length] = 10; Array.Copy(body, 0, packet, meta.Length + 1, body.Length); return SealFernet(key, packet); }
        finally { Array.Clear(body, 0, body.Length); Array.Clear(packet, 0, packet.Length); }
    }
    /// <summary>
    /// Fetches one message from a lane, stores it, then acknowledges it by DELETE. Returns false
    /// when the lane is empty (204) or, for lanes other than down, missing (404). Since the
    /// acknowledgement comes last, a failure while storing leaves the message on the relay for the
    /// next poll.
    /// </summary>
    private static async Task<bool> ReceiveAsync(HttpClient client, Uri site, string device, string lane, byte[] key, CancellationToken cancel)
    {
        var mailbox = new Uri(site, "v1/" + device + "/" + lane);
        string delivery;
        using (var response = await client.GetAsync(mailbox, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
        {
            if (response.StatusCode == HttpStatusCode.NoContent || (lane != "down" && response.StatusCode == HttpStatusCode.NotFound)) return false;
            response.EnsureSuccessStatusCode();
            IEnumerable<string> headers;
            // The message id must be exactly one header value; Single throws when it is repeated.
            if (!response.Headers.TryGetValues("X-Notes-Message", out headers)) throw new IOException("Bericht-ID ontbreekt.");
            delivery = headers.Single();
            if (!NotesInboxStorage.PathSafety.IsNonce(delivery)) throw new IOException("Ongeldig bericht-ID.");
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffered = new MemoryStream())
            {
                // Per-lane cap on the sealed body: 18 MiB for photo, 4 MiB for projects and live,
                // 32 KiB for index-config, 384000 bytes otherwise.
                var maximum = lane == "photo" ? PhotoPacketLimit : (lane == "projects" || lane == "live" ? ProjectPacketLimit : (lane == "index-config" ? 32768 : 384000));
                var temporary = new byte[4096]; int count;
                // The size is counted while reading, so an oversized body is rejected before it is
                // fully buffered.
                while ((count = await stream.ReadAsync(temporary, 0, temporary.Length, cancel).ConfigureAwait(false)) != 0) { if (buffered.Length + count > maximum) throw new IOException("Notitiepakket is te groot."); buffered.Write(temporary, 0, count); }
                // Opened with the down key from the pairing; the plaintext is cleared after
                // SaveRecord, also when it throws.
                var data = OpenFernet(key, buffered.ToArray());
                try { SaveRecord(device, lane, delivery, data); }
                finally { Array.Clear(data, 0, data.Length); }
            }
        }
        using (var acknowledgement = await client.DeleteAsync(new Uri(mailbox.AbsoluteUri + "/" + delivery), cancel).ConfigureAwait(false))
            if (acknowledgement.StatusCode != HttpStatusCode.NoContent) throw new IOException("Ontvangst kon niet worden bevestigd.");
        return true;
    }
    /// <summary>
    /// Returns stored notes newest first, followed by queued edits merged in by AddPendingRecords.
    /// Trashed ids are skipped, and a record with a tombstone is deleted together with its photo
    /// files during the read.
    /// </summary>
    internal static List<Record> ReadRecords()
    {
        var result = new List<Record>(); if (!Directory.Exists(Records)) { AddPendingRecords(result); return result; } NotesInboxStorage.PathSafety.NoReparsePoints(Records);
        foreach (var file in Directory.GetFiles(Records, "*.dpapi"))
        {
            if (File.Exists(TrashFile(Path.GetFileNameWithoutExtension(file)))) continue;
            var deletedPath = Path.Combine(Deleted, Path.GetFileName(file));
            // A tombstoned record is removed here instead of being returned, along with its photo
            // and thumbnail.
            if (File.Exists(deletedPath)) { File.Delete(file); Guid deletedId; if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out deletedId)) RemovePhoto(deletedId); continue; }
            Record note;
            try { note = ReadProtected<Record>(file, 384000); }
            catch (FileNotFoundException) when (File.Exists(deletedPath)) { continue; }
            // The conversion result is unused; it throws ArgumentOutOfRangeException for a Created
            // outside the supported range. The tombstone is checked again in case a deletion
            // landed during the read.
            DateTimeOffset.FromUnixTimeMilliseconds(note.Created); if (File.Exists(deletedPath)) continue; result.Add(note);
        }
        // Queued edits are merged after sorting, so brand new unsent notes end up at the end of
        // the list.
        result.Sort((left, right) => right.Created.CompareTo(left.Created)); AddPendingRecords(result); return result;
    }
    /// <summary>
    /// Splits a decrypted packet at its first newline into header (1 to 4096 bytes) and body, and
    /// routes it by lane. The header must name this device, the delivery id and the lane, plus a
    /// D-format note id. A processing PC validates and then discards the content, so the message is
    /// still acknowledged.
    /// </summary>
    private static void SaveRecord(string device, string lane, string delivery, byte[] wire)
    {
        var separator = Array.IndexOf(wire, (byte)10);
        if (separator < 1 || separator > 4096) throw new IOException("Ongeldig notitiepakket."); var metaBytes = new byte[separator]; Array.Copy(wire, metaBytes, separator);
        var meta = NotesInboxStorage.Codec.Decode<Header>(metaBytes); Guid noteId;
        if (meta.Version != 1 || meta.Device != device || meta.Event != delivery || meta.Lane != lane || !Guid.TryParseExact(meta.Note, "D", out noteId)) throw new IOException("Ongeldig notitiepakket.");
        DateTimeOffset.FromUnixTimeMilliseconds(meta.Created); if (File.Exists(AdminPath)) return;
        if (lane == "projects") { SaveProjectPacket(meta, wire, separator + 1); return; }
        if (lane == "live") { ReceiveLive(meta, wire, separator + 1); return; }
        var fileName = noteId.ToString("D") + ".dpapi"; var destination = Path.Combine(Records, fileName); var deleted = Path.Combine(Deleted, fileName);
        // An erase body must be exactly one byte of value 1. A remote delete first keeps the local
        // copy in trash (Android profile), then writes the tombstone, then removes the record and
        // photos.
        if (lane == "erase")
        {
            if (meta.Kind != "delete" || wire.Length != separator + 2 || wire[separator + 1] != 1) throw new IOException("Ongeldige verwijdering.");
            if (UsesAndroidProfile && !File.Exists(deleted)) PreserveRemoteTrash(noteId.ToString("D"), destination, meta.Created);
            if (!File.Exists(deleted)) WriteProtected(deleted, NotesInboxStorage.Codec.Encode(new DeletedRecord { Note = noteId.ToString("D"), Created = meta.Created, Deleted = true }));
            if (File.Exists(destination)) File.Delete(destination); RemovePhoto(noteId); return;
        }
        if (lane == "photo") { SavePhoto(noteId, meta, wire, separator + 1, destination, deleted); return; }
        if (meta.Kind != "text") throw new IOException("Ongeldige notitie.");
        // Text for a tombstoned note is ignored; the message still counts as delivered.
        if (File.Exists(deleted)) return; var text = NotesInboxStorage.Codec.Utf8.GetString(wire, separator + 1, wire.Length - separator - 1);
        if (string.IsNullOrWhiteSpace(text) || text.Length > 32000) throw new IOException("Ongeldige notitie.");
        // Revision must stay below the bound also used on import, and a positive revision needs a
        // nonce change id.
        if (meta.Revision < 0 || meta.Revision >= 9007199254740992L || (meta.Revision > 0 && !NotesInboxStorage.PathSafety.IsNonce(meta.Change))) throw new IOException("Ongeldige notitieversie.");
        // Incoming text does not overwrite an image record.
        var previous = File.Exists(destination) ? ReadProtected<Record>(destination, 384000) : null; if (previous != null && previous.Image) return;
        // Last writer wins: a higher revision, or the same positive revision with the ordinally
        // greater change id. Stored 7/"aa…" is replaced by 7/"b0…" but not by 6/anything; revision
        // 0 only fills an empty slot.
        if (previous == null || meta.Revision > previous.Revision || (meta.Revision > 0 && meta.Revision == previous.Revision && string.CompareOrdinal(meta.Change, previous.Change) > 0)) WriteProtected(destination, NotesInboxStorage.Codec.Encode(new Record { Note = noteId.ToString("D"), Created = meta.Created, Text = text, Revision = meta.Revision, Change = meta.Change }), true);
        // A tombstone written while this message was being stored removes the record again.
        if (File.Exists(deleted)) File.Delete(destination);
    }
    /// <summary>
    /// Stores a photo packet whose body is the JPEG thumbnail followed by the full image, with the
    /// thumbnail size taken from the header. Start 100, thumb 5000 and total 60100 put the photo at
    /// offset 5100 with length 55000. An existing record or tombstone leaves everything unchanged,
    /// so a photo note is written once.
    /// </summary>
    private static void SavePhoto(Guid id, Header meta, byte[] wire, int start, string destination, string marker)
    {
        var thumbnailSize = meta.ThumbnailSize; if (meta.Kind != "photo" || string.IsNullOrWhiteSpace(meta.Name) || meta.Name.Length > 400 || thumbnailSize <= 0 || thumbnailSize > ThumbnailLimit || thumbnailSize >= wire.Length - start) throw new IOException("Ongeldig fotobericht.");
        var offset = start + thumbnailSize; var length = wire.Length - offset;
        var signature = meta.Mime == "image/png" ? PngSignature : (meta.Mime == "image/jpeg" ? JpegSignature : null);
        // The full image must begin with the signature for its declared mime, PNG or JPEG, and
        // stay under the photo cap; the thumbnail must begin with the JPEG signature.
        if (signature == null || length > PhotoLimit || !HasSignature(wire, offset, length, signature) || !HasSignature(wire, start, thumbnailSize, JpegSignature)) throw new IOException("Ongeldig fotobestand.");
        // Validation happens before this early return, so a malformed packet throws even for a
        // note that already exists.
        if (File.Exists(marker) || File.Exists(destination)) return;
        // Images are written before the record, so the record appears only after its files are
        // stored; a tombstone that arrived meanwhile removes all three below.
        var thumbnail = new byte[thumbnailSize]; Buffer.BlockCopy(wire, start, thumbnail, 0, thumbnailSize); WriteProtected(PhotoPath(id, true), thumbnail, true);
        var photo = new byte[length]; Buffer.BlockCopy(wire, offset, photo, 0, length); WriteProtected(PhotoPath(id, false), photo, true);
        WriteProtected(destination, NotesInboxStorage.Codec.Encode(new Record { Note = id.ToString("D"), Created = meta.Created, Text = meta.Name, Image = true }));
        if (File.Exists(marker)) { File.Delete(destination); RemovePhoto(id); }
    }
    /// <summary>
    /// Compares the bytes at offset with the signature; false when the span is shorter than the
    /// signature.
    /// </summary>
    private static bool HasSignature(byte[] data, int offset, int length, byte[] signature)
    {
        if (length < signature.Length) return false;
        for (var i = 0; i < signature.Length; i++) if (data[offset + i] != signature[i]) return false;
        return true;
    }
    /// <summary>
    /// Reads a stored photo or thumbnail for a D-format id unless the note is tombstoned. The
    /// encrypted file may exceed the limit by 4 KiB; the limit applies to the decrypted bytes,
    /// which are cleared before throwing when too large.
    /// </summary>
    internal static byte[] ReadPhoto(string noteId, bool thumbnail)
    {
        Guid id; if (!Guid.TryParseExact(noteId, "D", out id) || File.Exists(Path.Combine(Deleted, id.ToString("D") + ".dpapi"))) throw new IOException("De foto is verwijderd.");
        var maximum = thumbnail ? ThumbnailLimit : PhotoLimit;
        var data = ProtectedData.Unprotect(ReadFileBounded(PhotoPath(id, thumbnail), maximum + 4096), Entropy, DataProtectionScope.CurrentUser);
        if (data.Length <= maximum) return data;
        Array.Clear(data, 0, data.Length); throw new IOException("Het fotobestand is te groot.");
    }
    /// <summary>
    /// Thumbnails use .thumb and full photos .dpapi in the images folder, named by the D-format id.
    /// </summary>
    private static string PhotoPath(Guid id, bool thumbnail) { return Path.Combine(Images, id.ToString("D") + (thumbnail ? ".thumb" : ".dpapi")); }
    private static void RemovePhoto(Guid id)
    {
        // Removes both the thumbnail and the full photo, skipping ones that do not exist.
        foreach (var thumbnail in new[] { true, false }) { var path = PhotoPath(id, thumbnail); if (File.Exists(path)) File.Delete(path); }
    }
    /// <summary>
    /// Checks pairing version 1, a nonce device id and a 43-character URL-safe token, then decodes
    /// the down key, which must be 32 bytes. Returns the relay base URI and hands the key to the
    /// caller, which clears it.
    /// </summary>
    private static Uri Validate(Pairing settings, out byte[] key)
    {
        var site = RelayUri(settings.Url);
        if (settings.Version != 1 || !NotesInboxStorage.PathSafety.IsNonce(settings.Device) || settings.Token == null || !DeviceToken.IsMatch(settings.Token)) throw new IOException("Ongeldig koppelbestand."); key = Base64Url(settings.Key);
        if (key.Length != 32) throw new CryptographicException("Ongeldige apparaatsleutel."); return site;
    }
    /// <summary>
    /// The path must be "/" or segments each ending in "/", because relative paths such as
    /// "v1/devices" resolve against it: base path /relay/ gives /relay/v1/devices, while /relay
    /// without the slash would give /v1/devices.
    /// </summary>
    private static Uri RelayUri(string value) { var uri = NotesInboxStorage.PathSafety.SafeHttpsUri(value); if (!HttpsPath.IsMatch(uri.AbsolutePath)) throw new IOException("Ongeldige Notes-server-URL."); return uri; }
    /// <summary>
    /// Opens a Fernet token: base64url text decoding to version byte 128, an 8-byte timestamp, a
    /// 16-byte IV, AES-128-CBC ciphertext and a 32-byte HMAC-SHA256 over everything before it. The
    /// first 16 key bytes sign and the last 16 encrypt, and the MAC is checked before decryption.
    /// </summary>
    internal static byte[] OpenFernet(byte[] key, byte[] encoded)
    {
        // Offsets follow the layout: a 105-byte token has its MAC at 73 and 48 bytes of ciphertext
        // from offset 25. The 73-byte minimum is 57 bytes of framing plus one 16-byte block.
        var data = Base64Url(NotesInboxStorage.Codec.Utf8.GetString(encoded)); var hmacOffset = data.Length - 32; var cipherLength = hmacOffset - 25;
        if (data.Length < 73 || data[0] != 128 || cipherLength % 16 != 0) throw new CryptographicException("Ongeldig versleuteld bericht.");
        var signingKey = new byte[16]; var encryptionKey = new byte[16]; var iv = new byte[16];
        Array.Copy(key, signingKey, 16); Array.Copy(key, 16, encryptionKey, 0, 16); Array.Copy(data, 9, iv, 0, 16);
        try {
            // The comparison ORs together all byte differences instead of stopping at the first
            // mismatch, so its timing does not show how many bytes matched.
            using (var hmac = new HMACSHA256(signingKey))
            { var computed = hmac.ComputeHash(data, 0, hmacOffset); int difference = 0; for (var i = 0; i < computed.Length; i++) difference |= computed[i] ^ data[hmacOffset + i]; if (difference != 0) throw new CryptographicException("De berichtauthenticatie is mislukt."); }
            // Aes defaults to CBC with PKCS7 padding, so TransformFinalBlock also strips the
            // padding.
            using (var aes = Aes.Create()) using (var decryptor = aes.CreateDecryptor(encryptionKey, iv)) return decryptor.TransformFinalBlock(data, 25, cipherLength);
        } finally { Array.Clear(signingKey, 0, 16); Array.Clear(encryptionKey, 0, 16); }
    }
    /// <summary>
    /// Builds the same token format: a fresh random IV, the current Unix seconds big-endian in
    /// bytes 1-8, the MAC over header and ciphertext, then base64url with '=' padding kept,
    /// returned as ASCII bytes.
    /// </summary>
    internal static byte[] SealFernet(byte[] key, byte[] plain)
    {
        var signingKey = new byte[16]; var encryptionKey = new byte[16]; Array.Copy(key, 0, signingKey, 0, 16); Array.Copy(key, 16, encryptionKey, 0, 16);
        try
        {
            using (var aes = Aes.Create()) using (var hmac = new HMACSHA256(signingKey))
            {
                aes.Key = encryptionKey; aes.GenerateIV();
                byte[] cipher; using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                var data = new byte[25 + cipher.Length + 32]; data[0] = 128; var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Writes the timestamp from byte 8 back to byte 1, least significant byte first,
                // which leaves it big-endian.
                for (var index = 8; index > 0; index--) { data[index] = (byte)now; now >>= 8; }
                Array.Copy(aes.IV, 0, data, 9, 16); Array.Copy(cipher, 0, data, 25, cipher.Length); Array.Copy(hmac.ComputeHash(data, 0, data.Length - 32), 0, data, data.Length - 32, 32);
                return Encoding.ASCII.GetBytes(Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_'));
            }
        } finally { Array.Clear(signingKey, 0, 16); Array.Clear(encryptionKey, 0, 16); }
    }
    /// <summary>
    /// Maps the URL-safe alphabet back to standard base64; padding is not added, so the input must
    /// already have a valid base64 length.
    /// </summary>
    private static byte[] Base64Url(string text) { return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/')); }
    /// <summary>
    /// Bounded read, DPAPI unprotect for the current user with the class entropy, decode, then
    /// clear the plaintext.
    /// </summary>
    private static T ReadProtected<T>(string path, int max)
    {
        var data = ProtectedData.Unprotect(ReadFileBounded(path, max), Entropy, DataProtectionScope.CurrentUser);
        try { return NotesInboxStorage.Codec.Decode<T>(data); } finally { Array.Clear(data, 0, data.Length); }
    }
    /// <summary>
    /// Checks the path with PathSafety.NoReparsePoints, opens with read and delete sharing, and
    /// checks the length before reading so an oversized file is not loaded.
    /// </summary>
    private static byte[] ReadFileBounded(string path, int maximum) { NotesInboxStorage.PathSafety.NoReparsePoints(path); using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) using (var reader = new BinaryReader(file)) { if (file.Length > maximum) throw new IOException("Notes-bestand is te groot."); return reader.ReadBytes((int)file.Length); } }
    /// <summary>
    /// Writes under Root; like WriteProtectedAt it clears plain afterwards.
    /// </summary>
    private static void WriteProtected(string path, byte[] plain, bool replace = false) { WriteProtectedAt(Root, path, plain, replace); }
    /// <summary>
    /// Atomic protected write: creates private folders, writes DPAPI ciphertext to a random temp
    /// file in the target folder with a flush to disk, then replaces or moves it into place.
    /// Without replace an existing target keeps its content and the losing move is ignored, except
    /// for the pairing file. The caller's plain buffer is cleared in every case.
    /// </summary>
    private static void WriteProtectedAt(string root, string path, byte[] plain, bool replace = false)
    {
        NotesInboxStorage.StorePaths.EnsurePrivateDirectory(root);
        var directory = Path.GetDirectoryName(path); if (!NotesInboxStorage.PathSafety.Equal(directory, root)) NotesInboxStorage.StorePaths.EnsurePrivateDirectory(directory);
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try { using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var data = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); file.Write(data, 0, data.Length); file.Flush(true); } if (replace && File.Exists(path)) File.Replace(temporary, path, null); else { try { File.Move(temporary, path); } catch (IOException) when (!replace && File.Exists(path) && !NotesInboxStorage.PathSafety.Equal(PairingPath, path)) { /* A concurrent create or replace won without changing the accepted file. */ } } }
        finally { if (File.Exists(temporary)) File.Delete(temporary); Array.Clear(plain, 0, plain.Length); }
    }
    /// <summary>
    /// Folder under the account home that holds every file this class stores.
    /// </summary>
    private static readonly string Root = Path.Combine(NotesAccount.Home, "database");
    /// <summary>
    /// Trash folder: &lt;id&gt;.dpapi trash records and &lt;id&gt;.photo full photos.
    /// </summary>
    private static string TrashFolder => Path.Combine(Root, "desktop-trash");
    private static string TrashFile(string id) => Path.Combine(TrashFolder, id + ".dpapi");
    private static string RepeatFile(string id) => Path.Combine(Root, "desktop-repeats", id + ".dpapi");
    /// <summary>
    /// Repeat choices by index: 0 is off, and RepeatDue maps 1-3 to that many days, 4 and 5 to one
    /// and two weeks, 6-8 to one, three and twelve months. Its length bounds every repeat value
    /// this class accepts.
    /// </summary>
    internal static readonly string[] RepeatLabels = { "Uit", "Dagelijks", "Om de dag", "Elke 3 dagen", "Wekelijks", "Om de twee weken", "Maandelijks", "Elke drie maanden", "Jaarlijks" };
    /// <summary>
    /// A numeric live value wins; otherwise the per-note repeat file, or 0 when there is none.
    /// </summary>
    internal static int ReadRepeat(string id)
    {
        int shared;
        if (int.TryParse(LiveValue("repeat:" + id), out shared))
            return shared;
        var path = RepeatFile(id); if (!File.Exists(path)) return 0; return ReadProtected<int>(path, 32768);
    }
    /// <summary>
    /// Writes both the live field and the file, so readers without the live document still see the
    /// choice.
    /// </summary>
    internal static void SetRepeat(string id, int choice)
    {
        if (!IsCanonicalId(id) || choice < 0 || choice >= RepeatLabels.Length)
            throw new IOException("Ongeldige herhaling.");
        SetLive("repeat:" + id, choice.ToString(System.Globalization.CultureInfo.InvariantCulture));
        WriteProtected(RepeatFile(id), NotesInboxStorage.Codec.Encode(choice), true);
    }
    /// <summary>
    /// Due time in Unix ms for a trashed note, computed in local time so months and years follow
    /// the local calendar; choice 0 returns 0, meaning no restore. Removed on the 31st with a
    /// monthly repeat gives the last day of the next month at the same clock time.
    /// </summary>
    internal static long RepeatDue(int choice, long removed)
    {
        var due = DateTimeOffset.FromUnixTimeMilliseconds(removed).LocalDateTime;
        switch (choice) { case 0: return 0; case 4: due = due.AddDays(7); break; case 5: due = due.AddDays(14); break; case 6: due = due.AddMonths(1); break; case 7: due = due.AddMonths(3); break; case 8: due = due.AddYears(1); break; default: due = due.AddDays(choice); break; }
        return new DateTimeOffset(due).ToUnixTimeMilliseconds();
    }
    /// <summary>
    /// Moves a note to trash: copies the full photo, writes the trash record with its repeat due
    /// time, queues a remote delete unless the local store is used, and finally writes the
    /// tombstone. If queueing the delete fails, the trash record is removed again and the error
    /// rethrown.
    /// </summary>
    internal static void TrashNote(Record note)
    {
        EnsureProjectEditing();
        // Already trashed and non-canonical ids are ignored.
        if (!IsCanonicalId(note.Note) || File.Exists(TrashFile(note.Note))) return; var removed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (note.Image) WriteProtected(Path.Combine(TrashFolder, note.Note + ".photo"), ReadPhoto(note.Note, false), true);
        var trash = new TrashRecord { Note = note, Removed = removed, Due = RepeatDue(ReadRepeat(note.Note), removed) }; WriteProtected(TrashFile(note.Note), NotesInboxStorage.Codec.Encode(trash));
        try { if (!NotesAccount.UsesLocalStore) QueueJob("up", "delete", "application/octet-stream", new byte[] { 1 }, note.Note, removed); } catch { File.Delete(TrashFile(note.Note)); throw; }
        WriteProtected(DeletedPath(note.Note), NotesInboxStorage.Codec.Encode(new DeletedRecord { Note = note.Note, Created = removed, Deleted = true }));
    }
    /// <summary>
    /// On a remote erase, keeps the note in local trash unless it is already trashed or its trash
    /// key is marked gone in the live fields, so a delete made elsewhere can still be undone here.
    /// </summary>
    private static void PreserveRemoteTrash(string id, string destination, long removed)
    {
        if (!File.Exists(destination) || File.Exists(TrashFile(id)) || LiveValue("trash:" + id) == "gone") return;
        var note = ReadProtected<Record>(destination, 384000); if (note.Image) WriteProtected(Path.Combine(TrashFolder, id + ".photo"), ReadPhoto(id, false), true);
        WriteProtected(TrashFile(id), NotesInboxStorage.Codec.Encode(new TrashRecord { Note = note, Removed = removed, Due = RepeatDue(ReadRepeat(id), removed) }));
    }
    /// <summary>
    /// Reads the trash records and applies live state: "gone" deletes the trash files and drops the
    /// entry, a valid due,paused pair replaces the timing, and a missing due is rebuilt from the
    /// repeat setting. The projection is lazy, so these deletions happen during the final ToList.
    /// Newest removal comes first.
    /// </summary>
    internal static List<TrashRecord> ReadTrash()
    {
        if (!Directory.Exists(TrashFolder)) return new List<TrashRecord>();
        IEnumerable<TrashRecord> items = Directory.GetFiles(TrashFolder, "*.dpapi").Select(path => ReadProtected<TrashRecord>(path, 400000));
        TrashRecord liveTrash(TrashRecord entry, string value)
        {
            if (value == "gone")
            {
                RemoveTrashFiles(entry);
                return null;
            }
            long due;
            long paused;
            if (ParseTrashTiming(value, out due, out paused))
            {
                entry.Due = due;
                entry.Paused = paused;
            }
            else if (entry.Due == 0 && ReadRepeat(entry.Note.Note) > 0)
                entry.Due = RepeatDue(ReadRepeat(entry.Note.Note), entry.Removed);
            return entry;
        }
        if (File.Exists(AdminPath))
        {
            // On the processing PC only the "gone" markers from its own live file are applied;
            // stored timing is left as is.
            var erased = new HashSet<string>(ReadProcessorLive().Where(entry => entry.Key.StartsWith("trash:", StringComparison.Ordinal) && entry.Value == "gone").Select(entry => entry.Key.Substring(6)));
            items = items.Select(entry => erased.Contains(entry.Note.Note) ? liveTrash(entry, "gone") : entry).Where(entry => entry != null);
        }
        else if (UsesAndroidProfile)
            items = items.Select(entry => liveTrash(entry, LiveValue("trash:" + entry.Note.Note))).Where(entry => entry != null);
        return items.OrderByDescending(entry => entry.Removed).ToList();
    }
    /// <summary>
    /// Toggles the pause of a scheduled restore. Pausing stores now; resuming shifts Due by the
    /// paused time: due 10000, paused at 7000, resumed at 20000 gives due 23000. Entries without a
    /// due are left alone.
    /// </summary>
    internal static void SetRepeatPaused(TrashRecord entry)
    {
        if (entry.Due <= 0) return; var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (entry.Paused == 0) entry.Paused = now; else { entry.Due = now + Math.Max(0, entry.Due - entry.Paused); entry.Paused = 0; }
        // The live field is written before the trash file, both with the new due,paused pair.
        SetLive("trash:" + entry.Note.Note, TrashTiming(entry)); WriteProtected(TrashFile(entry.Note.Note), NotesInboxStorage.Codec.Encode(entry), true);
    }
    /// <summary>
    /// Restores a trash entry as a new note under a derived id, then purges the entry. It first
    /// rechecks that the same entry, by id and removal time, is still in trash. Image notes
    /// re-queue the stored photo, text notes go through QueueEdit, and the repeat choice moves to
    /// the new id.
    /// </summary>
    internal static void RestoreTrash(TrashRecord entry)
    {
        EnsureProjectEditing();
        var current = ReadTrash().FirstOrDefault(item => item.Note.Note == entry.Note.Note && item.Removed == entry.Removed); if (current == null) return;
        var id = RestoredId(entry.Note.Note);
        // The derived id is stable, so a restore that already created the note, or a tombstone for
        // it, skips straight to the purge.
        if (!File.Exists(DeletedPath(id)) && !ReadRecords().Any(note => note.Note == id))
        {
            var restored = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (entry.Note.Image) { var photo = ReadTrashPhoto(entry.Note.Note); try { QueuePhoto(entry.Note.Text, photo, id, restored); } finally { Array.Clear(photo, 0, photo.Length); } }
            else QueueEdit(new Record { Note = id, Created = restored }, entry.Note.Text);
            SetRepeat(id, ReadRepeat(entry.Note.Note));
        }
        PurgeTrash(entry);
    }
    /// <summary>
    /// Name-based id: MD5 of "restore:" plus the old id, with the version nibble set to 3 and the
    /// variant bits to 10, so restoring the same note twice yields the same id.
    /// </summary>
    private static string RestoredId(string old)
    {
        byte[] hash; using (var md5 = MD5.Create()) hash = md5.ComputeHash(Encoding.UTF8.GetBytes("restore:" + old)); hash[6] = (byte)((hash[6] & 15) | 48); hash[8] = (byte)((hash[8] & 63) | 128);
        return new Guid(BitConverter.ToString(hash).Replace("-", "")).ToString("D");
    }
    /// <summary>
    /// Full photo that TrashNote or PreserveRemoteTrash copied into trash.
    /// </summary>
    private static byte[] ReadTrashPhoto(string id) { return ProtectedData.Unprotect(ReadFileBounded(Path.Combine(TrashFolder, id + ".photo"), PhotoPacketLimit), Entropy, DataProtectionScope.CurrentUser); }
    internal static void PurgeTrash(TrashRecord entry) { PurgeTrashEntries(new[] { entry }); }
    /// <summary>
    /// Purges entries that still have a trash file: marks each trash:&lt;id&gt; live key as "gone",
    /// staged for upload on the processing PC, then deletes the files. Entries without a file are
    /// skipped, so a second purge sends nothing.
    /// </summary>
    internal static void PurgeTrashEntries(IEnumerable<TrashRecord> entries)
    {
        var present = entries.Where(entry => File.Exists(TrashFile(entry.Note.Note))).ToArray();
        if (present.Length == 0)
            return;
        var changes = present.ToDictionary(entry => "trash:" + entry.Note.Note, entry => "gone");
        if (File.Exists(AdminPath))
            StageProcessorTrashPurge(changes);
        else
            SetLiveFields(changes);
        foreach (var entry in present)
            RemoveTrashFiles(entry);
    }
    /// <summary>
    /// Deletes trash record, trash photo and repeat file; File.Delete does not throw for a missing
    /// file.
    /// </summary>
    private static void RemoveTrashFiles(TrashRecord entry)
    {
        File.Delete(TrashFile(entry.Note.Note));
        File.Delete(Path.Combine(TrashFolder, entry.Note.Note + ".photo"));
        if (File.Exists(RepeatFile(entry.Note.Note)))
            File.Delete(RepeatFile(entry.Note.Note));
    }
    /// <summary>
    /// Trash housekeeping: an unpaused entry whose due time has passed is restored, and an entry
    /// without due is purged once hours have passed since removal; 48 hours is 172800000 ms.
    /// </summary>
    internal static void MaintainTrash(int hours)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var entry in ReadTrash())
        {
            // Entries with a due time are never purged here; without edit rights they simply wait.
            if (entry.Due > 0 && entry.Paused == 0 && entry.Due <= now && CanEdit) RestoreTrash(entry);
            else if (entry.Due == 0 && now - entry.Removed >= hours * 3600000L) PurgeTrash(entry);
        }
    }
    /// <summary>
    /// Snapshot for account sync keyed by note id, with pin and repeat state from the live fields;
    /// queued edits are included through ReadRecords.
    /// </summary>
    internal static Dictionary<string, NotesAccountSync.Note> SyncNotes()
    {
        var pinned = ReadPins();
        return ReadRecords().ToDictionary(n => n.Note, n => new NotesAccountSync.Note { id = n.Note, body = n.Text, created = n.Created, image = n.Image, pinned = pinned.Contains(n.Note), repeat = ReadRepeat(n.Note) });
    }
    /// <summary>
    /// True only for canonical ids that have a tombstone.
    /// </summary>
    internal static bool HasSyncDeletion(string id)
    {
        return IsCanonicalId(id) && File.Exists(DeletedPath(id));
    }
    /// <summary>
    /// Applies one note from account sync. A deletion trashes the local note or leaves a tombstone,
    /// and tombstoned ids ignore later content. Image notes are created once from the base64 photo,
    /// and a mismatch between image and text throws. Text is stored with a revision above the local
    /// one so KeepAcceptedText accepts it; pins and repeat change only when they differ.
    /// </summary>
    internal static void ApplyAccountNote(NotesAccountSync.Note note)
    {
        var local = ReadRecords().FirstOrDefault(n => n.Note == note.id);
        if (note.deleted)
        {
            if (local != null) TrashNote(local);
            else
            {
                if (!HasSyncDeletion(note.id))
                    WriteProtected(DeletedPath(note.id), NotesInboxStorage.Codec.Encode(new DeletedRecord { Note = note.id, Deleted = true, Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
            }
            return;
        }
        if (HasSyncDeletion(note.id))
            return;
        if (note.image)
        {
            if (local == null) QueuePhoto(note.body, Convert.FromBase64String(note.photo), note.id, note.created);
            else if (!local.Image) throw new IOException("Onverwachte foto in de synchronisatie.");
        }
        else
        {
            if (local?.Image == true) throw new IOException("Onverwachte notitie in de synchronisatie.");
            var mirrored = new Record { Note = note.id, Created = note.created, Text = note.body };
            // Above both the clock and the local revision: local 9000 with now 8000 gives 9001.
            mirrored.Revision = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), (local?.Revision ?? 0) + 1);
            mirrored.Change = Guid.NewGuid().ToString("N");
            KeepAcceptedText(mirrored);
        }
        var pins = ReadPins(); if (note.pinned ? pins.Add(note.id) : pins.Remove(note.id)) SavePins(pins);
        if (note.repeat >= 0 && note.repeat < RepeatLabels.Length && ReadRepeat(note.id) != note.repeat) SetRepeat(note.id, note.repeat);
    }
    /// <summary>
    /// Position of each note id in the shared order: the live "order" wins, an empty string meaning
    /// no order, else the stored order file. Duplicates keep their first position, so "b,a,b" maps
    /// b to 0 and a to 1.
    /// </summary>
    internal static Dictionary<string, int> ReadAndroidOrder()
    {
        var path = Path.Combine(Root, "android-order.dpapi");
        var order = LiveValue("order");
        string[] ids;
        if (order != null)
            ids = order.Length == 0 ? Array.Empty<string>() : order.Split(',');
        else if (File.Exists(path))
            ids = ReadProtected<string[]>(path, 2097152);
        else
            ids = Array.Empty<string>();
        return ids.Distinct().Select((id, index) => new { id, index }).ToDictionary(item => item.id, item => item.index);
    }
    private static string ViewSettingsPath { get { return Path.Combine(Root, "appearance.dpapi"); } }
    private static string DesktopWallpaperPath { get { return Path.Combine(Root, "wallpaper-desktop.dpapi"); } }
    /// <summary>
    /// Desktop-only wallpaper index when one is saved and lies above the shared range up to
    /// LastDesktop; otherwise, or on any listed read error, the shared value passed in.
    /// </summary>
    internal static int ReadDesktopWallpaper(int shared)
    {
        if (!NotesWallpapers.HasDesktop || !File.Exists(DesktopWallpaperPath)) return shared;
        try
        {
            var selected = ReadProtected<int>(DesktopWallpaperPath, 4096);
            return selected > NotesWallpapers.SharedCount && selected <= NotesWallpapers.LastDesktop ? selected : shared;
        }
        catch (Exception error) when (error is IOException || error is SerializationException || error is UnauthorizedAccessException || error is CryptographicException)
        {
            return shared;
        }
    }
    /// <summary>
    /// Saves a desktop-only choice, or 0 to clear an existing file when a shared wallpaper is
    /// picked; with no file and a shared choice nothing is written.
    /// </summary>
    internal static void SaveDesktopWallpaper(int selected)
    {
        if (NotesWallpapers.HasDesktop && (selected > NotesWallpapers.SharedCount || File.Exists(DesktopWallpaperPath)))
            WriteProtected(DesktopWallpaperPath, NotesInboxStorage.Codec.Encode(selected > NotesWallpapers.SharedCount ? selected : 0), true);
    }
    /// <summary>
    /// Live settings win; otherwise the stored file or defaults, with the processing PC's topic
    /// preference applied to AutoGroup.
    /// </summary>
    internal static ViewSettings ReadViewSettings()
    {
        var shared = LiveValue("settings");
        if (shared != null)
            return NotesInboxStorage.Codec.Decode<ViewSettings>(NotesInboxStorage.Codec.Utf8.GetBytes(shared));
        var settings = File.Exists(ViewSettingsPath) ? ReadProtected<ViewSettings>(ViewSettingsPath, 32768) : new ViewSettings();
        if (File.Exists(AdminPath))
            settings.AutoGroup = ReadProcessorAutoGroup() ?? settings.AutoGroup;
        return settings;
    }
    /// <summary>
    /// Validates, then saves to the live fields (non-processing PC) and to the file. On the
    /// processing PC a change of AutoGroup is staged as a topic preference instead of a live write.
    /// </summary>
    internal static void SaveViewSettings(ViewSettings settings)
    {
        ValidateViewSettings(settings);
        var processor = File.Exists(AdminPath);
        // Null AutoGroup counts as on, so a change from null to true is not staged.
        var topicChanged = processor && ReadViewSettings().AutoGroup.GetValueOrDefault(true) != settings.AutoGroup.GetValueOrDefault(true);
        if (!processor)
            SetLive("settings", NotesInboxStorage.Codec.Utf8.GetString(NotesInboxStorage.Codec.Encode(settings)));
        WriteProtected(ViewSettingsPath, NotesInboxStorage.Codec.Encode(settings), true);
        if (topicChanged)
            StageProcessorAutoGroup(settings.AutoGroup.GetValueOrDefault(true));
    }
    /// <summary>
    /// Range checks shared by saving, archive import and incoming live settings: trash hours at
    /// least 1, size 12-32, mode 0-2, font 0-9, known languages, a shared wallpaper index and a
    /// known skin; AppLanguage may be empty.
    /// </summary>
    private static void ValidateViewSettings(ViewSettings settings)
    {
        if (settings == null || settings.Hours < 1 || settings.Size < 12 || settings.Size > 32 || settings.Mode < 0 || settings.Mode > 2 || settings.Font < 0 || settings.Font > 9 || settings.Language == null || !new[] { "nl", "en", "de", "fr", "es" }.Contains(settings.Language) || !new[] { "", "nl", "en", "de" }.Contains(settings.AppLanguage) || settings.Wallpaper < 0 || settings.Wallpaper > NotesWallpapers.SharedCount || !new[] { "Light", "Matrix", "Island", "Beach", "Mint", "Sand", "Peach", "Slate", "Night" }.Contains(settings.Skin))
            throw new IOException("Ongeldige Notes-instellingen.");
    }
    private static string CompletedTasksPath { get { return Path.Combine(Root, "completed-tasks.dpapi"); } }
    /// <summary>
    /// Reads lines of key, tab, completion value. A key is kept when its part before ':' is a
    /// canonical id and it has at most 64 characters; a missing or non-digit value reads as 0, and
    /// a later duplicate key wins.
    /// </summary>
    internal static Dictionary<string, long> ReadCompletedTasks(bool strict = false)
    {
        var tasks = new Dictionary<string, long>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(CompletedTasksPath))
                foreach (var line in ReadProtected<string>(CompletedTasksPath, 524288).Split('\n'))
                {
                    var parts = line.Split('\t');
                    if (IsCanonicalId(parts[0].Split(':')[0]) && parts[0].Length <= 64)
                    {
                        long completed;
                        // Errors reading the file give an empty or partial list instead of
                        // failing, unless strict: a caller that saves the list back must not
                        // lose tasks.
                        tasks[parts[0]] = parts.Length == 2 && long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out completed) ? completed : 0;
                    }
                }
        }
        catch (Exception error) when (!strict && (error is IOException || error is SerializationException || error is UnauthorizedAccessException || error is CryptographicException))
        {
        }
        return tasks;
    }
    /// <summary>
    /// Written sorted by key with invariant digits, one key, tab, value line per task, the format
    /// ReadCompletedTasks parses.
    /// </summary>
    internal static void SaveCompletedTasks(Dictionary<string, long> tasks)
    {
        WriteProtected(CompletedTasksPath, NotesInboxStorage.Codec.Encode(string.Join("\n", tasks.OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry => entry.Key + "\t" + entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)))), true);
    }
    private static string MediaJobs { get { return Path.Combine(Root, "desktop-jobs"); } }
    internal static bool CanReplay { get { return false; } }

    /// <summary>
    /// Queues raw audio for processing together with its language hint.
    /// </summary>
    internal static void QueueRecording(byte[] audio, string language) { QueueJob("up", "audio", "audio/wav", audio, null, null, null, 0, language); }
    /// <summary>
    /// Reads a file up to 12 MiB and queues it by kind: audio as is with a mime from its extension,
    /// images re-encoded to 2000 px at quality 88, photos as photo notes named after the file. The
    /// source buffer is cleared afterwards.
    /// </summary>
    internal static void QueueAttachment(string path, string kind, string language)
    {
        var source = ReadFileBounded(path, PhotoLimit);
        try
        {
            var name = Path.GetFileName(path);
            var extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            if (kind == "audio") QueueJob("up", kind, "audio/" + extension, source, null, null, null, 0, language);
            else if (kind == "image") QueueJob("up", kind, "image/jpeg", EncodeJpeg(source, 2000, 88), null, null, null, 0, language);
            else if (kind == "photo") QueuePhoto(name, source);
            else throw new IOException("Onbekende bijlage.");
        }
        finally { Array.Clear(source, 0, source.Length); }
    }
    /// <summary>
    /// Encodes a 2400 px quality-88 photo and a 240 px quality-78 thumbnail and packs thumbnail
    /// then photo, the layout SavePhoto expects. With the local store it is saved at once under the
    /// given or a new id; otherwise it is queued on the photo-up lane.
    /// </summary>
    internal static void QueuePhoto(string name, byte[] source, string id = null, long? created = null)
    {
        var photo = EncodeJpeg(source, 2400, 88); var thumbnail = EncodeJpeg(source, 240, 78); var body = new byte[photo.Length + thumbnail.Length];
        try
        {
            if (photo.Length > PhotoLimit || thumbnail.Length > ThumbnailLimit) throw new IOException("De afbeelding is te groot.");
            Buffer.BlockCopy(thumbnail, 0, body, 0, thumbnail.Length); Buffer.BlockCopy(photo, 0, body, thumbnail.Length, photo.Length);
            if (NotesAccount.UsesLocalStore)
            {
                var noteId = id == null ? Guid.NewGuid() : Guid.ParseExact(id, "D");
                var header = new Header { Kind = "photo", Mime = "image/jpeg", Name = name, ThumbnailSize = thumbnail.Length, Created = created ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                SavePhoto(noteId, header, body, 0, Path.Combine(Records, noteId.ToString("D") + ".dpapi"), DeletedPath(noteId.ToString("D")));
            }
            else QueueJob("photo-up", "photo", "image/jpeg", body, id, created, name, thumbnail.Length);
        }
        finally { Array.Clear(photo, 0, photo.Length); Array.Clear(thumbnail, 0, thumbnail.Length); Array.Clear(body, 0, body.Length); }
    }
    /// <summary>
    /// Scales the first frame so its longer side is at most side, without enlarging: 4000×3000 with
    /// side 2400 gives factor 0.6 and 2400×1800, while a 1000 px image keeps its size.
    /// </summary>
    private static byte[] EncodeJpeg(byte[] source, int side, int quality)
    {
        using (var input = new MemoryStream(source, false)) using (var output = new MemoryStream()) {
            var original = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var factor = Math.Min(1d, (double)side / Math.Max(original.PixelWidth, original.PixelHeight)); BitmapSource picture = factor >= 1 ? original : new TransformedBitmap(original, new ScaleTransform(factor, factor));
            new JpegBitmapEncoder { QualityLevel = quality, Frames = { BitmapFrame.Create(picture) } }.Save(output); return output.ToArray(); }
    }
    internal static void RequestHistory()
    {
        if (!CanReplay) throw new IOException("Open Notes op de pc die de synchronisatie verwerkt.");
        QueueJob("up", "history", "application/octet-stream", new byte[] { 1 });
    }
    /// <summary>
    /// Stores an upload job as header JSON, byte 10 and body, protected under its delivery id. The
    /// header's device field is 32 zeros here; SendDesktopJobsAsync rewrites it with the paired
    /// device id before sealing.
    /// </summary>
    private static void QueueJob(string lane, string kind, string mime, byte[] body, string id = null, long? created = null, string name = null, int thumbnail = 0, string language = null)
    {
        if (NotesAccount.UsesLocalStore) throw new IOException("Voor AI-verwerking is een gekoppelde verwerkings-pc nodig.");
        EnsureProjectEditing();
        // The body must hold 1 byte up to the photo plus thumbnail caps.
        if (body.Length == 0 || body.Length > PhotoLimit + ThumbnailLimit) throw new IOException("Ongeldige bijlage.");
        var delivery = Guid.NewGuid().ToString("N");
        var meta = new Header { Version = 1, Device = new string('0', 32), Lane = lane, Event = delivery, Note = id ?? Guid.NewGuid().ToString("D"), Created = created ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Kind = kind, Mime = mime, Name = name, ThumbnailSize = thumbnail, Language = language };
        var metaBytes = NotesInboxStorage.Codec.Encode(meta);
        var packet = new byte[metaBytes.Length + 1 + body.Length]; Buffer.BlockCopy(metaBytes, 0, packet, 0, metaBytes.Length); packet[metaBytes.Length] = 10; Buffer.BlockCopy(body, 0, packet, metaBytes.Length + 1, body.Length);
        WriteProtected(Path.Combine(MediaJobs, delivery + ".dpapi"), packet);
    }
    /// <summary>
    /// Uploads up to 4 queued jobs, oldest first. Each job's header is re-encoded with this
    /// device's id, rejoined with the original newline and body, sealed with the upload key and PUT
    /// to its lane and event id; the job file is deleted only after 201 or 204.
    /// </summary>
    private static async Task SendDesktopJobsAsync(HttpClient client, Uri site, Pairing settings, CancellationToken cancel)
    {
        if (!Directory.Exists(MediaJobs)) return;
        var key = UploadKey(settings);
        try
        {
            var jobs = Directory.GetFiles(MediaJobs, "*.dpapi").OrderBy(File.GetLastWriteTimeUtc).Take(4);
            foreach (var path in jobs)
            {
                var bytes = ProtectedData.Unprotect(ReadFileBounded(path, PhotoPacketLimit), Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var separator = Array.IndexOf(bytes, (byte)10); if (separator < 1 || separator > 4096) throw new IOException("Ongeldige Notes-wachtrij.");
                    var metaBytes = bytes.Take(separator).ToArray(); var meta = NotesInboxStorage.Codec.Decode<Header>(metaBytes);
                    // Only up and photo-up lanes are accepted, and the event id must match the
                    // file name.
                    if ((meta.Lane != "up" && meta.Lane != "photo-up") || !NotesInboxStorage.PathSafety.IsNonce(meta.Event) || meta.Event != Path.GetFileNameWithoutExtension(path)) throw new IOException("Ongeldige Notes-wachtrij.");
                    // The bytes from separator onward still begin with the newline, so wire
                    // becomes new header, newline, body.
                    meta.Device = settings.Device; var newMeta = NotesInboxStorage.Codec.Encode(meta); var wire = new byte[newMeta.Length + bytes.Length - separator];
                    byte[] encrypted;
                    try
                    {
                        Buffer.BlockCopy(newMeta, 0, wire, 0, newMeta.Length); Buffer.BlockCopy(bytes, separator, wire, newMeta.Length, bytes.Length - separator);
                        encrypted = SealFernet(key, wire);
                    }
                    finally { Array.Clear(wire, 0, wire.Length); }
                    using (var content = new ByteArrayContent(encrypted))
                    using (var response = await client.PutAsync(new Uri(site, "v1/" + settings.Device + "/" + meta.Lane + "/" + meta.Event), content, cancel).ConfigureAwait(false))
                        if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.NoContent) throw new IOException("De bijlage wacht op synchronisatie.");
                    File.Delete(path);
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
        }
        finally { Array.Clear(key, 0, key.Length); }
    }
    /// <summary>
    /// Live fields file; on the processing PC it holds a bare entry list, elsewhere a LiveDocument.
    /// </summary>
    private static string LivePath
    {
        get { return Path.Combine(Root, "live-fields.dpapi"); }
    }
    private static string TopicPreferencePath
    {
        get { return Path.Combine(Root, "topic-preference.dpapi"); }
    }
    /// <summary>
    /// Processing-PC view of the live file as a plain entry list; empty when the file does not
    /// exist.
    /// </summary>
    private static List<LiveEntry> ReadProcessorLive()
    {
        if (!File.Exists(LivePath))
            return new List<LiveEntry>();
        var bytes = ProtectedData.Unprotect(ReadFileBounded(LivePath, 2113536), Entropy, DataProtectionScope.CurrentUser);
        try { return DecodeLive<List<LiveEntry>>(bytes); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    private static LiveEntry ProcessorSettings()
    {
        return ReadProcessorLive().FirstOrDefault(entry => entry.Key == "settings");
    }
    /// <summary>
    /// Writes the given "gone" markers to the trash-live-outgoing folder, all with one change id
    /// and a revision above both the clock and any stored revision for those keys.
    /// </summary>
    private static void StageProcessorTrashPurge(Dictionary<string, string> changes)
    {
        var revision = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ReadProcessorLive().Where(entry => changes.ContainsKey(entry.Key)).Select(entry => entry.Revision).DefaultIfEmpty(0).Max() + 1);
        var change = Guid.NewGuid().ToString("N");
        var staged = changes.Select(item => new LiveEntry { Key = item.Key, Value = item.Value, Revision = revision, Change = change });
        WriteProtected(Path.Combine(Root, "trash-live-outgoing", change + ".dpapi"), EncodeLive(staged.ToList()));
    }
    private static LiveEntry ProcessorTopicPreference()
    {
        return File.Exists(TopicPreferencePath) ? ReadProtected<LiveEntry>(TopicPreferencePath, 16384) : null;
    }
    /// <summary>
    /// The topic preference wins when its revision is at least that of the live settings; otherwise
    /// AutoGroup from the live settings, or null when neither exists.
    /// </summary>
    private static bool? ReadProcessorAutoGroup()
    {
        var settings = ProcessorSettings();
        var preference = ProcessorTopicPreference();
        if (preference != null && preference.Revision >= (settings == null ? 0 : settings.Revision))
            return preference.Value == "1";
        return settings == null
            ? (bool?)null
            : NotesInboxStorage.Codec.Decode<ViewSettings>(NotesInboxStorage.Codec.Utf8.GetBytes(settings.Value)).AutoGroup;
    }
    /// <summary>
    /// Stores the preference with a revision above both the live settings and the previous
    /// preference, so ReadProcessorAutoGroup prefers it until a newer settings revision arrives.
    /// </summary>
    private static void StageProcessorAutoGroup(bool enabled)
    {
        var topicRevision = Math.Max(ProcessorSettings()?.Revision ?? 0, ProcessorTopicPreference()?.Revision ?? 0);
        var preference = new LiveEntry {
            Key = "settings",
            Value = enabled ? "1" : "0",
            Change = Guid.NewGuid().ToString("N"),
            Revision = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), topicRevision + 1)
        };
        WriteProtected(TopicPreferencePath, NotesInboxStorage.Codec.Encode(preference), true);
    }
    /// <summary>
    /// Guards liveCache and the live file; every read-modify-write of live fields in this class
    /// takes it.
    /// </summary>
    private static readonly object LiveGate = new object();
    /// <summary>
    /// Returns the cached document, loading it once from disk or starting empty; the callers in
    /// this class hold LiveGate.
    /// </summary>
    private static LiveDocument ReadLive()
    {
        if (liveCache != null) return liveCache;
        if (!File.Exists(LivePath))
            return liveCache = new LiveDocument();
        var bytes = ProtectedData.Unprotect(ReadFileBounded(LivePath, 2113536), Entropy, DataProtectionScope.CurrentUser);
        try { return liveCache = DecodeLive<LiveDocument>(bytes); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    /// <summary>
    /// Object graph limit of 131072 for live documents and entry lists.
    /// </summary>
    private static DataContractJsonSerializer LiveSerializer<T>()
    {
        var settings = new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 131072 };
        return new DataContractJsonSerializer(typeof(T), settings);
    }
    private static byte[] EncodeLive<T>(T value)
    {
        using (var stream = new MemoryStream()) { LiveSerializer<T>().WriteObject(stream, value); return stream.ToArray(); }
    }
    private static T DecodeLive<T>(byte[] bytes)
    {
        NotesInboxStorage.Codec.Utf8.GetCharCount(bytes);
        using (var stream = new MemoryStream(bytes, false)) return (T)LiveSerializer<T>().ReadObject(stream);
    }
    /// <summary>
    /// Refuses documents over 2105344 encoded bytes, writes atomically, and only then replaces the
    /// cache, so a failed write keeps the previous cached state.
    /// </summary>
    private static void SaveLive(LiveDocument value)
    {
        var bytes = EncodeLive(value);
        if (bytes.Length > 2105344) { Array.Clear(bytes, 0, bytes.Length); throw new IOException("Synchronisatiegegevens zijn te groot."); }
        WriteProtected(LivePath, bytes, true);
        liveCache = value;
    }
    internal static void SetLive(string key, string value)
    {
        SetLiveFields(new Dictionary<string, string> { [key] = value });
    }
    /// <summary>
    /// Applies several fields as one change: each changed key gets the same revision, max(now,
    /// highest stored + 1), and one change id, which also becomes Pending so the next poll uploads
    /// it. Equal values are skipped and nothing is saved when none differ. Highest 9000 with now
    /// 8000 gives revision 9001.
    /// </summary>
    private static void SetLiveFields(Dictionary<string, string> fields)
    {
        if (!UsesAndroidProfile)
            return;
        lock (LiveGate)
        {
            var document = ReadLive();
            var entries = document.Entries.ToDictionary(x => x.Key, StringComparer.Ordinal);
            var revision = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), document.Entries.Select(x => x.Revision).DefaultIfEmpty(0).Max() + 1);
            var changeId = Guid.NewGuid().ToString("N");
            var changed = false;
            foreach (var field in fields)
            {
                LiveEntry current;
                if (!entries.TryGetValue(field.Key, out current) || current.Value != field.Value)
                {
                    entries[field.Key] = new LiveEntry { Key = field.Key, Value = field.Value, Revision = revision, Change = changeId };
                    changed = true;
                }
            }
            if (changed)
                SaveLive(new LiveDocument { Entries = entries.Values.ToList(), Pending = changeId, Seeded = document.Seeded });
        }
    }
    /// <summary>
    /// Current value for a key, or null when the key is absent or the live document is not used.
    /// </summary>
    internal static string LiveValue(string key)
    {
        if (!UsesAndroidProfile) return null;
        lock (LiveGate)
            return ReadLive().Entries.FirstOrDefault(x => x.Key == key)?.Value;
    }
    /// <summary>
    /// Runs once per store: builds live fields from the pin file, repeat settings of notes and
    /// trash, trash timings, the stored order and the settings, all at revision 1, lets existing
    /// live entries override them, then marks the document seeded and pending.
    /// </summary>
    private static void SeedLive()
    {
        lock (LiveGate)
        {
            if (ReadLive().Seeded) return;
            var change = Guid.NewGuid().ToString("N");
            var entries = new Dictionary<string, LiveEntry>(StringComparer.Ordinal);
            Action<string, string> add = (key, value) => entries[key] = new LiveEntry { Key = key, Value = value, Revision = 1, Change = change };
            foreach (var id in ReadPins()) if (IsCanonicalId(id)) add("pin:" + id, "1");
            foreach (var note in ReadRecords())
            {
                var repeat = ReadRepeat(note.Note);
                if (repeat != 0) add("repeat:" + note.Note, repeat.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            foreach (var trashed in ReadTrash())
            {
                var repeat = ReadRepeat(trashed.Note.Note);
                if (repeat != 0) add("repeat:" + trashed.Note.Note, repeat.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (trashed.Due > 0)
                    add("trash:" + trashed.Note.Note, TrashTiming(trashed));
            }
            // The order is rebuilt as a comma list from ReadAndroidOrder's positions.
            var order = string.Join(",", ReadAndroidOrder().OrderBy(item => item.Value).Select(item => item.Key));
            if (order.Length > 0) add("order", order);
            add("settings", Encoding.UTF8.GetString(NotesInboxStorage.Codec.Encode(ReadViewSettings())));
            // Live fields that already exist take precedence over the seeded values.
            foreach (var current in ReadLive().Entries)
                entries[current.Key] = current;
            SaveLive(new LiveDocument { Entries = entries.Values.ToList(), Pending = change, Seeded = true });
        }
    }
    /// <summary>
    /// Live trash value "due,paused" in invariant digits, parsed back by ParseTrashTiming.
    /// </summary>
    private static string TrashTiming(TrashRecord entry)
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", entry.Due, entry.Paused);
    }
    /// <summary>
    /// Uploads the whole live document on the live-up lane, plus a fixed agenda-capable entry. A
    /// pending change id becomes the delivery id; with nothing pending it still uploads once per
    /// process under a new id. A 404 returns without marking the session announced, so the next
    /// poll retries.
    /// </summary>
    private static async Task SendLiveAsync(HttpClient client, Uri site, Pairing settings, CancellationToken cancel)
    {
        SeedLive();
        LiveDocument document;
        // Snapshot under the gate; the upload itself runs outside it.
        lock (LiveGate) document = ReadLive();
        var hadPending = NotesInboxStorage.PathSafety.IsNonce(document.Pending);
        if (!hadPending && liveSessionAnnounced)
            return;
        var delivery = hadPending ? document.Pending : Guid.NewGuid().ToString("N");
        var key = UploadKey(settings);
        try
        {
            var meta = new Header { Version = 1, Device = settings.Device, Lane = "live-up", Event = delivery, Kind = "live", Note = Guid.ParseExact(settings.Device, "N").ToString("D"), Created = 0, Mime = "application/json" };
            // The agenda-capable entry goes only into the sent copy and is not stored locally.
            var sharedData = document.Entries.Concat(new[] { new LiveEntry { Key = "agenda-capable", Value = "1", Revision = 1, Change = new string('0', 32) } }).ToList();
            var data = EncodeLive(sharedData);
            var metaBytes = NotesInboxStorage.Codec.Encode(meta);
            var plain = new byte[metaBytes.Length + 1 + data.Length];
            try
            {
                if (data.Length > LiveLimit) throw new IOException("Synchronisatiegegevens zijn te groot.");
                Buffer.BlockCopy(metaBytes, 0, plain, 0, metaBytes.Length);
                plain[metaBytes.Length] = 10;
                Buffer.BlockCopy(data, 0, plain, metaBytes.Length + 1, data.Length);
                using (var payload = new ByteArrayContent(SealFernet(key, plain)))
                using (var response = await client.PutAsync(new Uri(site, "v1/" + settings.Device + "/live-up/" + delivery), payload, cancel).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return;
                    response.EnsureSuccessStatusCode();
                }
                lock (LiveGate)
                {
                    liveSessionAnnounced = true;
                    var current = ReadLive();
                    // Keep fields queued during the upload; only clear the sent generation.
                    if (hadPending && current.Pending == delivery)
                        SaveLive(new LiveDocument { Entries = current.Entries, Seeded = current.Seeded });
                }
            }
            finally { Array.Clear(plain, 0, plain.Length); Array.Clear(data, 0, data.Length); }
        }
        finally { Array.Clear(key, 0, key.Length); }
    }
    /// <summary>
    /// Merges a received entry list into the local document after checking every entry and key
    /// uniqueness. For trash keys "gone" is sticky: it replaces any other value whatever the
    /// revision, and nothing replaces it. Other keys follow revision, then change-id order. Pending
    /// is kept, so unsent local edits still go out.
    /// </summary>
    private static void ReceiveLive(Header header, byte[] wire, int start)
    {
        var length = wire.Length - start;
        if (header.Kind != "live" || header.Mime != "application/json" || length <= 0 || length > LiveLimit)
            throw new IOException("Ongeldige synchronisatiegegevens.");
        var data = new byte[length];
        Buffer.BlockCopy(wire, start, data, 0, length);
        try
        {
            var incoming = DecodeLive<List<LiveEntry>>(data);
            if (incoming == null || incoming.Any(x => !ValidLiveEntry(x)) || incoming.Select(x => x.Key).Distinct().Count() != incoming.Count)
                throw new IOException("Ongeldige synchronisatiegegevens.");
            lock (LiveGate)
            {
                var local = ReadLive();
                var entries = local.Entries.ToDictionary(x => x.Key, StringComparer.Ordinal);
                var changed = false;
                foreach (var candidate in incoming)
                {
                    LiveEntry current;
                    entries.TryGetValue(candidate.Key, out current);
                    var candidateTrash = candidate.Key.StartsWith("trash:", StringComparison.Ordinal);
                    // A trash key already gone locally ignores any revived value.
                    if (candidateTrash && current?.Value == "gone" && candidate.Value != "gone")
                        continue;
                    if (current == null || (candidateTrash && candidate.Value == "gone" && current.Value != "gone") || candidate.Revision > current.Revision || (candidate.Revision == current.Revision && string.CompareOrdinal(candidate.Change, current.Change) > 0)) { entries[candidate.Key] = candidate; changed = true; }
                }
                if (changed)
                    SaveLive(new LiveDocument { Entries = entries.Values.ToList(), Pending = local.Pending, Seeded = local.Seeded });
            }
        }
        finally { Array.Clear(data, 0, data.Length); }
    }
    /// <summary>
    /// Per-key rules: order is empty or canonical ids; settings must pass ValidateViewSettings;
    /// other keys are prefix:canonical-id, with pin 0 or 1, repeat in range, agenda parsable
    /// including "off", and trash "gone" or a timing pair. Other prefixes are rejected.
    /// </summary>
    private static bool ValidLiveEntry(LiveEntry x)
    {
        if (x == null || x.Key == null || x.Value == null || x.Value.Length > 524288 || x.Revision < 1 || x.Revision >= 9007199254740992L || !NotesInboxStorage.PathSafety.IsNonce(x.Change)) return false;
        if (x.Key == "order")
            return x.Value.Length == 0 || x.Value.Split(',').All(IsCanonicalId);
        if (x.Key == "settings")
        {
            try { ValidateViewSettings(NotesInboxStorage.Codec.Decode<ViewSettings>(NotesInboxStorage.Codec.Utf8.GetBytes(x.Value))); return true; }
            catch (Exception error) when (error is SerializationException || error is IOException) { return false; }
        }
        var separator = x.Key.IndexOf(':');
        if (separator < 0 || !IsCanonicalId(x.Key.Substring(separator + 1)))
            return false;
        var prefix = x.Key.Substring(0, separator);
        if (prefix == "pin") return x.Value == "0" || x.Value == "1";
        if (prefix == "repeat") { int value; return int.TryParse(x.Value, out value) && value >= 0 && value < RepeatLabels.Length; }
        if (prefix == "agenda") { AgendaRule rule; return TryAgenda(x.Value, out rule); }
        if (prefix != "trash") return false;
        long due, paused;
        return x.Value == "gone" || ParseTrashTiming(x.Value, out due, out paused);
    }
    /// <summary>
    /// Parses "due,paused" with both values between 0 and 253402300799999; "5000,0" gives due 5000
    /// and no pause.
    /// </summary>
    private static bool ParseTrashTiming(string value, out long due, out long paused)
    {
        due = paused = 0;
        var parts = value?.Split(',');
        return parts != null && parts.Length == 2 && long.TryParse(parts[0], out due) && long.TryParse(parts[1], out paused) && due >= 0 && due <= 253402300799999L && paused >= 0 && paused <= 253402300799999L;
    }
    /// <summary>
    /// New text note with a fresh id and the current creation time, stored through QueueEdit.
    /// </summary>
    internal static void NewText(string text) { QueueEdit(new Record { Note = Guid.NewGuid().ToString("D"), Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, text); }
    private static string DeletedPath(string note) { return Path.Combine(Deleted, note + ".dpapi"); }
    /// <summary>
    /// True when there is no previous record, or the previous is text and the note has a higher
    /// revision, or the same revision with the greater change id.
    /// </summary>
    private static bool Newer(Record note, Record previous) { return (previous == null || !previous.Image && (note.Revision > previous.Revision || (note.Revision == previous.Revision && string.CompareOrdinal(note.Change, previous.Change) > 0))); }
    /// <summary>
    /// Writes a record unless its note is tombstoned or it is not newer than the stored one.
    /// </summary>
    private static void KeepAcceptedText(Record note)
    {
        if (File.Exists(DeletedPath(note.Note))) return;
        var path = Path.Combine(Records, note.Note + ".dpapi"); var previous = File.Exists(path) ? ReadProtected<Record>(path, 384000) : null;
        if (Newer(note, previous)) WriteProtected(path, NotesInboxStorage.Codec.Encode(note), true);
    }
    /// <summary>
    /// Overlays queued outgoing edits on the list: a newer edit replaces the matching record in
    /// place and unknown ids are appended. Files removed mid-scan, non-GUID ids and tombstoned or
    /// trashed notes are skipped.
    /// </summary>
    private static void AddPendingRecords(List<Record> records)
    {
        if (!Directory.Exists(Outgoing)) return;
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < records.Count; index++) positions[records[index].Note] = index;
        foreach (var path in Directory.GetFiles(Outgoing, "*.dpapi")) { if (!File.Exists(path)) continue; Record pending; try { pending = ReadProtected<Record>(path, 384000); } catch (FileNotFoundException) { continue; } Guid ignored; if (!Guid.TryParseExact(pending.Note, "D", out ignored) || File.Exists(DeletedPath(pending.Note)) || File.Exists(TrashFile(pending.Note))) continue; int index; if (positions.TryGetValue(pending.Note, out index)) { if (Newer(pending, records[index])) records[index] = pending; } else { positions[pending.Note] = records.Count; records.Add(pending); } }
    }
    /// <summary>
    /// Store layout below Root: records, tombstones, images, pairing, admin file, edit queue, pins,
    /// synced projects and project outbox.
    /// </summary>
    private static readonly string Records = Path.Combine(Root, "records");
    private static readonly string Deleted = Path.Combine(Root, "deleted");
    private static readonly string Images = Path.Combine(Root, "images");
    private static readonly string PairingPath = Path.Combine(Root, "desktop.dpapi");
    /// <summary>
    /// The presence of this file marks the processing PC and switches many paths in this class.
    /// </summary>
    private static readonly string AdminPath = Path.Combine(Root, "admin.dpapi");
    private static readonly string Outgoing = Path.Combine(Root, "outgoing");
    private static readonly string Pins = Path.Combine(Root, "pins.dpapi");
    private static readonly string ProjectsFile = Path.Combine(Root, "projects.dpapi");
    private static readonly string ProjectOutbox = Path.Combine(Root, "projects-outgoing");
    /// <summary>
    /// Serialises access to the synced project file and the outbox.
    /// </summary>
    private static readonly object ProjectsGate = new object();
    /// <summary>
    /// Signatures that HasSignature compares with the start of received images.
    /// </summary>
    private static readonly byte[] JpegSignature = { 255, 216, 255 };
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    /// <summary>
    /// Throws for a null board or for invalid entries in either list.
    /// </summary>
    private static ProjectBoard ValidateBoard(ProjectBoard board)
    {
        if (board == null) throw new IOException("Ongeldige projectindeling.");
        ValidateEntries(board.Projects, true); ValidateEntries(board.Members, false);
        return board;
    }
    /// <summary>
    /// Ids must be canonical and unique within the list, change ids nonces, revisions from 1 to the
    /// project limit; project values are titles up to 80 characters, member values canonical
    /// project ids, and null is allowed in both.
    /// </summary>
    private static void ValidateEntries(List<ProjectEntry> entries, bool projects)
    {
        if (entries == null) throw new IOException("Ongeldige projectindeling.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
            if (entry == null || !IsCanonicalId(entry.Id) || !ids.Add(entry.Id) || !NotesInboxStorage.PathSafety.IsNonce(entry.Change) || entry.Revision <= 0 || entry.Revision > ProjectRevisionLimit || (entry.Value != null && (projects ? entry.Value.Length > 80 : !IsCanonicalId(entry.Value))))
                throw new IOException("Ongeldige projectwijziging.");
    }
    private static readonly Regex HttpsPath = new Regex(@"\A/(?:[A-Za-z0-9_-]+/)*\z");
    /// <summary>
    /// Bearer tokens: exactly 43 characters from the URL-safe base64 alphabet.
    /// </summary>
    private static readonly Regex DeviceToken = new Regex(@"\A[A-Za-z0-9_-]{43}\z");
    /// <summary>
    /// Extra entropy for every DPAPI call in this class; changing it makes the existing protected
    /// files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NotesInbox Accounts data v1");
    /// <summary>
    /// Accepts only the lowercase dashed form: an uppercase GUID parses but does not round-trip, so
    /// it is rejected.
    /// </summary>
    private static bool IsCanonicalId(string value) { Guid id; return Guid.TryParseExact(value, "D", out id) && id.ToString("D") == value; }
    private static ProjectBoard MergeProjects(ProjectBoard current, ProjectBoard incoming) { return new ProjectBoard { Projects = MergeProjectEntries(current.Projects, incoming.Projects), Members = MergeProjectEntries(current.Members, incoming.Members) }; }
    /// <summary>
    /// Per id keeps the higher revision, ties going to the ordinally greater change id; the result
    /// is sorted by id.
    /// </summary>
    private static List<ProjectEntry> MergeProjectEntries(IEnumerable<ProjectEntry> current, IEnumerable<ProjectEntry> incoming)
    {
        var merged = new SortedDictionary<string, ProjectEntry>(StringComparer.Ordinal);
        foreach (var entry in current.Concat(incoming))
        {
            ProjectEntry previous;
            if (!merged.TryGetValue(entry.Id, out previous) || entry.Revision > previous.Revision || (entry.Revision == previous.Revision && string.CompareOrdinal(entry.Change, previous.Change) > 0)) merged[entry.Id] = entry;
        }
        return merged.Values.ToList();
    }
    /// <summary>
    /// A missing file reads as an empty board; a present one is validated.
    /// </summary>
    private static ProjectBoard ReadProjectFile(string path)
    {
        if (!File.Exists(path)) return new ProjectBoard();
        return ValidateBoard(ReadProtected<ProjectBoard>(path, ProjectPacketLimit));
    }
    /// <summary>
    /// Pending deltas in the outbox whose names are nonces, sorted by name.
    /// </summary>
    private static string[] ProjectFiles()
    {
        if (!Directory.Exists(ProjectOutbox)) return new string[0];
        NotesInboxStorage.PathSafety.NoReparsePoints(ProjectOutbox);
        return Directory.GetFiles(ProjectOutbox, "*.dpapi").Where(path => NotesInboxStorage.PathSafety.IsNonce(Path.GetFileNameWithoutExtension(path))).OrderBy(path => path, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Synced board merged with each pending delta, so local changes show before they are uploaded.
    /// </summary>
    internal static ProjectBoard ReadProjects()
    {
        lock (ProjectsGate)
        {
            var board = ReadProjectFile(ProjectsFile);
            foreach (var path in ProjectFiles()) board = MergeProjects(board, ReadProjectFile(path));
            return board;
        }
    }
    /// <summary>
    /// Writes a delta as &lt;eventId&gt;.dpapi in the outbox; that name becomes the relay event id
    /// in SendProjectsAsync.
    /// </summary>
    private static string SaveProjectChange(ProjectBoard change, string eventId) { var path = Path.Combine(ProjectOutbox, eventId + ".dpapi"); WriteProtected(path, NotesInboxStorage.Codec.Encode(change)); return path; }
    /// <summary>
    /// Editing needs CanEdit and, on a paired non-processing PC, a valid upload key, which is
    /// decoded and cleared again.
    /// </summary>
    private static void EnsureProjectEditing() { if (!CanEdit) throw new IOException("Koppel deze pc om projecten te synchroniseren."); if (!NotesAccount.UsesLocalStore && !File.Exists(AdminPath)) { byte[] key = UploadKey(ReadProtected<Pairing>(PairingPath, 32768)); Array.Clear(key, 0, key.Length); } }
    /// <summary>
    /// New entry with revision max(now, highest revision in the board + 1) and a fresh change id;
    /// throws past the revision ceiling.
    /// </summary>
    private static ProjectEntry ProjectChange(ProjectBoard board, string id, string value)
    {
        var previous = board.Projects.Concat(board.Members).Select(entry => entry.Revision).DefaultIfEmpty(0).Max();
        var revision = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), previous + 1);
        if (revision > ProjectRevisionLimit) throw new IOException("Ongeldige projectversie.");
        return new ProjectEntry { Id = id, Value = value, Revision = revision, Change = Guid.NewGuid().ToString("N") };
    }
    /// <summary>
    /// Creates a project with a new id and a trimmed title of at most 80 characters, as its own
    /// outbox delta named by the entry's change id.
    /// </summary>
    internal static void QueueProject(string title)
    {
        EnsureProjectEditing(); title = (title ?? "").Trim(); if (title.Length > 80) throw new IOException("Projecttitel is te lang.");
        lock (ProjectsGate) { var entry = ProjectChange(ReadProjects(), Guid.NewGuid().ToString("D"), title); SaveProjectChange(new ProjectBoard { Projects = new List<ProjectEntry> { entry } }, entry.Change); }
    }
    internal static void QueueProjectMove(string note, string project) { QueueProjectMoves(new[] { note }, project); }
    /// <summary>
    /// Moves notes into a project, or out of any project with null. The project must exist and not
    /// be removed, and each note id must be canonical and not tombstoned. Only notes whose
    /// membership changes are written, all in one delta.
    /// </summary>
    internal static void QueueProjectMoves(IEnumerable<string> notes, string project)
    {
        EnsureProjectEditing();
        lock (ProjectsGate)
        {
            var board = ReadProjects(); if (project != null && !board.Projects.Any(item => item.Id == project && item.Value != null)) throw new IOException("Dat project is niet beschikbaar.");
            var members = board.Members.ToDictionary(entry => entry.Id);
            var changes = new ProjectBoard();
            foreach (var id in notes.Distinct(StringComparer.Ordinal))
            {
                if (!IsCanonicalId(id) || File.Exists(DeletedPath(id))) throw new IOException("De notitie is niet beschikbaar.");
                ProjectEntry current; members.TryGetValue(id, out current);
                if (current?.Value != project) changes.Members.Add(ProjectChange(board, id, project));
            }
            if (changes.Members.Count != 0) SaveProjectChange(changes, Guid.NewGuid().ToString("N"));
        }
    }
    /// <summary>
    /// Trashes each stored note in the project, then marks the project removed with a null title;
    /// the member entries stay as they are.
    /// </summary>
    internal static void MoveProjectToTrash(string project)
    {
        EnsureProjectEditing();
        lock (ProjectsGate)
        {
            var board = ReadProjects(); var selected = new HashSet<string>(board.Members.Where(member => member.Value == project).Select(member => member.Id));
            foreach (var note in ReadRecords().Where(note => selected.Contains(note.Note)))
                TrashNote(note);
            var change = ProjectChange(board, project, null); SaveProjectChange(new ProjectBoard { Projects = new List<ProjectEntry> { change } }, change.Change);
        }
    }
    /// <summary>
    /// Validates a received board and merges it into the synced file only; the outbox is untouched,
    /// so ReadProjects still merges pending local deltas on top.
    /// </summary>
    private static void SaveProjectPacket(Header header, byte[] wire, int start)
    {
        var length = wire.Length - start;
        if (header.Kind != "projects" || header.Mime != "application/json" || length <= 0 || length > ProjectLimit)
            throw new IOException("Ongeldig projectbericht.");
        var bytes = new byte[length];
        Buffer.BlockCopy(wire, start, bytes, 0, length);
        try
        {
            var incoming = ValidateBoard(NotesInboxStorage.Codec.Decode<ProjectBoard>(bytes));
            lock (ProjectsGate) { SaveSyncedProjects(MergeProjects(ReadProjectFile(ProjectsFile), incoming)); }
        }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    /// <summary>
    /// Caps the encoded board at 2 MiB before writing it atomically.
    /// </summary>
    private static void SaveSyncedProjects(ProjectBoard board)
    {
        var bytes = NotesInboxStorage.Codec.Encode(board);
        if (bytes.Length > ProjectLimit) { Array.Clear(bytes, 0, bytes.Length); throw new IOException("Projectindeling is te groot."); }
        WriteProtected(ProjectsFile, bytes, true);
    }
    /// <summary>
    /// Uploads up to 4 outbox deltas. With neither deltas nor a synced file it queues an empty
    /// delta so an upload still happens. After 201 or 204 a delta is merged into the synced file
    /// and deleted; a 404 stops the loop without deleting.
    /// </summary>
    private static async Task SendProjectsAsync(HttpClient client, Uri site, Pairing settings, CancellationToken cancel)
    {
        if (string.IsNullOrEmpty(settings.UploadKey)) return;
        string[] files;
        lock (ProjectsGate) { files = ProjectFiles(); if (files.Length == 0 && !File.Exists(ProjectsFile)) files = new[] { SaveProjectChange(new ProjectBoard(), Guid.NewGuid().ToString("N")) }; }
        if (files.Length == 0) return;
        var key = UploadKey(settings);
        try
        {
            foreach (var path in files.Take(4))
            {
                var delta = ReadProjectFile(path);
                var name = Path.GetFileNameWithoutExtension(path);
                var meta = new Header { Version = 1, Device = settings.Device, Lane = "projects-up", Event = name, Kind = "projects", Note = Guid.ParseExact(settings.Device, "N").ToString("D"), Created = 0, Mime = "application/json" };
                var wire = MakeProjectsPacket(key, meta, delta);
                using (var content = new ByteArrayContent(wire))
                using (var response = await client.PutAsync(new Uri(site, "v1/" + settings.Device + "/projects-up/" + name), content, cancel).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound) return;
                    if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.NoContent) throw new IOException("De projectwijziging kon niet worden afgeleverd.");
                }
                lock (ProjectsGate) { SaveSyncedProjects(MergeProjects(ReadProjectFile(ProjectsFile), delta)); File.Delete(path); }
            }
        }
        finally { Array.Clear(key, 0, key.Length); }
    }
    /// <summary>
    /// Same layout as edits: header JSON, byte 10, board JSON, sealed with the upload key, with the
    /// plaintext cleared afterwards.
    /// </summary>
    private static byte[] MakeProjectsPacket(byte[] key, Header header, ProjectBoard delta)
    {
        var meta = NotesInboxStorage.Codec.Encode(header); var data = NotesInboxStorage.Codec.Encode(delta); var packet = new byte[meta.Length + 1 + data.Length];
        try
        {
            if (data.Length > ProjectLimit) throw new IOException("Projectindeling is te groot.");
            Buffer.BlockCopy(meta, 0, packet, 0, meta.Length); packet[meta.Length] = 10; Buffer.BlockCopy(data, 0, packet, meta.Length + 1, data.Length);
            return SealFernet(key, packet);
        }
        finally { Array.Clear(packet, 0, packet.Length); Array.Clear(data, 0, data.Length); }
    }
}
