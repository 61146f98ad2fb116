/*
 * Builds the account dialogs and the note-entry controls of the notes window, all as modal windows
 * and panels created in code. The account flow starts in CheckAccountWelcome, which opens
 * ShowAccount once if no profile exists. Signing in goes through AccountForm and then
 * AccountSignedIn, which asks for the encryption code in ShowAccountSync when none is configured.
 * It then resets nextAccountSync and refreshes. Buttons come from AccountButton or AddAction; both
 * disable the button while its async action runs and turn exceptions into messages. Note entry
 * goes through IndexNotesSync, with pendingNoteWrites counting attachment and recording work still
 * in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using Forms = System.Windows.Forms;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;

internal sealed partial class SyncedNotesWindow : Window {
    static ControlTemplate todoCheckTemplate;
    Dictionary<string, long> completedTasks;
    const string ProjectCardFormat = "IndexNotes.ProjectCard";
    const string AppTitle = "NotesInbox";
    NotesScrollView boardScroll;
    bool busy;
    bool dark;
    bool draggingCard;
    /// <summary>
    /// One-shot guard for CheckAccountWelcome. It is set before any check, so a later call does
    /// nothing even if the first one returned early or failed.
    /// </summary>
    bool accountWelcomeShown;
    /// <summary>
    /// Raised at the start of Attach and RecordVoice and lowered in their finally blocks. It
    /// therefore counts those operations from the moment their picker or recording dialog opens
    /// until queuing ends, whether they succeed, are cancelled or fail.
    /// </summary>
    int pendingNoteWrites;

    /// <summary>
    /// The (sender, EventArgs) signature lets this be attached to a window event. It does nothing
    /// in local mode or when private notes already exist. Only a null profile opens the account
    /// dialog, and then the dialog also offers local use without sync.
    /// </summary>
    void CheckAccountWelcome(object sender, EventArgs eventArgs) {
        if (accountWelcomeShown) return;
        accountWelcomeShown = true;
        if (NotesAccount.IsLocal || IndexNotesSync.HasPrivateNotes) return;
        try {
            if (NotesAccount.Read() == null) ShowAccount(this, true);
        } catch (Exception failure) {
            status.Text = AccountError(failure);
        }
    }

    /// <summary>
    /// Fills the dialog according to the stored profile and blocks in ShowDialog. The returned task
    /// is already complete once the dialog has closed. Each action runs through AccountButton, so a
    /// failed action shows its message under its own button and the dialog stays open.
    /// </summary>
    Task ShowAccount(Window owner, bool offerLocal) {
        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        Window dialog = new Window { Owner = owner, Title = "NotesInbox-account", Width = 440, SizeToContent = SizeToContent.Height, Content = panel, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        panel.Children.Add(new TextBlock { Text = AppTitle, FontSize = 27, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        try {
            NotesAccount.AccountProfile profile = NotesAccount.Read();
            if (profile == null) {
                // AccountForm returns true only after a successful login, or a registration
                // followed by verification. Only then does AccountSignedIn run and close this
                // dialog.
                AccountButton(panel, "Inloggen", async () => { if (await AccountForm(dialog, "login")) await AccountSignedIn(dialog); });
                AccountButton(panel, "Registreren", async () => { if (await AccountForm(dialog, "register")) await AccountSignedIn(dialog); });
                // The lambda returns the Refresh task so that AccountButton awaits it and reports
                // any failure from it.
                if (offerLocal) AccountButton(panel, "Lokaal gebruiken zonder synchronisatie", () => { NotesAccount.UseLocal(); dialog.Close(); return Refresh(); });
            } else {
                panel.Children.Add(new TextBlock { Text = profile.email, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
                AccountButton(panel, "Automatische synchronisatie", () => ShowAccountSync(dialog));
                AccountButton(panel, "Apparaten beheren", () => ShowAccountDevices(dialog));
                AccountButton(panel, "Versleutelde kopie naar account sturen", () => AccountArchiveForm(dialog, true));
                AccountButton(panel, "Versleutelde kopie ophalen", () => AccountArchiveForm(dialog, false));
                AccountButton(panel, "Wachtwoord wijzigen", async () => { await AccountForm(dialog, "password"); });
                AccountButton(panel, "Uitloggen", async () => { await NotesAccount.Logout(); dialog.Close(); });
            }
        } catch (Exception failure) {
            // If the profile cannot be read, the dialog shows only the title and this error, with
            // no buttons.
            panel.Children.Add(new TextBlock { Text = AccountError(failure), TextWrapping = TextWrapping.Wrap });
        }
        dialog.ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>
    /// ShowAccountSync is modal, so the account dialog closes only after the encryption step has
    /// been handled. nextAccountSync is then set to DateTime.MinValue, the earliest possible value,
    /// before the board refreshes.
    /// </summary>
    async Task AccountSignedIn(Window dialog) {
        if (!NotesAccountSync.Configured) await ShowAccountSync(dialog);
        dialog.Close();
        nextAccountSync = DateTime.MinValue;
        await Refresh();
    }

    /// <summary>
    /// There are three cases. A stored code is shown so it can be copied. With no stored code and
    /// no remote key, a new code is generated. With no stored code but an existing remote key, the
    /// field stays empty and the saved code must be typed. HasRemoteKey is awaited only when no
    /// code is stored, because &amp;&amp; short-circuits.
    /// </summary>
    async Task ShowAccountSync(Window owner) {
        string code = NotesAccountSync.ReadCode();
        bool generatedCode = code.Length == 0 && !await NotesAccountSync.HasRemoteKey();
        if (generatedCode) code = NotesAccountSync.NewCode();
        StackPanel panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = code.Length == 0
            ? "Voer de versleutelcode in die je bij NotesInbox hebt bewaard."
            : "Gebruik deze versleutelcode op elk nieuw apparaat en in elke nieuwe browser.", TextWrapping = TextWrapping.Wrap });
        TextBox input = AccountText(panel, "Versleutelcode", code);
        // Holds exactly the 43 characters that the hint below asks for.
        input.MaxLength = 43;
        // The meter is set once from the initial text and again on every edit.
        Action<int> updateStrength = AddAccountStrength(panel);
        updateStrength(NotesAccountSync.CodeStrength(input.Text));
        input.TextChanged += (_, _) => updateStrength(NotesAccountSync.CodeStrength(input.Text));
        if (generatedCode)
            panel.Children.Add(new TextBlock { Text = "Gebruik de volledige code van 43 tekens, met minstens één letter en één cijfer.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock {
            Text = "Je versleutelcode opent je end-to-end versleutelde notities. NotesInbox krijgt de code niet en kan je notities niet ontsleutelen. Raak je de code kwijt en heb je geen ontgrendeld apparaat meer? Dan zijn je notities definitief onleesbaar.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 10)
        });
        // The checkbox is always created because the handlers below refer to it, but it is added
        // to the panel only for a freshly generated code.
        CheckBox acknowledged = new CheckBox { Content = "Ik heb een kopie van mijn versleutelcode bewaard.", Margin = new Thickness(0, 0, 0, 9) };
        if (generatedCode) panel.Children.Add(acknowledged);
        Window dialog = new Window { Title = "End-to-endversleuteling", Owner = owner, Content = panel, Width = 500, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Configure receives the text exactly as typed. On success the dialog closes, the next
        // sync time is reset and the board refreshes. On failure AccountButton shows the message
        // and the dialog stays open.
        Button enable = AccountButton(panel, "Synchronisatie inschakelen", async () => {
            await NotesAccountSync.Configure(input.Text);
            dialog.Close();
            nextAccountSync = DateTime.MinValue;
            await Refresh();
        });
        // For a generated code, enabling sync requires the acknowledgement. Any edit to the code
        // clears the checkbox, and clearing it raises Unchecked, which disables the button again.
        if (generatedCode) {
            enable.IsEnabled = false;
            acknowledged.Checked += (_, _) => enable.IsEnabled = true;
            acknowledged.Unchecked += (_, _) => enable.IsEnabled = false;
            input.TextChanged += (_, _) => acknowledged.IsChecked = false;
        }
        dialog.ShowDialog();
    }

    /// <summary>
    /// A single form serves four operations. "register", "verify" and "password" are matched
    /// exactly, and any other string behaves as login. The email box is null for a password change;
    /// the code box exists only for verify and the new-password box only for a password change. The
    /// result is read after the modal dialog closes.
    /// </summary>
    Task<bool> AccountForm(Window owner, string operation, string address = "") {
        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        bool registration = operation == "register";
        bool confirmation = operation == "verify";
        bool changing = operation == "password";
        string title = registration ? "Registreren"
            : confirmation ? "E-mailadres verifiëren"
                : changing ? "Wachtwoord wijzigen" : "Inloggen";
        Window dialog = new Window { Owner = owner, Title = title, Width = 430, SizeToContent = SizeToContent.Height, Content = panel, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBox email = changing ? null : AccountText(panel, registration || confirmation ? "E-mailadres" : "Gebruikersnaam of e-mailadres", address);
        PasswordBox password = AccountPassword(panel, changing ? "Huidig wachtwoord" : "Wachtwoord");
        if (registration) WatchPassword(panel, password);
        TextBox code = confirmation ? AccountText(panel, "Code uit je e-mail") : null;
        if (code != null) code.MaxLength = 6;
        PasswordBox replacement = changing ? AccountPassword(panel, "Nieuw wachtwoord") : null;
        if (changing) WatchPassword(panel, replacement);
        bool succeeded = false;
        // Identity is trimmed but passwords are not. Verify confirms the emailed code and then
        // logs in with the same credentials. Password boxes are cleared only on success, and
        // succeeded is set before Close so the code after ShowDialog sees it.
        Button submit = AccountButton(panel, title, async () => {
            string secret = password.Password;
            string identity = email == null ? "" : email.Text.Trim();
            if (registration) await NotesAccount.Register("", identity, secret);
            else if (confirmation) {
                await NotesAccount.Verify(identity, secret, code.Text.Trim());
                await NotesAccount.Login(identity, secret);
            } else if (changing) await NotesAccount.ChangePassword(secret, replacement.Password);
            else await NotesAccount.Login(identity, secret);
            password.Clear();
            if (replacement != null) replacement.Clear();
            succeeded = true;
            dialog.Close();
        });
        // IsDefault makes Enter submit, and IsCancel on the cancel button makes Escape close the
        // dialog without success.
        submit.IsDefault = true;
        Button cancel = new Button { Content = "Annuleren", IsCancel = true, MinHeight = 32, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(cancel);
        dialog.ShowDialog();
        // A successful registration at once opens the verify form with the trimmed email filled
        // in, and that form's result becomes this one. So register, then verify and log in, then
        // true leads to AccountSignedIn; closing the verify form yields false.
        if (registration && succeeded) return AccountForm(owner, "verify", email.Text.Trim());
        if (changing && succeeded) MessageBox.Show(owner, "Je wachtwoord is gewijzigd.", title);
        return Task.FromResult(succeeded);
    }

    /// <summary>
    /// Upload shows a generated transfer code as read-only text and sends the collection under it.
    /// Download takes a typed code, merges the copy, then reapplies view settings and refreshes the
    /// board.
    /// </summary>
    Task AccountArchiveForm(Window owner, bool upload) {
        string action = upload ? "Kopie naar account sturen" : "Kopie ophalen";
        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        Window dialog = new Window { Title = action, Owner = owner, Width = 470, SizeToContent = SizeToContent.Height, Content = panel, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        panel.Children.Add(new TextBlock {
            Text = upload
                ? "Bewaar deze overdrachtscode. Je hebt die nodig om de kopie op een ander apparaat te openen."
                : "Voer de overdrachtscode in die bij het versturen is getoond. Bestaande notities worden samengevoegd.",
            TextWrapping = TextWrapping.Wrap
        });
        // The key is generated once, when the dialog is built, so the code the user copies is the
        // same text passed to UploadCollection.
        TextBox input = AccountText(panel, "Overdrachtscode", upload ? NotesAccount.GenerateTransferKey() : "");
        if (upload) input.IsReadOnly = true;
        AccountButton(panel, action, async () => {
            if (upload) await NotesAccount.UploadCollection(input.Text);
            else { await NotesAccount.DownloadCollection(input.Text); ApplyViewSettings(); await Refresh(); }
            MessageBox.Show(dialog, upload ? "De versleutelde kopie staat in je account." : "De kopie is toegevoegd.", action);
            dialog.Close();
        });
        dialog.ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The device list is fetched before any window is built. If the owner closed during that
    /// await, no dialog is shown.
    /// </summary>
    static async Task ShowAccountDevices(Window owner) {
        NotesAccount.AccountDevice[] devices = await NotesAccount.ListDevices();
        if (!owner.IsVisible) return;
        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
        Window dialog = new Window { Title = "Apparaten", Owner = owner, Content = new ScrollViewer { Content = panel }, Width = 430, MaxHeight = 600, SizeToContent = SizeToContent.Height, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Ordering by descending bool puts the current device (true) first.
        foreach (NotesAccount.AccountDevice device in devices.OrderByDescending(device => device.current)) {
            StackPanel row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            row.Children.Add(new TextBlock { Text = device.current ? device.label + " · Dit apparaat" : device.label });
            // Only other devices get a sign-out button, and only after a Yes answer. The row is
            // removed only after Revoke succeeds; a failure shows inside the row.
            if (!device.current) AccountButton(row, "Uitloggen", async () => {
                if (MessageBox.Show(dialog, device.label + " uitloggen?", "Apparaat uitloggen", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                await NotesAccount.Revoke(device.id);
                panel.Children.Remove(row);
            });
            panel.Children.Add(row);
        }
        dialog.ShowDialog();
    }

    /// <summary>
    /// The Label targets the input, so its access key moves focus to the box. A limit of 254 is the
    /// default, and callers tighten it (43 for the encryption code, 6 for the email code).
    /// </summary>
    static TextBox AccountText(Panel panel, string label, string value = "") {
        TextBox input = new TextBox { Text = value, MaxLength = 254, Padding = new Thickness(7), Margin = new Thickness(0, 2, 0, 8) };
        panel.Children.Add(new Label { Content = label, Target = input });
        panel.Children.Add(input);
        return input;
    }

    static PasswordBox AccountPassword(Panel panel, string label) {
        // This limit matches the 8-to-256 range in the invalid_password message.
        PasswordBox input = new PasswordBox { MaxLength = 256, Padding = new Thickness(7), Margin = new Thickness(0, 2, 0, 8) };
        panel.Children.Add(new Label { Content = label, Target = input });
        panel.Children.Add(input);
        return input;
    }

    /// <summary>
    /// Adds a 0–3 meter and a caption, and returns a setter for both. A value of 3 gives green
    /// "Goed" and 2 gives amber "Beter". Any other value, including 0 and 1, gives red "Zwak".
    /// Caption and bar share one brush.
    /// </summary>
    static Action<int> AddAccountStrength(Panel panel) {
        ProgressBar meter = new ProgressBar { Minimum = 0, Maximum = 3, Width = 64, Height = 4, Margin = new Thickness(0, 0, 8, 0) };
        TextBlock label = new TextBlock { FontSize = 12 };
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
        row.Children.Add(meter); row.Children.Add(label); panel.Children.Add(row);
        return strength => {
            meter.Value = strength;
            label.Text = strength == 3 ? "Goed" : strength == 2 ? "Beter" : "Zwak";
            Color color = strength == 3 ? Color.FromRgb(20, 98, 79) : strength == 2
                ? Color.FromRgb(128, 96, 13) : Color.FromRgb(148, 59, 52);
            label.Foreground = meter.Foreground = new SolidColorBrush(color);
        };
    }

    /// <summary>
    /// The meter starts at weak. Length counts text elements, so a base letter plus combining mark
    /// counts once, while Distinct counts UTF-16 chars.
    /// </summary>
    static void WatchPassword(Panel panel, PasswordBox field) {
        Action<int> update = AddAccountStrength(panel);
        panel.Children.Add(new TextBlock { Text = "Minstens 8 tekens, waaronder één letter en één cijfer.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        update(1);
        field.PasswordChanged += (_, _) => {
            string value = field.Password;
            int length = StringInfo.ParseCombiningCharacters(value).Length;
            bool basic = value.Any(char.IsLetter) && value.Any(char.IsDigit);
            bool known = Regex.IsMatch(value, @"password|wachtwoord|passwort|qwert[yz]|12345", RegexOptions.IgnoreCase);
            // The score is 1 without both a letter and a digit, or with fewer than 8 elements. It
            // is 3 with 14 or more elements, at least 8 distinct lowercase chars and no common
            // pattern, and 2 otherwise. For example, "abc12345" scores 2 because it is shorter
            // than 14.
            update(!basic || length < 8 ? 1 : length >= 14 && value.ToLowerInvariant().Distinct().Count() >= 8 && !known ? 3 : 2);
        };
    }

    /// <summary>
    /// Hides old feedback, disables the button while the action runs and re-enables it in finally.
    /// A failure is shown as an AccountError text under the button. The button is returned so
    /// callers can set IsDefault or IsEnabled.
    /// </summary>
    static Button AccountButton(Panel panel, string label, Func<Task> action) {
        Button button = new Button { Content = label, MinHeight = 38, Margin = new Thickness(0, 5, 0, 2) };
        TextBlock feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 4) };
        panel.Children.Add(button); panel.Children.Add(feedback);
        button.Click += async (sender, args) => {
            button.IsEnabled = false;
            feedback.Visibility = Visibility.Collapsed;
            try { await action(); }
            catch (Exception failure) { feedback.Text = AccountError(failure); feedback.Visibility = Visibility.Visible; }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Only AccountFailure codes get specific texts. Any other exception type or unknown code falls
    /// through to the general service-unavailable message.
    /// </summary>
    static string AccountError(Exception error) {
        NotesAccount.AccountFailure failure = error as NotesAccount.AccountFailure;
        if (failure != null) switch (failure.Code) {
            case "invalid_password": return "Gebruik 8 tot 256 tekens, met minstens één letter en één cijfer.";
            case "invalid_credentials": return "Controleer je inloggegevens.";
            case "invalid_email": return "Vul een geldig e-mailadres in.";
            case "invalid_username": return "Gebruik 3 tot 32 letters, cijfers, punten, streepjes of underscores.";
            case "username_unavailable": return "Deze gebruikersnaam is al in gebruik.";
            case "invalid_code": return "De code klopt niet of is verlopen.";
            case "login_required": return "Log opnieuw in.";
            case "rate_limited": return "Probeer het over een paar minuten opnieuw.";
            case "legacy_notes_require_migration": return "Je online proefnotities moeten eerst veilig worden overgezet.";
            case "collection_owner": return "Deze lokale verzameling hoort bij een ander account.";
            case "archive_missing": return "Er staat nog geen kopie in dit account.";
            case "invalid_archive_code": return "Vul de volledige overdrachtscode in.";
            case "storage_full": return "Deze kopie past niet binnen de beschikbare opslag van het account.";
            case "invalid_sync_key": return "Vul de volledige synchronisatiesleutel in.";
            case "sync_key_mismatch": return "Deze sleutel hoort bij een andere verzameling.";
        }
        return "De accountdienst is tijdelijk onbereikbaar.";
    }

    /// <summary>
    /// The trash and repeats views share ShowTrash and differ only by its flag.
    /// </summary>
    void AddNotesActions(Panel toolbar) {
        AddAction(toolbar, "Instellingen", ShowNotesSettings);
        AddAction(toolbar, "Prullenbak", () => ShowTrash(false));
        AddAction(toolbar, "Herhalingen", () => ShowTrash(true));
    }

    /// <summary>
    /// Works like AccountButton, but any exception is reported through a generic message box
    /// instead of inline text.
    /// </summary>
    static Button AddAction(Panel toolbar, string label, Func<Task> action) {
        Button button = new Button { Content = label, Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(4) };
        button.Click += async (sender, args) => {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception) { MessageBox.Show("De bewerking kon niet worden voltooid.", "Notes"); }
            finally { button.IsEnabled = true; }
        };
        toolbar.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Docks a footer holding the existing composer box and a row of right-aligned actions at the
    /// bottom of the screen.
    /// </summary>
    void AddComposer(DockPanel screen) {
        StackPanel footer = new StackPanel { Margin = new Thickness(0, 9, 0, 0) };
        AutomationProperties.SetName(composer, "Schrijf een notitie");
        footer.Children.Add(composer);
        WrapPanel row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        AddAction(row, "Notitie toevoegen", SaveComposer);
        AddAction(row, "Foto toevoegen", () => Attach("photo"));
        AddAction(row, "Inspreken", RecordVoice);
        AddAction(row, "Audio uitschrijven", () => Attach("audio"));
        AddAction(row, "Screenshot samenvatten", () => Attach("image"));
        footer.Children.Add(row);
        DockPanel.SetDock(footer, Dock.Bottom);
        screen.Children.Add(footer);
    }

    /// <summary>
    /// Whitespace-only text is ignored. The composer is cleared only after NewText succeeds, so a
    /// failed save keeps the text, and the refresh runs only on success.
    /// </summary>
    async Task SaveComposer() {
        if (string.IsNullOrWhiteSpace(composer.Text)) return;
        try {
            IndexNotesSync.NewText(composer.Text);
            composer.Clear();
        } catch (Exception failure) {
            ShowError(failure);
            return;
        }
        await Refresh();
    }

    /// <summary>
    /// The local store accepts only photos, and every kind requires editing rights. The counter
    /// goes up before the file picker opens, and the finally block brings it down again on cancel,
    /// failure or success.
    /// </summary>
    async Task Attach(string kind) {
        if (NotesAccount.UsesLocalStore && kind != "photo") {
            status.Text = "Voor AI-verwerking is een gekoppelde pc nodig.";
            return;
        }
        if (!IndexNotesSync.CanEdit) { status.Text = "Koppel deze pc om bijlagen te verzenden."; return; }
        pendingNoteWrites++;
        try {
            OpenFileDialog picker = new OpenFileDialog {
                Filter = kind == "audio"
                    ? "Audio|*.wav;*.m4a;*.mp3;*.ogg;*.flac;*.aac;*.webm"
                    : "Afbeeldingen|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
                CheckFileExists = true
            };
            if (!picker.ShowDialog(this).GetValueOrDefault()) return;
            // Queuing runs on the thread pool with the chosen path and the current language,
            // keeping the window responsive.
            await Task.Run(() => IndexNotesSync.QueueAttachment(picker.FileName, kind, viewSettings.Language));
            await Refresh();
            status.Text = NotesAccount.UsesLocalStore ? "De foto is lokaal opgeslagen." : "De bijlage staat versleuteld klaar voor verwerking.";
        } catch (Exception failure) {
            ShowError(failure);
        } finally {
            pendingNoteWrites--;
        }
    }

    /// <summary>
    /// Needs a linked PC with editing rights. A 55 ms timer polls the microphone, and Poll
    /// returning true ends the dialog as confirmed, the same as Send. An exception in Poll is shown
    /// and ends the dialog as not confirmed.
    /// </summary>
    async Task RecordVoice() {
        if (NotesAccount.UsesLocalStore) {
            status.Text = "Voor spraakverwerking is een gekoppelde pc nodig.";
            return;
        }
        if (!IndexNotesSync.CanEdit) { status.Text = "Koppel deze pc om spraak te verwerken."; return; }
        byte[] audio = null;
        pendingNoteWrites++;
        try {
            using (NotesMicrophone microphone = new NotesMicrophone()) {
                StackPanel panel = new StackPanel { Margin = new Thickness(22) };
                TextBlock listening = new TextBlock { Text = "Luistert… Na 3,5 seconden stilte wordt de opname verwerkt.", Margin = new Thickness(0, 0, 0, 14), TextWrapping = TextWrapping.Wrap };
                panel.Children.Add(listening);
                Button send = new Button { Content = "Versturen", Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) };
                panel.Children.Add(send);
                panel.Children.Add(new Button { Content = "Annuleren", IsCancel = true, Padding = new Thickness(10) });
                Window dialog = new Window { Title = "Voice AI Transcription", Owner = this, Width = 380, SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
                Timer timer = new Timer { Interval = TimeSpan.FromMilliseconds(55) };
                send.Click += (sender, args) => dialog.DialogResult = true;
                timer.Tick += (sender, args) => {
                    try { if (microphone.Poll()) dialog.DialogResult = true; }
                    catch (Exception failure) { ShowError(failure); dialog.DialogResult = false; }
                };
                timer.Start();
                bool confirmed;
                // A null result, as when the window is closed from its title bar, counts as
                // cancel. The timer stops even if ShowDialog throws.
                try { confirmed = dialog.ShowDialog().GetValueOrDefault(); } finally { timer.Stop(); }
                if (!confirmed) return;
                // Finish is called only for a confirmed recording, while the microphone is still
                // alive inside its using block.
                audio = microphone.Finish();
            }
            await Task.Run(() => IndexNotesSync.QueueRecording(audio, viewSettings.Language));
            status.Text = "De opname staat versleuteld klaar voor verwerking.";
            await Refresh();
        } catch (Exception failure) {
            ShowError(failure);
        } finally {
            pendingNoteWrites--;
            // The recorded bytes are zeroed after queuing or failure. Audio stays null when the
            // recording was cancelled.
            if (audio != null) Array.Clear(audio, 0, audio.Length);
        }
    }

    /// <summary>
    /// Asks for confirmation only when warnings are on, and a negative answer leaves the note
    /// untouched. After trashing, the board refreshes, and errors go to the status bar.
    /// </summary>
    async Task RemoveNote(IndexNotesSync.Record note) {
        if (viewSettings.Warn && !ConfirmRemoval(this, "Notitie naar de prullenbak", "Je kunt de notitie herstellen zolang die in de prullenbak staat.", "Verplaatsen", false)) return;
        try {
            IndexNotesSync.TrashNote(note);
            await Refresh();
        } catch (Exception failure) {
            ShowError(failure);
        }
    }

    void ShowError(Exception failure) {
        // IOException messages are shown as they are; every other failure gets the generic text.
        status.Text = failure is IOException ? failure.Message : "De bewerking kon niet worden voltooid.";
    }

    /// <summary>
    /// Editing rights are read once, when the button is created. Each button keeps its own note for
    /// the click handler.
    /// </summary>
    void AddRemoveButton(Panel panel, IndexNotesSync.Record note) {
        Button remove = new Button { Content = "×", ToolTip = "Naar prullenbak", FontSize = 17, Width = 30, Height = 27, IsEnabled = IndexNotesSync.CanEdit };
        AutomationProperties.SetName(remove, "Notitie naar prullenbak");
        remove.Click += async (sender, args) => await RemoveNote(note);
        panel.Children.Add(remove);
    }
}
