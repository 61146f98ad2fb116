using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The account jobs as the account dialogs call NotesAccount, against the stand-in service. Each
/// device is a data folder of its own, so sign-ins never meet the local store of the other tests.
/// </summary>
[Collection("store")]
public class AccountTests
{
    /// <summary>
    /// One device running the program. Calls answer "ok" or the AccountFailure code.
    /// </summary>
    public class AccountDevice : Device
    {
        /// <summary>
        /// GetAwaiter().GetResult() rethrows the task's exception as itself, not wrapped in an
        /// AggregateException, so the AccountFailure catch can see it. Any other exception reaches
        /// the test unchanged, which the CryptographicException check in
        /// EncryptedCopyMovesNotesToAnotherDevice depends on.
        /// </summary>
        protected static string Code(Func<Task> action)
        {
            try { action().GetAwaiter().GetResult(); return "ok"; }
            catch (NotesAccount.AccountFailure failure) { return failure.Code; }
        }
        /// <summary>
        /// The username is left empty, so these devices can sign in only by email address.
        /// </summary>
        public string Register(string email, string password) { return Code(() => NotesAccount.Register("", email, password)); }
        public string Verify(string email, string password, string code) { return Code(() => NotesAccount.Verify(email, password, code)); }
        public string Login(string identity, string password) { return Code(() => NotesAccount.Login(identity, password)); }
        public string ChangePassword(string current, string replacement) { return Code(() => NotesAccount.ChangePassword(current, replacement)); }
        public string Logout() { return Code(NotesAccount.Logout); }
        public string Revoke(string id) { return Code(() => NotesAccount.Revoke(id)); }
        public string Upload(string code) { return Code(() => NotesAccount.UploadCollection(code)); }
        public string Download(string code) { return Code(() => NotesAccount.DownloadCollection(code)); }
        /// <summary>
        /// This reads the profile stored on the device, not the server, so it shows what the
        /// program believes after a call: null means no one is signed in locally.
        /// </summary>
        public string SignedIn() { var profile = NotesAccount.Read(); return profile == null ? null : profile.email; }
        /// <summary>
        /// Each device as "label current", or the failure code.
        /// </summary>
        public string[] Devices()
        {
            // Each entry is "label current id" joined by spaces, e.g. "Windows True " followed by
            // the session id. DevicesListRevokeAndLogout takes the id as the third field after
            // Split(' '), which works only while the label contains no space.
            try { return NotesAccount.ListDevices().GetAwaiter().GetResult().Select(device => device.label + " " + device.current + " " + device.id).ToArray(); }
            catch (NotesAccount.AccountFailure failure) { return new[] { failure.Code }; }
        }
        public void Write(string text) { IndexNotesSync.NewText(text); }
        public string[] Texts() { return IndexNotesSync.ReadRecords().Select(note => note.Text).ToArray(); }
        /// <summary>
        /// The completed-tasks file as it is on disk; setting it writes those bytes as they are.
        /// </summary>
        public byte[] CompletedTasksFile
        {
            get { return File.ReadAllBytes(Path.Combine(Home, "database", "completed-tasks.dpapi")); }
            set { File.WriteAllBytes(Path.Combine(Home, "database", "completed-tasks.dpapi"), value); }
        }
    }

    /// <summary>
    /// Registers with the code the stand-in "mailed", as the verify form does, and signs in.
    /// </summary>
    public static string SignUp(AccountDevice device, string email, string password)
    {
        // Registration and verification must both succeed here, but Login's code is returned, so a
        // refused sign-in such as "collection_owner" reaches the caller as a value it can assert
        // on.
        Assert.Equal("ok", device.Register(email, password));
        Assert.Equal("ok", device.Verify(email, password, DataFolder.Server.MailedCode(email)));
        return device.Login(email, password);
    }

    /// <summary>
    /// Twelve hex characters of a new Guid give every call its own address, so no test meets an
    /// account left behind by another.
    /// </summary>
    public static string NewEmail() { return "lid-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@voorbeeld.nl"; }

    /// <summary>
    /// Two devices signed in to one new account: the first registered it, the second signed in.
    /// </summary>
    public static (T, T) TwoDevices<T>(string name, string password) where T : AccountDevice
    {
        // The tag keeps both device folders new on every run, because all devices share one Root.
        var tag = Guid.NewGuid().ToString("N");
        var first = DataFolder.OtherDevice<T>(name + "-first-" + tag);
        var second = DataFolder.OtherDevice<T>(name + "-second-" + tag);
        var email = NewEmail();
        Assert.Equal("ok", SignUp(first, email, password));
        // The second device signs in without verifying, since the first device has already
        // verified the account.
        Assert.Equal("ok", second.Login(email, password));
        return (first, second);
    }

