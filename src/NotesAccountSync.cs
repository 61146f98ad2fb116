using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Automatic sync of the notes with the account, end to end encrypted with the user's code: the
/// server holds only ciphers and a check that tells whether a code opens them.
/// </summary>
internal static class NotesAccountSync
{
  private static readonly string CodeFile = Path.Combine(NotesAccount.Home, "sync-code.dpapi");
  private static readonly string BaseFile = Path.Combine(NotesAccount.Home, "sync-base.dpapi");
  private const string CheckLabel = "NotesInbox/sync-check/1";

  internal sealed class Note
  {
    public string id { get; set; }
    public string body { get; set; }
    public long created { get; set; }
    public bool image { get; set; }
    public bool pinned { get; set; }
    public int repeat { get; set; }
    public bool deleted { get; set; }
    public string photo { get; set; }
  }
  private sealed class SyncFeed
  {
    public string check { get; set; }
    public SyncCipher[] notes { get; set; }
  }
  private sealed class SyncCipher
  {
    public string id { get; set; }
    public string cipher { get; set; }
  }

  internal static bool Configured { get { return File.Exists(CodeFile); } }

  internal static string ReadCode() { return ReadKept(CodeFile) ?? ""; }

  internal static string NewCode()
  {
    string code;
    // A code of 43 random base64url characters nearly always holds both; one that does not is
    // drawn again, so every new code rates as strong.
    do code = NotesAccount.GenerateTransferKey();
    while (!code.Any(char.IsLetter) || !code.Any(char.IsDigit));
    return code;
  }

  /// <summary>
  /// 0 for nothing, 3 for a full 43-character code with a letter and a digit, 2 for at least 20
  /// such characters, 1 for anything else.
  /// </summary>
  internal static int CodeStrength(string code)
  {
    string value = (code ?? "").Trim();
    if (value.Length == 0) return 0;
    bool mixed = Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\z") && value.Any(char.IsLetter)
      && value.Any(char.IsDigit);
    return mixed && value.Length == 43 ? 3 : mixed && value.Length >= 20 ? 2 : 1;
  }

  internal static async Task<bool> HasRemoteKey()
  {
    SyncFeed feed = await Feed(Profile()).ConfigureAwait(false);
    return !String.IsNullOrEmpty(feed.check);
  }

