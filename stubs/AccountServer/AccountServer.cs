// Stand-in for the NotesInbox account service (https://sync.example/accounts/api/native/), which
// cannot be reached from here. It serves the routes NotesAccount and NotesAccountSync call, with
// accounts, sessions, encrypted copies and synced ciphers kept in memory only, and "mails" the
// verification code by writing it to standard output. Start it with the prefix to listen on:
//   mono AccountServer.exe [http://127.0.0.1:8765/accounts/api/native/]
// and point the program at it with NOTESINBOX_ACCOUNTS_URL set to the same prefix.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class AccountServer : IDisposable
{
  private const string DefaultPrefix = "http://127.0.0.1:8765/accounts/api/native/";
  private readonly HttpListener listener = new HttpListener();
  private readonly string root;
  private readonly object gate = new object();
  private readonly List<Account> accounts = new List<Account>();
  private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
  private readonly Dictionary<string, string> mailed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024 };

  private sealed class Account
  {
    internal string Id, Username, Email, Code, Check;
    internal byte[] Salt, Hash;
    internal bool Verified;
    internal readonly List<Archive> Archives = new List<Archive>();
    internal readonly Dictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> Photos = new Dictionary<string, string>(StringComparer.Ordinal);
  }
  private sealed class Session { internal string Id, Label; internal Account Owner; }
  private sealed class Archive
  {
    internal string Id;
    internal int Parts;
    internal bool Committed;
    internal readonly Dictionary<int, string> Chunks = new Dictionary<int, string>();
  }
  private sealed class Failure : Exception
  {
    internal readonly int Status;
    internal Failure(int status, string code) : base(code) { Status = status; }
  }

  public AccountServer(string prefix)
  {
    listener.Prefixes.Add(prefix);
    root = new Uri(prefix).AbsolutePath;
  }

  public static void Main(string[] args)
  {
    using (AccountServer server = new AccountServer(args.Length > 0 ? args[0] : DefaultPrefix)) {
      server.Start();
      Console.WriteLine("Accountdienst (stand-in) luistert op " + (args.Length > 0 ? args[0] : DefaultPrefix));
      Thread.Sleep(Timeout.Infinite);
    }
  }

  public void Start()
  {
    listener.Start();
    new Thread(() => {
      while (listener.IsListening) {
        HttpListenerContext context;
        try { context = listener.GetContext(); }
        catch (HttpListenerException) { return; }
        catch (ObjectDisposedException) { return; }
        Answer(context);
      }
    }) { IsBackground = true }.Start();
  }

  /// <summary>
  /// The last code "mailed" to this address, as the user would read it from the mail.
  /// </summary>
  public string MailedCode(string email)
  {
    lock (gate) return mailed[email];
  }

  public void Dispose() { listener.Close(); }

  private void Answer(HttpListenerContext context)
  {
    int status = 200;
    object result;
    try {
      string body;
      using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        body = reader.ReadToEnd();
      Dictionary<string, object> input = body.Length == 0 ? new Dictionary<string, object>()
        : json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
      string path = context.Request.Url.AbsolutePath;
      if (!path.StartsWith(root, StringComparison.Ordinal)) throw new Failure(404, "not_found");
      lock (gate)
        result = Route(context.Request.HttpMethod, path.Substring(root.Length).Split('/'), input,
          context.Request.Headers["Authorization"]);
    } catch (Failure failure) {
      status = failure.Status;
      result = new { error = failure.Message };
    } catch (Exception) {
      // A body that is not the JSON a route expects.
      status = 400;
      result = new { error = "invalid_request" };
    }
    byte[] output = Encoding.UTF8.GetBytes(json.Serialize(result));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = output.Length;
    context.Response.OutputStream.Write(output, 0, output.Length);
    context.Response.Close();
  }

  private object Route(string method, string[] route, Dictionary<string, object> input, string authorization)
  {
    string first = route[0];
    if (method == "POST" && route.Length == 1 && first == "register") return Register(input);
    if (method == "POST" && route.Length == 1 && first == "verify") return Verify(input);
    if (method == "POST" && route.Length == 1 && first == "login") return Login(input);
    Session session = Authorized(authorization);
    Account account = session.Owner;
    if (method == "POST" && route.Length == 1 && first == "logout") {
      sessions.Remove(Token(authorization));
      return new { };
    }
    if (method == "POST" && route.Length == 1 && first == "password") {
      if (!Matches(account, Text(input, "current_password"))) throw new Failure(400, "invalid_credentials");
      string replacement = Text(input, "new_password");
      if (!StrongPassword(replacement)) throw new Failure(400, "invalid_password");
      SetPassword(account, replacement);
      return new { };
    }
    if (first == "devices") {
      if (method == "GET" && route.Length == 1)
        return new { devices = sessions.Values.Where(item => item.Owner == account)
          .Select(item => new { id = item.Id, label = item.Label, current = item == session }).ToArray() };
      if (method == "DELETE" && route.Length == 2) {
        KeyValuePair<string, Session> other = sessions.FirstOrDefault(item => item.Value.Owner == account && item.Value.Id == route[1]);
        if (other.Value == null) throw new Failure(404, "not_found");
        sessions.Remove(other.Key);
        return new { };
      }
    }
    if (first == "archives") return Archives(method, route, input, account);
    if (first == "sync") return Sync(method, route, input, account);
    throw new Failure(404, "not_found");
  }

  private object Register(Dictionary<string, object> input)
  {
    string username = Text(input, "username"), email = Text(input, "email"), password = Text(input, "password");
    if (!Regex.IsMatch(email, @"\A[^@\s]{1,64}@[^@\s]+\.[^@\s]+\z") || email.Length > 254) throw new Failure(400, "invalid_email");
    if (!StrongPassword(password)) throw new Failure(400, "invalid_password");
    if (username.Length > 0 && !Regex.IsMatch(username, @"\A[A-Za-z0-9._-]{3,32}\z")) throw new Failure(400, "invalid_username");
    if (username.Length > 0 && accounts.Any(item => String.Equals(item.Username, username, StringComparison.OrdinalIgnoreCase)))
      throw new Failure(409, "username_unavailable");
    // A known address gets the same answer and no new account, so registering tells nobody which
    // addresses have an account.
    if (accounts.Any(item => String.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase))) return new { };
    Account account = new Account { Id = Guid.NewGuid().ToString("D"), Username = username, Email = email,
      Code = RandomNumber(1000000).ToString("000000") };
    SetPassword(account, password);
    accounts.Add(account);
    // Stand-in for the mail service: the code goes to standard output, and stays for the tests.
    mailed[email] = account.Code;
    Console.WriteLine("Verificatiecode voor " + email + ": " + account.Code);
    return new { };
  }

  private object Verify(Dictionary<string, object> input)
  {
    Account account = accounts.FirstOrDefault(item => String.Equals(item.Email, Text(input, "email"), StringComparison.OrdinalIgnoreCase));
    if (account == null || account.Code == null || account.Code != Text(input, "code")) throw new Failure(400, "invalid_code");
    if (!Matches(account, Text(input, "password"))) throw new Failure(400, "invalid_credentials");
    account.Verified = true;
    account.Code = null;
    return new { };
  }

  private object Login(Dictionary<string, object> input)
  {
    string identity = Text(input, "identity");
    Account account = accounts.FirstOrDefault(item => String.Equals(item.Email, identity, StringComparison.OrdinalIgnoreCase)
      || (item.Username.Length > 0 && String.Equals(item.Username, identity, StringComparison.OrdinalIgnoreCase)));
    if (account == null || !account.Verified || !Matches(account, Text(input, "password")))
      throw new Failure(400, "invalid_credentials");
    byte[] secret = new byte[32];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
    string token = Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    sessions[token] = new Session { Id = Guid.NewGuid().ToString("D"), Label = Text(input, "device_name"), Owner = account };
    return new { id = account.Id, email = account.Email, token, role = "user" };
  }

  private object Archives(string method, string[] route, Dictionary<string, object> input, Account account)
  {
    if (method == "GET" && route.Length == 1)
      return new { archives = account.Archives.Where(item => item.Committed).Reverse()
        .Select(item => new { id = item.Id, parts = item.Parts }).ToArray() };
    Guid ignored;
    if (route.Length < 2 || !Guid.TryParseExact(route[1], "D", out ignored)) throw new Failure(404, "not_found");
    Archive archive = account.Archives.FirstOrDefault(item => item.Id == route[1]);
    if (method == "POST" && route.Length == 2) {
      int parts = Convert.ToInt32(input["parts"]);
      if (archive == null || archive.Committed || parts < 1 || Enumerable.Range(0, parts).Any(part => !archive.Chunks.ContainsKey(part)))
        throw new Failure(409, "archive_incomplete");
      archive.Parts = parts;
      archive.Committed = true;
      // Committing moves the copy to the end, so the newest comes first in the list.
      account.Archives.Remove(archive);
      account.Archives.Add(archive);
      return new { };
    }
    int number;
    if (route.Length != 3 || !int.TryParse(route[2], out number) || number < 0 || number > 127) throw new Failure(404, "not_found");
    if (method == "PUT") {
      if (archive == null) account.Archives.Add(archive = new Archive { Id = route[1] });
      if (archive.Committed) throw new Failure(409, "archive_committed");
      archive.Chunks[number] = Text(input, "cipher");
      return new { };
    }
    if (method == "GET" && archive != null && archive.Committed && number < archive.Parts)
      return new { cipher = archive.Chunks[number] };
    throw new Failure(404, "not_found");
  }

  private object Sync(string method, string[] route, Dictionary<string, object> input, Account account)
  {
    if (method == "GET" && route.Length == 1)
      return new { check = account.Check, notes = account.Notes.Select(item => new { id = item.Key, cipher = item.Value }).ToArray() };
    if (method == "PUT" && route.Length == 2 && route[1] == "key") {
      string check = Text(input, "check");
      if (account.Check != null && account.Check != check) throw new Failure(409, "sync_key_mismatch");
      account.Check = check;
      return new { };
    }
    Guid ignored;
    if (method == "PUT" && route.Length == 2 && Guid.TryParseExact(route[1], "D", out ignored)) {
      account.Notes[route[1]] = Text(input, "cipher");
      return new { };
    }
    // An image note's photo is kept apart from the note ciphers that GET sync lists.
    string photo;
    if (method == "PUT" && route.Length == 3 && route[2] == "photo" && Guid.TryParseExact(route[1], "D", out ignored)) {
      account.Photos[route[1]] = Text(input, "cipher");
      return new { };
    }
    if (method == "GET" && route.Length == 3 && route[2] == "photo" && account.Photos.TryGetValue(route[1], out photo))
      return new { cipher = photo };
    throw new Failure(404, "not_found");
  }

  private Session Authorized(string authorization)
  {
    Session session;
    if (!sessions.TryGetValue(Token(authorization), out session)) throw new Failure(401, "login_required");
    return session;
  }

  private static string Token(string authorization)
  {
    return authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : "";
  }

  private static string Text(Dictionary<string, object> input, string name)
  {
    object value;
    return input.TryGetValue(name, out value) && value is string ? (string)value : "";
  }

  /// <summary>
  /// 8 to 256 characters with at least one letter and one digit.
  /// </summary>
  private static bool StrongPassword(string password)
  {
    return password.Length >= 8 && password.Length <= 256 && password.Any(char.IsLetter) && password.Any(char.IsDigit);
  }

  private static void SetPassword(Account account, string password)
  {
    account.Salt = new byte[16];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(account.Salt);
    account.Hash = Hash(password, account.Salt);
  }

  private static bool Matches(Account account, string password)
  {
    return Hash(password, account.Salt).SequenceEqual(account.Hash);
  }

  private static byte[] Hash(string password, byte[] salt)
  {
    using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, 10000)) return derive.GetBytes(32);
  }

  private static int RandomNumber(int below)
  {
    byte[] value = new byte[4];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value);
    return (int)(BitConverter.ToUInt32(value, 0) % (uint)below);
  }
}