    [Fact]
    public void RegisterVerifyAndSignIn()
    {
        var device = DataFolder.OtherDevice<AccountDevice>("account-" + Guid.NewGuid().ToString("N"));
        var email = NewEmail();
        Assert.Equal("ok", device.Register(email, "Tulpen2026!"));
        // Before verification a correct password is refused with the same code as a wrong one at
        // the next login check.
        Assert.Equal("invalid_credentials", device.Login(email, "Tulpen2026!"));
        // Seven characters can never equal the six-digit code.
        Assert.Equal("invalid_code", device.Verify(email, "Tulpen2026!", "000000x"));
        Assert.Equal("ok", device.Verify(email, "Tulpen2026!", DataFolder.Server.MailedCode(email)));
        Assert.Equal("invalid_credentials", device.Login(email, "Verkeerd123"));
        Assert.Null(device.SignedIn());
        Assert.Equal("ok", device.Login(email, "Tulpen2026!"));
        Assert.Equal(email, device.SignedIn());

        Assert.Equal("invalid_email", device.Register("geen-adres", "Tulpen2026!"));
        // "zonder cijfers" has no digit and "kort1" has only five characters, so each fails a
        // different password rule.
        Assert.Equal("invalid_password", device.Register(NewEmail(), "zonder cijfers"));
        Assert.Equal("invalid_password", device.Register(NewEmail(), "kort1"));

        // A gateway's error page is no JSON: the failure is still an account failure.
        var service = Environment.GetEnvironmentVariable("NOTESINBOX_ACCOUNTS_URL");
        // The address is changed only while the device is built and restored in finally. The later
        // Register still fails, so the new domain kept the address it saw when it was made, while
        // devices made afterwards reach the real prefix.
        Environment.SetEnvironmentVariable("NOTESINBOX_ACCOUNTS_URL", service.Replace("/accounts/", "/gateway/"));
        try { device = DataFolder.OtherDevice<AccountDevice>("gateway-" + Guid.NewGuid().ToString("N")); }
        finally { Environment.SetEnvironmentVariable("NOTESINBOX_ACCOUNTS_URL", service); }
        Assert.Equal("temporarily_unavailable", device.Register(NewEmail(), "Tulpen2026!"));
    }

    [Fact]
    public void ChangePasswordNeedsTheCurrentOne()
    {
        var device = DataFolder.OtherDevice<AccountDevice>("password-" + Guid.NewGuid().ToString("N"));
        var email = NewEmail();
        Assert.Equal("ok", SignUp(device, email, "Eerste1wachtwoord"));
        // A strong replacement is used here and a correct current password in the next step, so
        // each refusal has exactly one cause.
        Assert.Equal("invalid_credentials", device.ChangePassword("Niet1het", "Tweede2wachtwoord"));
        Assert.Equal("invalid_password", device.ChangePassword("Eerste1wachtwoord", "alleenletters"));
        Assert.Equal("ok", device.ChangePassword("Eerste1wachtwoord", "Tweede2wachtwoord"));
        Assert.Equal("ok", device.Logout());
        // Logging out first makes the old password face a real sign-in, which it must now fail.
        Assert.Equal("invalid_credentials", device.Login(email, "Eerste1wachtwoord"));
        Assert.Equal("ok", device.Login(email, "Tweede2wachtwoord"));
    }

    [Fact]
    public void DevicesListRevokeAndLogout()
    {
        var (laptop, desktop) = TwoDevices<AccountDevice>("devices", "Apparaat1234");
        var devices = laptop.Devices();
        Assert.Equal(2, devices.Length);
        // Both sessions carry the label "Windows", and only the laptop's own session is marked
        // current.
        Assert.Single(devices, device => device.StartsWith("Windows True "));
        var other = devices.Single(device => device.StartsWith("Windows False ")).Split(' ')[2];
        Assert.Equal("ok", laptop.Revoke(other));
        // The revoked session is gone on the server, so the desktop's token now gets
        // login_required.
        Assert.Equal(new[] { "login_required" }, desktop.Devices());
        Assert.Single(laptop.Devices());

        Assert.Equal("ok", laptop.Logout());
        Assert.Null(laptop.SignedIn());
        // Logout both clears the local profile and ends the server session, since the token no
        // longer lists devices.
        Assert.Equal(new[] { "login_required" }, laptop.Devices());
    }

    [Fact]
    public void EncryptedCopyMovesNotesToAnotherDevice()
    {
        var tag = Guid.NewGuid().ToString("N");
        var (home, away) = TwoDevices<AccountDevice>("copy", "Kopie12345");
        home.Write("Kopie van thuis " + tag);
        // A well-formed key for which nothing has been uploaded gives archive_missing, not a code
        // format error.
        Assert.Equal("archive_missing", away.Download(NotesAccount.GenerateTransferKey()));

        var code = NotesAccount.GenerateTransferKey();
        // A key one character short is refused as invalid_archive_code.
        Assert.Equal("invalid_archive_code", home.Upload(code.Substring(1)));
        Assert.Equal("ok", home.Upload(code));
        Assert.Equal("invalid_archive_code", away.Download("kort"));
        Assert.Equal("ok", away.Download(code));
        // The away device had no notes of its own, so the copy's single note is all it holds.
        Assert.Equal(new[] { "Kopie van thuis " + tag }, away.Texts());

        // A completed-tasks file that cannot be read here is not overwritten by the copy's tasks.
        var unreadable = new byte[64];
        // Sixty-four zero bytes are not a completed-tasks file the program can read. Download then
        // throws CryptographicException, which Code does not catch, and the bytes on disk must be
        // left exactly as they were.
        away.CompletedTasksFile = unreadable;
        Assert.ThrowsAny<CryptographicException>(() => away.Download(code));
        Assert.Equal(unreadable, away.CompletedTasksFile);
    }

    [Fact]
    public void AnotherAccountCannotTakeOverTheCollection()
    {
        var device = DataFolder.OtherDevice<AccountDevice>("owner-" + Guid.NewGuid().ToString("N"));
        var first = NewEmail(); var second = NewEmail();
        Assert.Equal("ok", SignUp(device, first, "Eigenaar123"));
        Assert.Equal("ok", device.Logout());
        // After the first account logs out, a second account is refused on this device with
        // collection_owner, and the refusal leaves no one signed in.
        Assert.Equal("collection_owner", SignUp(device, second, "Indringer123"));
        Assert.Null(device.SignedIn());
        Assert.Equal("ok", device.Login(first, "Eigenaar123"));
    }
}
