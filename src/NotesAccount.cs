/*
 * Keeps a per-user account session for a note collection and moves that collection to and from an
 * account service as an encrypted archive. Login stores the server's profile JSON encrypted with
 * DPAPI, and every later call reads it back through Read to get the bearer token. An owner file
 * records which account id the local collection belongs to, and logins, uploads and downloads for
 * any other id are refused. Request is the single HTTP path, and it turns non-success responses
 * into AccountFailure codes. Archives travel in 2 MiB base64 chunks under a random archive route,
 * and the password is derived from that route and the user's transfer key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class NotesAccount
{
  internal static readonly string Home = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "GalmeRa-Accounts");
  private static readonly string State = Path.Combine(Home, "session.dpapi");
  private static readonly string Choice = Path.Combine(Home, "local");
  private static readonly string Owner = Path.Combine(Home, "archive-owner");
  private static readonly HttpClient Client;
  private const int ChunkSize = 2 * 1024 * 1024;

  internal static bool UsesLocalStore { get { return true; } }
  /// <summary>
  /// The local mode is marked only by whether the marker file exists, not by its contents.
  /// </summary>
  internal static bool IsLocal { get { return File.Exists(Choice); } }

  internal static void UseLocal()
  {
    Directory.CreateDirectory(Home);
    // Creates an empty marker file, or truncates an existing one, and closes it at once.
    using (File.Create(Choice)) { }
  }

  internal static AccountProfile Read()
  {
    if (!File.Exists(State)) return null;
    byte[] stored = File.ReadAllBytes(State);
    // CurrentUser scope means only the same Windows user can decrypt the session; for any other
    // user Unprotect throws a CryptographicException instead of returning null.
    byte[] json = ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
    try
      { return Serializer().Deserialize<AccountProfile>(Encoding.UTF8.GetString(json)); }
    finally { Array.Clear(json, 0, json.Length); }
  }

  internal static Task Register(string username, string email, string password)
  {
    return Request("register",
      new { username, email, password });
  }

  internal static Task Verify(string email, string password, string code)
  {
    return Request("verify", new { email, password, code });
  }

  internal static async Task Login(string identity, string password)
  {
    string json = await Request("login", new { identity, password,
      device_name = "Windows" }).ConfigureAwait(false);
    AccountProfile profile = Serializer().Deserialize<AccountProfile>(json);
    Guid id;
    // The profile is accepted only with a GUID id and a non-blank token, so a malformed reply
    // never reaches disk.
    if (!Guid.TryParse(profile.id, out id) || String.IsNullOrWhiteSpace(profile.token))
      throw new IOException("Ongeldige accountreactie.");
    // If the collection already belongs to another account id, the fresh token is logged out on a
    // best-effort basis and the login fails with collection_owner, leaving the stored session
    // untouched.
    if (File.Exists(Owner) && !String.Equals(File.ReadAllText(Owner), profile.id,
      StringComparison.Ordinal)) {
      try { await Request("logout", new { }, profile.token).ConfigureAwait(false); }
      catch (Exception error) when (error is HttpRequestException || error is IOException
        || error is OperationCanceledException) { }
      throw new AccountFailure("collection_owner");
    }
    byte[] plaintext = Encoding.UTF8.GetBytes(json);
    Directory.CreateDirectory(Home);
    // Writing to a temporary file first and then replacing or moving it means a failure mid-write
    // never leaves a half-written session file.
    string replacement = Path.Combine(Home, Guid.NewGuid().ToString("N") + ".tmp");
    try {
      // The first successful login claims ownership; later logins only compare against this file.
      if (!File.Exists(Owner)) File.WriteAllText(Owner, profile.id);
      byte[] encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
      File.WriteAllBytes(replacement, encrypted);
      if (File.Exists(State)) File.Replace(replacement, State, null);
      else File.Move(replacement, State);
      if (!IndexNotesSync.HasPrivateNotes) UseLocal();
    } finally {
      Array.Clear(plaintext, 0, plaintext.Length);
      // After a successful Replace or Move the temporary file is gone, so this only removes it
      // when an earlier step failed.
      if (File.Exists(replacement)) File.Delete(replacement);
    }
  }

  internal static async Task ChangePassword(string current, string replacement)
  {
    AccountProfile profile = Read();
    if (profile == null) throw new AccountFailure("login_required");
    try
      { await Request("password",
        new { current_password = current, new_password = replacement },
        profile.token).ConfigureAwait(false); }
    catch (AccountFailure error) when (error.Code == "login_required") {
      File.Delete(State);
      throw;
    }
  }

  internal static async Task Logout()
  {
    AccountProfile profile = Read();
    if (profile == null) return;
    try
      { await Request("logout", new { }, profile.token).ConfigureAwait(false); }
    catch (AccountFailure error) when (error.Code == "login_required") { }
    File.Delete(State);
  }

  internal static async Task<AccountDevice[]> ListDevices()
  {
    AccountProfile profile = Read();
    if (profile == null) throw new AccountFailure("login_required");
    string json = await Request("devices", null, profile.token,
      HttpMethod.Get).ConfigureAwait(false);
    return Serializer().Deserialize<DeviceFeed>(json).devices;
  }

  internal static Task Revoke(string id)
  {
    AccountProfile profile = Read();
    if (profile == null) throw new AccountFailure("login_required");
    Guid ignored;
    // Only the hyphenated GUID form is accepted, so the id stays a single path segment in the
    // route.
    if (!Guid.TryParseExact(id, "D", out ignored))
      throw new IOException("Ongeldig apparaat.");
    return Request("devices/" + id, null, profile.token, HttpMethod.Delete);
  }

  internal static string GenerateTransferKey()
  {
    byte[] value = new byte[32];
    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
      rng.GetBytes(value);
    try {
      // With 32 bytes, base64 gives 44 characters ending in one '=', and trimming leaves 43
      // URL-safe characters, exactly the form ArchivePassword accepts.
      return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-')
        .Replace('/', '_');
    } finally { Array.Clear(value, 0, value.Length); }
  }

  /// <summary>
  /// Returns the stored profile only when no owner file exists or it names this same account.
  /// </summary>
  private static AccountProfile ArchiveProfile()
  {
    AccountProfile profile = Read();
    if (profile == null) throw new AccountFailure("login_required");
    if (File.Exists(Owner) && !String.Equals(File.ReadAllText(Owner),
      profile.id, StringComparison.Ordinal))
      throw new AccountFailure("collection_owner");
    return profile;
  }

  internal static async Task UploadCollection(string code)
  {
    AccountProfile profile = ArchiveProfile();
    // Each upload gets a fresh archive route, and because the password embeds that route, the same
    // transfer key yields a different password per archive.
    string route = "archives/" + Guid.NewGuid().ToString("D");
    string password = ArchivePassword(code, route);
    string spool = Path.Combine(Home, Guid.NewGuid().ToString("N") + ".enc");
    try {
      await Task.Run(() => IndexNotesSync.ExportAccountArchive(spool, password))
        .ConfigureAwait(false);
      using (FileStream input = new FileStream(spool, FileMode.Open,
        FileAccess.Read, FileShare.Read, 65536, true)) {
        // At 256 MiB and 2 MiB chunks there are at most 128 parts, matching the limit
        // DownloadCollection checks.
        if (input.Length > 256L * 1024 * 1024)
          throw new AccountFailure("storage_full");
        int parts = 0;
        byte[] buffer = new byte[ChunkSize];
        while (input.Position < input.Length) {
          int count = (int)Math.Min(buffer.Length, input.Length - input.Position);
          int offset = 0;
          // ReadAsync may return fewer bytes than asked, so this loop fills the chunk completely
          // before sending it.
          while (offset < count) {
            int read = await input.ReadAsync(buffer, offset, count - offset)
              .ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
          }
          // For a 5 MiB archive this sends parts 0, 1 and 2 with 2, 2 and 1 MiB, then finalizes
          // with parts = 3.
          await Request(route + "/" + parts++, new {
            cipher = Convert.ToBase64String(buffer, 0, count) }, profile.token,
            HttpMethod.Put).ConfigureAwait(false);
        }
        await Request(route, new { parts }, profile.token).ConfigureAwait(false);
        // Ownership is recorded only after the server has accepted the final part count.
        File.WriteAllText(Owner, profile.id);
      }
    } finally { File.Delete(spool); }
  }

  internal static async Task DownloadCollection(string code)
  {
    AccountProfile profile = ArchiveProfile();
    string json = await Request("archives", null, profile.token, HttpMethod.Get)
      .ConfigureAwait(false);
    // Only the first listed archive is used; a null feed or an empty list both end in
    // archive_missing.
    Archive archive = Serializer().Deserialize<ArchiveFeed>(json)?.archives
      ?.FirstOrDefault();
    if (archive == null) throw new AccountFailure("archive_missing");
    Guid ignored;
    if (archive.parts < 1 || archive.parts > 128
      || !Guid.TryParseExact(archive.id, "D", out ignored))
      throw new IOException("Ongeldige back-up.");
    string route = "archives/" + archive.id;
    string password = ArchivePassword(code, route);
    string spool = Path.Combine(Home, Guid.NewGuid().ToString("N") + ".enc");
    try {
      using (FileStream output = new FileStream(spool, FileMode.CreateNew,
        FileAccess.Write, FileShare.None, 65536, true)) {
        for (int part = 0; part < archive.parts; ++part) {
          string body = await Request(route + "/" + part, null, profile.token,
            HttpMethod.Get).ConfigureAwait(false);
          byte[] bytes = Convert.FromBase64String(Serializer()
            .Deserialize<ArchiveChunk>(body).cipher);
          // Each decoded chunk must hold 1 to ChunkSize bytes, which bounds the spool file at 128
          // × 2 MiB.
          if (bytes.Length < 1 || bytes.Length > ChunkSize)
            throw new IOException("Ongeldig back-updeel.");
          await output.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }
      }
      // The output stream is closed before this point, so the import reads a complete, flushed
      // file.
      await Task.Run(() => IndexNotesSync.ImportArchive(spool, password))
        .ConfigureAwait(false);
      File.WriteAllText(Owner, profile.id);
    } finally { File.Delete(spool); }
  }

  private static string ArchivePassword(string code, string route)
  {
    string value = code.Trim();
    // The code must be exactly 43 characters from the URL-safe base64 alphabet after trimming
    // whitespace.
    if (!Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z"))
      throw new AccountFailure("invalid_archive_code");
    return "GalmeRa/archive/1/" + route + "/" + value;
  }

  private sealed class ArchiveFeed { public Archive[] archives { get; set; } }
  private sealed class Archive { public string id { get; set; } public int parts { get; set; } }
  private sealed class ArchiveChunk { public string cipher { get; set; } }
  private sealed class DeviceFeed { public AccountDevice[] devices { get; set; } }
  /// <summary>
  /// Property names follow the JSON keys of the server's login reply; the whole reply is what gets
  /// stored.
  /// </summary>
  internal sealed class AccountProfile
  {
    public string id { get; set; }
    public string email { get; set; }
    public string token { get; set; }
    public string role { get; set; }
  }

  internal sealed class AccountDevice
  {
    public string id { get; set; }
    public string label { get; set; }
    public bool current { get; set; }
  }

  /// <summary>
  /// Code carries the server's error string, or a locally chosen one such as login_required or
  /// collection_owner.
  /// </summary>
  internal sealed class AccountFailure : IOException
  {
    internal readonly string Code;
    internal AccountFailure(string code) { Code = code; }
  }

  internal static JavaScriptSerializer Serializer()
  {
    // The 24 MiB limit matches the client's response buffer; a 2 MiB chunk is about 2.8 MiB once
    // base64-encoded.
    return new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024 };
  }

  internal static async Task<string> Request(string route, object body,
    string token = null, HttpMethod method = null)
  {
    JavaScriptSerializer json = Serializer();
    using (HttpRequestMessage request = new HttpRequestMessage(
      method ?? HttpMethod.Post, route)) {
      // GET and DELETE calls pass a null body, so they send no content at all.
      if (body != null)
        request.Content = new StringContent(json.Serialize(body),
          Encoding.UTF8, "application/json");
      if (token != null)
        request.Headers.Authorization =
          new AuthenticationHeaderValue("Bearer", token);
      using (HttpResponseMessage response = await Client.SendAsync(request)
        .ConfigureAwait(false)) {
        // The body is read before the status check because error responses carry the failure code
        // in it.
        string result = await response.Content.ReadAsStringAsync()
          .ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return result;
        // Error bodies are expected as a JSON object of strings. An empty or non-JSON body, or one
        // without an "error" key, gives the code "temporarily_unavailable".
        Dictionary<string, string> failure;
        try { failure = json.Deserialize<Dictionary<string, string>>(result); }
        catch (ArgumentException) { failure = null; }
        string error;
        throw new AccountFailure(failure != null && failure.TryGetValue("error", out error)
          ? error : "temporarily_unavailable");
      }
    }
  }

  static NotesAccount()
  {
    // Redirects and cookies are off, so the bearer token goes only to the configured address and
    // no server state persists between calls.
    HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false ,
      UseCookies = false };
    // NOTESINBOX_ACCOUNTS_URL, when set, points the client at another account service, such as
    // the stand-in in stubs/AccountServer.
    Client = new HttpClient(handler) {
      BaseAddress = new Uri(Environment.GetEnvironmentVariable("NOTESINBOX_ACCOUNTS_URL") ?? "https://sync.example/accounts/api/native/"),
      Timeout = TimeSpan.FromSeconds(40),
      MaxResponseContentBufferSize = 24 * 1024 * 1024 };
  }
}
