/*
 * Drives the account setup page: it checks the typed address, fills IMAP/SMTP settings from
 * provider detection as the address changes, and connects either with a password or through Google
 * OAuth. Both connect commands set IsConnecting, test IMAP with _imap.ConnectAsync and then SMTP
 * with _smtp.TestConnectionAsync, and only after both succeed save the account as JSON under the
 * "account" setting, initialise the database and raise LoginSucceeded. The _savedAccount field is
 * shared state: it is filled from settings, from the view or by a save, and BuildAccount and
 * GetSavedGoogleAccount read it for tokens and for connecting without a password. The
 * property-change hooks call RefreshConnectState so CanConnect and CanConnectWithGoogle stay
 * current for the bound buttons.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeridianMail.Models;
using MeridianMail.Services.Email;
using MeridianMail.Services.Storage;
using Serilog;
using System.Net.Mail;
using System.Text.Json;

namespace MeridianMail.ViewModels;

public partial class AccountSetupViewModel : ObservableObject
{
    private readonly IImapService        _imap;
    private readonly ISmtpService         _smtp;
    private readonly IGoogleOAuthService _googleOAuth;
    private readonly ISettingsService    _settings;
    private readonly IDatabaseService    _db;
    /// <summary>
    /// Last account loaded or saved; it is reused only when its Email matches the typed address,
    /// ignoring case.
    /// </summary>
    private EmailAccount?                _savedAccount;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property, such as Email, whose setter
    /// calls the matching partial On...Changed hook further down.
    /// </summary>
    [ObservableProperty] private string  _email = string.Empty;
    [ObservableProperty] private string  _password = string.Empty;
    [ObservableProperty] private string  _imapHost = string.Empty;
    /// <summary>
    /// These port defaults hold only until a valid address is typed, when ApplyDetectedSettings
    /// replaces them with the detected values.
    /// </summary>
    [ObservableProperty] private int     _imapPort = 993;
    [ObservableProperty] private string  _smtpHost = string.Empty;
    [ObservableProperty] private int     _smtpPort = 587;
    [ObservableProperty] private bool    _useSsl = true;
    [ObservableProperty] private bool    _showAdvanced;
    [ObservableProperty] private bool    _isConnecting;
    [ObservableProperty] private string  _statusMessage = string.Empty;
    [ObservableProperty] private string  _detectedProvider = string.Empty;
    [ObservableProperty] private string  _providerSummary = "Enter your email and Meridian will prepare secure IMAP/SMTP settings.";
    [ObservableProperty] private string  _connectionPreview = "Automatic setup is ready for Gmail, Outlook, Yahoo, iCloud, Proton Bridge, and custom domains.";
    [ObservableProperty] private bool    _isConnected;
    /// <summary>
    /// IsEmailValid and HasServerSettings are cached values that RefreshConnectState recomputes;
    /// CanConnect reads these cached values rather than re-checking the fields.
    /// </summary>
    [ObservableProperty] private bool    _isEmailValid;
    [ObservableProperty] private bool    _hasServerSettings;

    /// <summary>
    /// A blank password is allowed when a Google OAuth account for the same address is saved. As a
    /// plain getter, it reaches the view only through the OnPropertyChanged calls in
    /// RefreshConnectState.
    /// </summary>
    public bool CanConnect
        => !IsConnecting && IsEmailValid && (!string.IsNullOrWhiteSpace(Password) || HasSavedGoogleSession) && HasServerSettings;

    public bool ShowGoogleSignIn
        => string.IsNullOrWhiteSpace(Email) || IsGoogleAddress(Email);

    public bool CanConnectWithGoogle
        => !IsConnecting && ShowGoogleSignIn;

    /// <summary>
    /// Re-parses Email on every read, so it follows _savedAccount changes without a stored flag.
    /// </summary>
    private bool HasSavedGoogleSession
        => TryNormalizeEmail(Email, out var normalizedEmail, out _)
            && GetSavedGoogleAccount(normalizedEmail) is not null;

    /// <summary>
    /// Raised only after IMAP and SMTP both succeed and the account has been saved.
    /// </summary>
    public event Action? LoginSucceeded;

    public AccountSetupViewModel(
        IImapService        imap,
        ISmtpService        smtp,
        IGoogleOAuthService googleOAuth,
        ISettingsService    settings,
        IDatabaseService    db)
    {
        _imap        = imap;
        _smtp        = smtp;
        _googleOAuth = googleOAuth;
        _settings    = settings;
        _db          = db;
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // These checks mirror CanConnect, so running the command without them sets a message
        // instead of connecting.
        if (!TryNormalizeEmail(Email, out var normalizedEmail, out _))
        {
            StatusMessage = "Enter a valid email address first.";
            return;
        }

        var savedGoogleAccount = GetSavedGoogleAccount(normalizedEmail);
        if (string.IsNullOrWhiteSpace(Password) && savedGoogleAccount is null)
        {
            StatusMessage = "Enter your mailbox password or provider app password.";
            return;
        }

        // The saved Google session is used only while Password is blank; typing any password makes
        // BuildAccount assemble the account from the form.
        var usingSavedGoogleSession = savedGoogleAccount is not null && string.IsNullOrWhiteSpace(Password);
        var account = usingSavedGoogleSession ? savedGoogleAccount! : BuildAccount(normalizedEmail);
        // A saved Google account goes through this check too, so missing hosts in it open Advanced
        // settings.
        if (!HasValidServerSettings(account))
        {
            ShowAdvanced = true;
            StatusMessage = "Server settings are incomplete. Check IMAP and SMTP in Advanced settings.";
            return;
        }

        // The IsConnecting change runs OnIsConnectingChanged, which turns CanConnect and
        // CanConnectWithGoogle false for the length of the attempt.
        IsConnecting = true;
        IsConnected = false;
        StatusMessage = $"Checking inbox access for {account.Email}...";

        try
        {
            // IMAP is tried before SMTP, so a bad inbox login is reported without an SMTP attempt;
            // a throw from either goes to the catch with nothing saved.
            await _imap.ConnectAsync(account);   // validates IMAP credentials/endpoints
            StatusMessage = "Inbox connected. Checking send permissions...";
            await _smtp.TestConnectionAsync(account);  // validates SMTP credentials/endpoints
            IsConnected = true;
            StatusMessage = "Connected. Opening your mailbox...";

            // Save account credentials and initialise the database
            SaveAccount(account);
            _db.Initialize();

            Log.Information("Account setup complete for {Email}", account.Email);
            // Handlers run inside the try, so an exception thrown by one is caught below and shown
            // as a connection error.
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Account setup failed for {Email}", normalizedEmail);
            // Turns the exception text into provider-aware guidance rather than showing it raw.
            StatusMessage = FormatConnectionError(account, ex);
            IsConnected = false;
        }
        finally
        {
            // Cleared in finally so the buttons are enabled again after success and after any
            // exception.
            IsConnecting = false;
        }
    }

    [RelayCommand]
    private async Task SignInWithGoogleAsync()
    {
        // An empty or invalid address passes a null hint to SignInAsync.
        var emailHint = TryNormalizeEmail(Email, out var normalizedEmail, out _)
            ? normalizedEmail
            : null;

        IsConnecting = true;
        IsConnected = false;
        StatusMessage = "Opening Google sign-in...";

        try
        {
            var session = await _googleOAuth.SignInAsync(emailHint);
            // The form is filled before testing, so the view shows the Google address and Gmail
            // hosts even if the IMAP or SMTP check then fails.
            ApplyGoogleSession(session);

            var account = BuildGoogleAccount(session);
            StatusMessage = $"Checking inbox access for {account.Email}...";
            await _imap.ConnectAsync(account);
            StatusMessage = "Inbox connected. Checking send permissions...";
            await _smtp.TestConnectionAsync(account);

            SaveAccount(account);
            _db.Initialize();
            IsConnected = true;
            StatusMessage = "Connected with Google. Opening your mailbox...";
            Log.Information("Google mailbox setup complete for {Email}", account.Email);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Google sign-in failed for {EmailHint}", emailHint ?? "(no hint)");
            // Google failures show the raw exception message instead of going through
            // FormatConnectionError.
            StatusMessage = ex.Message;
            IsConnected = false;
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// ApplyDetectedSettings runs first so the final RefreshConnectState sees the new hosts and
    /// ports.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        ApplyDetectedSettings(value);
        OnPropertyChanged(nameof(ShowGoogleSignIn));
        OnPropertyChanged(nameof(CanConnectWithGoogle));
        RefreshConnectState();
    }

    partial void OnPasswordChanged(string value)
        => RefreshConnectState();

    partial void OnImapHostChanged(string value)
        => RefreshConnectState();

    partial void OnImapPortChanged(int value)
        => RefreshConnectState();

    partial void OnSmtpHostChanged(string value)
        => RefreshConnectState();

    partial void OnSmtpPortChanged(int value)
        => RefreshConnectState();

    partial void OnShowAdvancedChanged(bool value)
        => RefreshConnectState();

    /// <summary>
    /// CanConnectWithGoogle depends on IsConnecting, so it is raised here as well as in
    /// OnEmailChanged.
    /// </summary>
    partial void OnIsConnectingChanged(bool value)
    {
        RefreshConnectState();
        OnPropertyChanged(nameof(CanConnectWithGoogle));
    }

    /// <summary>Returns saved account or null if not configured.</summary>
    public EmailAccount? TryLoadSavedAccount()
    {
        // Reads the JSON that SaveAccount writes under the same key.
        var json = _settings.Get<string?>("account");
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Any exception from parsing or cloning is caught below and treated like a missing
        // setting, returning null.
        try
        {
            var account = JsonSerializer.Deserialize<EmailAccount>(json!);
            if (account is null)
                return null;

            // The stored form came from CloneForStorage, so it passes through CloneForRuntime
            // before being cached and returned.
            _savedAccount = EmailAccountProtector.CloneForRuntime(account);
            return _savedAccount;
        }
        catch { return null; }
    }

    public void LoadSavedAccountIntoView(EmailAccount account, bool prepareForAutoSignIn = false)
    {
        _savedAccount = account;
        // Setting Email fires OnEmailChanged, which fills in detected hosts; the lines below then
        // overwrite them with the account's stored values, so this order must be kept.
        Email = account.Email;
        // OAuth accounts leave the password field empty, so CanConnect depends on the saved Google
        // session.
        Password = account.UsesGoogleOAuth ? string.Empty : account.Password;
        ImapHost = account.ImapHost;
        ImapPort = account.ImapPort;
        SmtpHost = account.SmtpHost;
        SmtpPort = account.SmtpPort;
        UseSsl = account.UseSsl;
        ShowAdvanced = false;
        IsConnected = false;
        IsConnecting = false;
        StatusMessage = prepareForAutoSignIn ? "Signing you in automatically..." : string.Empty;
    }

    /// <summary>
    /// After a sign-out: the signed-out mailbox's cache is emptied and the page left blank, with no
    /// saved session that Connect could sign in with again.
    /// </summary>
    public void ClearSignedOutAccount()
    {
        _db.ClearMailboxCache();
        _savedAccount = null;
        // The Email change also clears the detected hosts and the provider text.
        Email = string.Empty;
        Password = string.Empty;
        ShowAdvanced = false;
        IsConnected = false;
    }

    private void ApplyDetectedSettings(string value)
    {
        // An invalid address empties both hosts, so HasServerSettings turns false and Connect
        // stays disabled; ports and UseSsl keep their last values.
        if (!TryNormalizeEmail(value, out var normalizedEmail, out _))
        {
            DetectedProvider = string.Empty;
            ProviderSummary = "Enter your email and Meridian will prepare secure IMAP/SMTP settings.";
            ConnectionPreview = "Automatic setup is ready for Gmail, Outlook, Yahoo, iCloud, Proton Bridge, and custom domains.";
            ImapHost = string.Empty;
            SmtpHost = string.Empty;
            return;
        }

        // The profile supplies the display text, and DetectProvider supplies the hosts, ports and
        // SSL flag; each assignment below fires its own change hook.
        var profile = EmailProviderProfile.FromEmail(normalizedEmail);
        var detected = EmailAccount.DetectProvider(normalizedEmail);
        ImapHost = detected.ImapHost;
        ImapPort = detected.ImapPort;
        SmtpHost = detected.SmtpHost;
        SmtpPort = detected.SmtpPort;
        UseSsl = detected.UseSsl;
        DetectedProvider = $"{profile.DisplayName} ready";
        ProviderSummary = profile.Summary;
        ConnectionPreview = BuildConnectionPreview(detected);
    }

    /// <summary>
    /// Typed values win over detected ones: a blank host or a port of zero or less falls back to
    /// the detected value, and hosts are trimmed. Auth fields are copied from _savedAccount only
    /// when its address matches; otherwise AuthMode is "Password" and the tokens are empty.
    /// </summary>
    private EmailAccount BuildAccount(string normalizedEmail)
    {
        var profile = EmailProviderProfile.FromEmail(normalizedEmail);
        var detected = EmailAccount.DetectProvider(normalizedEmail);
        var saved = _savedAccount is not null && string.Equals(_savedAccount.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)
            ? _savedAccount
            : null;

        return new EmailAccount
        {
            Email = normalizedEmail,
            Password = profile.NormalizeSecret(Password),
            ImapHost = string.IsNullOrWhiteSpace(ImapHost) ? detected.ImapHost : ImapHost.Trim(),
            ImapPort = ImapPort > 0 ? ImapPort : detected.ImapPort,
            SmtpHost = string.IsNullOrWhiteSpace(SmtpHost) ? detected.SmtpHost : SmtpHost.Trim(),
            SmtpPort = SmtpPort > 0 ? SmtpPort : detected.SmtpPort,
            UseSsl = UseSsl,
            DisplayName = normalizedEmail.Split('@')[0],
            AuthMode = saved?.AuthMode ?? "Password",
            AccessToken = saved?.AccessToken ?? string.Empty,
            RefreshToken = saved?.RefreshToken ?? string.Empty,
            AccessTokenExpiresAt = saved?.AccessTokenExpiresAt
        };
    }

    /// <summary>
    /// Uses fixed Gmail endpoints and an empty password. The address comes from the session, not
    /// from what was typed.
    /// </summary>
    private EmailAccount BuildGoogleAccount(GoogleOAuthSession session)
        => new()
        {
            Email = session.Email,
            DisplayName = session.Email.Split('@')[0],
            ImapHost = "imap.gmail.com",
            ImapPort = 993,
            SmtpHost = "smtp.gmail.com",
            SmtpPort = 587,
            UseSsl = true,
            Password = string.Empty,
            AuthMode = "GoogleOAuth",
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            AccessTokenExpiresAt = session.AccessTokenExpiresAt
        };

    /// <summary>
    /// _savedAccount keeps the runtime form, while only the CloneForStorage copy is serialized into
    /// the "account" setting that TryLoadSavedAccount reads back.
    /// </summary>
    private void SaveAccount(EmailAccount account)
    {
        _savedAccount = account;
        var protectedAccount = EmailAccountProtector.CloneForStorage(account);
        _settings.Set("account", JsonSerializer.Serialize(protectedAccount));
    }

    private EmailAccount? GetSavedGoogleAccount(string normalizedEmail)
    {
        if (_savedAccount is null ||
            !_savedAccount.UsesGoogleOAuth ||
            !string.Equals(_savedAccount.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return _savedAccount;
    }

    private void ApplyGoogleSession(GoogleOAuthSession session)
    {
        // Setting Email first runs ApplyDetectedSettings, and the assignments after it replace the
        // detected values with the Gmail endpoints and the Google wording.
        Email = session.Email;
        Password = string.Empty;
        ImapHost = "imap.gmail.com";
        ImapPort = 993;
        SmtpHost = "smtp.gmail.com";
        SmtpPort = 587;
        UseSsl = true;
        DetectedProvider = "Google Mail ready";
        ProviderSummary = "Secure Google sign-in is active for this mailbox. Meridian will reconnect using OAuth without asking for an app password.";
        ConnectionPreview = "Google OAuth · IMAP imap.gmail.com:993 · SMTP smtp.gmail.com:587 · TLS";
    }

    private void RefreshConnectState()
    {
        IsEmailValid = TryNormalizeEmail(Email, out _, out _);
        // The temporary account carries only the four host and port fields, so the same
        // HasValidServerSettings rule serves both this method and ConnectAsync.
        HasServerSettings = HasValidServerSettings(new EmailAccount
        {
            ImapHost = ImapHost,
            ImapPort = ImapPort,
            SmtpHost = SmtpHost,
            SmtpPort = SmtpPort
        });
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanConnectWithGoogle));
    }

    private static bool TryNormalizeEmail(string value, out string normalizedEmail, out string domain)
    {
        normalizedEmail = value.Trim();
        domain = string.Empty;

        if (!MailAddress.TryCreate(normalizedEmail, out var address))
            return false;

        normalizedEmail = address.Address.Trim();
        var atIndex = normalizedEmail.LastIndexOf('@');
        // Rejects an '@' in the first or last position, which would leave an empty local part or
        // domain.
        if (atIndex <= 0 || atIndex >= normalizedEmail.Length - 1)
            return false;

        domain = normalizedEmail[(atIndex + 1)..].ToLowerInvariant();
        return !string.IsNullOrWhiteSpace(domain) && domain.Contains('.');
    }

    private static bool IsGoogleAddress(string value)
        => TryNormalizeEmail(value, out _, out var domain)
            && domain is "gmail.com" or "googlemail.com";

    /// <summary>
    /// Checks only that values are present: hosts must not be blank and ports must be positive,
    /// with no upper bound on the port.
    /// </summary>
    private static bool HasValidServerSettings(EmailAccount account)
        => !string.IsNullOrWhiteSpace(account.ImapHost)
           && account.ImapPort > 0
           && !string.IsNullOrWhiteSpace(account.SmtpHost)
           && account.SmtpPort > 0;

    private static string BuildConnectionPreview(EmailAccount account)
    {
        if (account.UsesGoogleOAuth)
        {
            return $"Google OAuth · IMAP {account.ImapHost}:{account.ImapPort} · SMTP {account.SmtpHost}:{account.SmtpPort} · TLS";
        }

        // The flag changes only the label; the host and port text is the same either way.
        var mode = account.UseSsl ? "TLS" : "STARTTLS";
        return $"IMAP {account.ImapHost}:{account.ImapPort} · SMTP {account.SmtpHost}:{account.SmtpPort} · {mode}";
    }

    /// <summary>
    /// Checks run in order and the first match wins. OAuth accounts get only the token messages;
    /// for example, "invalid_grant" produces the expired-sign-in hint.
    /// </summary>
    private static string FormatConnectionError(EmailAccount account, Exception ex)
    {
        var message = ex.Message.Trim();
        var profile = EmailProviderProfile.FromEmail(account.Email);
        if (account.UsesGoogleOAuth)
        {
            if (message.Contains("revoked", StringComparison.OrdinalIgnoreCase)
                || message.Contains("expired", StringComparison.OrdinalIgnoreCase)
                || message.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase))
            {
                return "Google sign-in expired for this mailbox. Use Continue with Google again.";
            }

            return $"Google sign-in failed: {message}";
        }

        // Matches on the exception's class name, for example an AuthenticationException, as well
        // as on its message text.
        if (ex.GetType().Name.Contains("Authentication", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("authentication", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("credentials", StringComparison.OrdinalIgnoreCase))
        {
            return profile.BuildAuthenticationGuidance();
        }

        if (message.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("No such host", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("host", StringComparison.OrdinalIgnoreCase))
        {
            return "Could not reach the mail server. Open Advanced settings and check the IMAP/SMTP host names.";
        }

        // Reached only when no earlier check matched; for example, "Operation timed out" produces
        // the timeout hint naming the provider.
        if (message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
        {
            return $"Connection timed out while contacting {profile.DisplayName}. Check your internet connection and try again.";
        }

        return $"Connection failed: {message}";
    }
}