  /// <summary>
  /// Sets the code on the account when it has none yet; a code that does not fit the account's
  /// check is refused, since it could not open the notes already there.
  /// </summary>
  internal static async Task Configure(string code)
  {
    string value = (code ?? "").Trim();
    if (!Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z"))
      throw new NotesAccount.AccountFailure("invalid_sync_key");
    NotesAccount.AccountProfile profile = Profile();
    byte[] key = Key(value, profile.id);
    try {
      string check = Check(key);
      SyncFeed feed = await Feed(profile).ConfigureAwait(false);
      if (!String.IsNullOrEmpty(feed.check) && feed.check != check)
        throw new NotesAccount.AccountFailure("sync_key_mismatch");
      if (String.IsNullOrEmpty(feed.check))
        await NotesAccount.Request("sync/key", new { check }, profile.token, HttpMethod.Put)
          .ConfigureAwait(false);
    } finally { Array.Clear(key, 0, key.Length); }
    Keep(CodeFile, value);
  }

  /// <summary>
  /// A three-way merge of the local notes, the account's notes and the base kept from the last
  /// exchange: a side that changed since the base wins, and when only the remote note changed the
  /// local one takes it. Deletions travel as notes marked deleted.
  /// </summary>
  internal static async Task Exchange()
  {
    NotesAccount.AccountProfile profile = Profile();
    string code = ReadCode();
    if (code.Length == 0) throw new NotesAccount.AccountFailure("invalid_sync_key");
    SyncFeed feed = await Feed(profile).ConfigureAwait(false);
    // The key is derived after the feed's await, so the work runs off the window's thread.
    byte[] key = Key(code, profile.id);
    try {
      if (feed.check != Check(key)) throw new NotesAccount.AccountFailure("sync_key_mismatch");
      Dictionary<string, Note> remote = (feed.notes ?? new SyncCipher[0]).Select(item =>
        NotesAccount.Serializer().Deserialize<Note>(Encoding.UTF8.GetString(Open(key, item.cipher))))
        .ToDictionary(note => note.id);
      Dictionary<string, Note> local = IndexNotesSync.SyncNotes();
      Dictionary<string, string> known = ReadBase();
      Dictionary<string, string> agreed = new Dictionary<string, string>(StringComparer.Ordinal);
      List<Note> uploads = new List<Note>();
      foreach (Note there in remote.Values) {
        Note here;
        local.TryGetValue(there.id, out here);
        string previous;
        known.TryGetValue(there.id, out previous);
        string theirs = Hash(there), mine = here == null ? null : Hash(here);
        if (there.deleted) {
          // Deleted there: trashed here, or only marked when it is not here.
          if (here != null || !IndexNotesSync.HasSyncDeletion(there.id)) IndexNotesSync.ApplyAccountNote(there);
          agreed[there.id] = theirs;
        } else if (here == null && IndexNotesSync.HasSyncDeletion(there.id)) {
          // Deleted here and not yet there.
          there.deleted = true;
          uploads.Add(there);
        } else if (here == null || (mine != theirs && previous == mine)) {
          // Only there, or changed there while this side kept the base. A new image note brings
          // its photo apart from the note.
          if (here == null && there.image)
            there.photo = Convert.ToBase64String(Open(key, NotesAccount.Serializer().Deserialize<SyncCipher>(
              await NotesAccount.Request("sync/" + there.id + "/photo", null, profile.token, HttpMethod.Get)
              .ConfigureAwait(false)).cipher));
          IndexNotesSync.ApplyAccountNote(there);
          agreed[there.id] = theirs;
        } else if (mine != theirs) uploads.Add(here);
        else agreed[there.id] = mine;
      }
      uploads.AddRange(local.Values.Where(note => !remote.ContainsKey(note.id)));
      foreach (Note note in uploads) {
        // A photo travels apart from its note, so the feed of notes stays small.
        if (note.image && !note.deleted)
          await NotesAccount.Request("sync/" + note.id + "/photo", new {
            cipher = Seal(key, IndexNotesSync.ReadPhoto(note.id, false)) }, profile.token, HttpMethod.Put)
            .ConfigureAwait(false);
        byte[] plain = Encoding.UTF8.GetBytes(NotesAccount.Serializer().Serialize(note));
        try {
          await NotesAccount.Request("sync/" + note.id, new { cipher = Seal(key, plain) },
            profile.token, HttpMethod.Put).ConfigureAwait(false);
        } finally { Array.Clear(plain, 0, plain.Length); }
        agreed[note.id] = Hash(note);
      }
      // The base is saved only after every upload went through, so a failed round is merged
      // again from the old base.
      Keep(BaseFile, NotesAccount.Serializer().Serialize(agreed));
    } finally { Array.Clear(key, 0, key.Length); }
  }

  private static NotesAccount.AccountProfile Profile()
  {
    NotesAccount.AccountProfile profile = NotesAccount.Read();
    if (profile == null) throw new NotesAccount.AccountFailure("login_required");
    return profile;
  }

  private static async Task<SyncFeed> Feed(NotesAccount.AccountProfile profile)
  {
    string json = await NotesAccount.Request("sync", null, profile.token, HttpMethod.Get)
      .ConfigureAwait(false);
    return NotesAccount.Serializer().Deserialize<SyncFeed>(json);
  }

  /// <summary>
  /// The account id is the salt, so one code gives each account its own key.
  /// </summary>
  private static byte[] Key(string code, string account)
  {
    using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(code, Encoding.UTF8.GetBytes(account),
      100000, HashAlgorithmName.SHA256))
      return derive.GetBytes(32);
  }

  private static string Check(byte[] key)
  {
    using (HMACSHA256 hmac = new HMACSHA256(key))
      return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(CheckLabel)));
  }

  private static string Hash(Note note)
  {
    using (SHA256 sha = SHA256.Create())
      return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(
        NotesAccount.Serializer().Serialize(note))));
  }

  private static Dictionary<string, string> ReadBase()
  {
    string json = ReadKept(BaseFile);
    return json == null ? new Dictionary<string, string>(StringComparer.Ordinal)
      : NotesAccount.Serializer().Deserialize<Dictionary<string, string>>(json);
  }

  /// <summary>
  /// The code and the base are kept DPAPI-protected in NotesAccount.Home; a missing file reads as
  /// null.
  /// </summary>
  private static string ReadKept(string path)
  {
    if (!File.Exists(path)) return null;
    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null,
      DataProtectionScope.CurrentUser));
  }

  private static void Keep(string path, string text)
  {
    Directory.CreateDirectory(NotesAccount.Home);
    File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null,
      DataProtectionScope.CurrentUser));
  }

  /// <summary>
  /// A Fernet token under the sync key, as the text the account service keeps.
  /// </summary>
  private static string Seal(byte[] key, byte[] plain)
  {
    return Encoding.ASCII.GetString(IndexNotesSync.SealFernet(key, plain));
  }

  private static byte[] Open(byte[] key, string cipher)
  {
    return IndexNotesSync.OpenFernet(key, Encoding.ASCII.GetBytes(cipher));
  }
}
