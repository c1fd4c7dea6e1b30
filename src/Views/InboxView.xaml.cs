/*
 * Code-behind for a WPF inbox page. It connects the page to an InboxViewModel and an
 * AiChatViewModel, shows the selected message in a WebView2 control, and handles folder, category,
 * search, AI drawer, snooze and attachment actions. View-model changes to SelectedEmail or
 * IsLoadingEmail arrive through PropertyChanged and are queued on the Dispatcher, where they
 * switch between the list and reading panes and rebuild the message HTML. Message HTML goes
 * through ResolveInlineResources, which turns cid: references into data: URIs, then
 * NormalizeEmailBodyForDarkMode, which drops script blocks and rewrites inline colours, then
 * WrapEmailHtml, which adds a dark stylesheet shell. The _inboxSurfaceActive flag is set on Loaded
 * and cleared in teardown, and code checks it after awaits and before touching the WebView.
 * Attachments are written from their in-memory bytes into a per-message cache folder and opened
 * through the shell.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MeridianMail.Diagnostics;
using MeridianMail.Helpers;
using MeridianMail.Models;
using MeridianMail.ViewModels;

namespace MeridianMail.Views;

public partial class InboxView : Page
{
    /// <summary>
    /// Set once WebView2 setup has finished and its settings and navigation handlers are attached.
    /// While it is false, LoadEmailInWebView retries instead of navigating.
    /// </summary>
    private bool _webViewReady;
    /// <summary>
    /// True between Page_Loaded and TeardownInboxBindings. Async work and queued dispatcher actions
    /// check it, so they stop once the page has been unloaded.
    /// </summary>
    private bool _inboxSurfaceActive;
    /// <summary>
    /// Tracks the logical drawer state rather than its animation. HideAiDrawer's completion handler
    /// reads it so that a drawer reopened mid-animation is not collapsed.
    /// </summary>
    private bool _aiDrawerOpen;
    private bool _searchPanelVisible;
    /// <summary>
    /// Raised only while HideSearchPanel clears SearchQuery, so the TextChanged that the clear
    /// raises does not also restore the snapshot and reload.
    /// </summary>
    private bool _suppressSearchTextChanged;
    /// <summary>
    /// Owned by the most recent keystroke. CancelSearchDebounce cancels and disposes it before a
    /// new one replaces it, so at most one debounced search is pending.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;
    /// <summary>
    /// Used both as the drawer's target width and as the right margin given to the list and detail
    /// panels, so the drawer never covers them.
    /// </summary>
    private const double AiDrawerWidth = 410;
    private Button? _activeSidebarButton;
    /// <summary>
    /// List and status captured when the search panel opens. RestoreSearchSnapshot shows them again
    /// while the folder reloads.
    /// </summary>
    private List<EmailMessage> _searchSnapshot = [];
    private string _searchStatusSnapshot = string.Empty;
    /// <summary>
    /// Root of the per-message attachment folders, under the user's local application data.
    /// GetAttachmentCacheFolder adds a hashed subfolder for each message.
    /// </summary>
    private static readonly string AttachmentCacheRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeridianDesktop",
        "Attachments");
    /// <summary>
    /// Matches cid: references with or without angle brackets, which may also be written
    /// percent-encoded as %3C and %3E. Group "cid" stops before whitespace, a quote, an angle
    /// bracket, a closing parenthesis or the end. Example: src="cid:%3Cimg1@x%3E" captures
    /// "img1@x".
    /// </summary>
    private static readonly Regex CidReferenceRegex = new(@"cid:(?:%3C|<)?(?<cid>[^\s'""<>\)]+?)(?:%3E|>)?(?=[\s'""<>\)]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Removes whole &lt;script&gt;...&lt;/script&gt; blocks, attributes included, across line
    /// breaks. The match is lazy, so two blocks with text between them are removed separately and
    /// the text between them stays.
    /// </summary>
    private static readonly Regex ScriptTagRegex = new(@"<script\b[^>]*>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// The backreference to group "quote" ends the value at the same quote that opened it. A
    /// single-quoted style can therefore contain double quotes, for example a font-family list.
    /// </summary>
    private static readonly Regex StyleAttributeRegex = new(@"style\s*=\s*(?<quote>[""'])(?<style>.*?)\k<quote>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    // A semicolon ends a declaration unless it ends a character entity (&quot;) or sits inside
    // parentheses, as in url(data:image/png;base64,...).
    private static readonly Regex StyleDeclarationSeparatorRegex = new(@"(?<!&#?\w+);(?![^(]*\))", RegexOptions.Compiled);
    /// <summary>
    /// Takes a hex colour of 3, 6 or 8 digits, an rgb()/rgba() call, or any standalone word. Words
    /// that are not colour names, such as "solid", are rejected later by TryParseCssColor.
    /// </summary>
    private static readonly Regex ColorTokenRegex = new(@"(?<color>#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\b|rgba?\([^\)]*\)|\b[a-zA-Z]+\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Files that Windows runs rather than opens; an attachment's name is chosen by its sender.
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".msi", ".msp", ".cpl", ".hta", ".jar", ".js", ".jse",
        ".vbs", ".vbe", ".wsf", ".wsh", ".ps1", ".psm1", ".reg", ".lnk", ".url", ".scf", ".inf", ".msc",
        ".application", ".appref-ms"
    };
    /// <summary>
    /// Drives the AI drawer. The constructor binds AiSidePanel to it, and teardown closes its
    /// session.
    /// </summary>
    private AiChatViewModel? _aiChatViewModel;

    public InboxViewModel? ViewModel { get; private set; }

    /// <summary>
    /// Resolves both view models from the app's service provider and hooks their events.
    /// Page_Loaded hooks them again after removing them, so the page ends up with a single
    /// subscription.
    /// </summary>
    public InboxView()
    {
        InitializeComponent();
        // In the designer ViewModel stays null and no handlers are hooked. Handlers that use
        // ViewModel! depend on this constructor having run at runtime.
        if (DesignMode.IsActive) return;
        ViewModel = App.GetService<InboxViewModel>();
        DataContext = ViewModel;
        _aiChatViewModel = App.GetService<AiChatViewModel>();
        AiSidePanel.DataContext = _aiChatViewModel;
        // Auto-scrolls the drawer as chat messages are added, but only while the drawer is open.
        _aiChatViewModel.Messages.CollectionChanged += AiMessages_CollectionChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.ReconnectRequired += OnReconnectRequired;
    }

    /// <summary>
    /// Reacts only to SelectedEmail and IsLoadingEmail. IsLoadingEmail matters because the body can
    /// arrive after selection, and a change in it lets the reader swap the loading shell for the
    /// real body.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InboxViewModel.SelectedEmail) && e.PropertyName != nameof(InboxViewModel.IsLoadingEmail))
        {
            return;
        }

        // Layout and AI context depend only on which message is selected, so they update even
        // while the surface is inactive. WebView navigation waits for the check below.
        if (e.PropertyName == nameof(InboxViewModel.SelectedEmail))
        {
            // Queued rather than called, so it runs on the UI thread after the property change has
            // finished.
            Dispatcher.BeginInvoke(new Action(UpdateReadingLayout));
            if (_aiDrawerOpen)
            {
                Dispatcher.BeginInvoke(new Action(RefreshAiDrawerContext));
            }
        }
        // Never mutate EmailWebView until the inbox surface is active.
        if (!_inboxSurfaceActive)
        {
            return;
        }

        // Both tracked properties reach this point, so one selection that sets SelectedEmail and
        // then clears IsLoadingEmail queues two navigations. The later one shows the body once it
        // is present.
        Dispatcher.BeginInvoke(new Action(LoadEmailInWebView));
    }

    /// <summary>
    /// An async void Loaded handler runs the startup sequence: WebView setup, folders, emails, then
    /// UI state. Exceptions from the awaited commands are not caught here.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // In the designer, or if the view model could not be resolved, the page does no startup
        // work at all.
        if (DesignMode.IsActive || ViewModel is null) return;

        // Set before any await, so teardown during startup is seen by the checks after each await.
        _inboxSurfaceActive = true;
        DebugSessionLog.Write("InboxView.Page_Loaded", "entry", new { hash = GetHashCode() });
        // Unloaded detaches these handlers, so a page loaded again hooks them anew; removing
        // first keeps a single hook on the first load, when the constructor has hooked them.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.ReconnectRequired -= OnReconnectRequired;
        ViewModel.ReconnectRequired += OnReconnectRequired;
        if (_aiChatViewModel is not null)
        {
            _aiChatViewModel.Messages.CollectionChanged -= AiMessages_CollectionChanged;
            _aiChatViewModel.Messages.CollectionChanged += AiMessages_CollectionChanged;
        }

        // Unloaded can run while any of these awaits is pending and clear the flag. Each step
        // therefore rechecks it, so a page that has been left does not go on loading mail or
        // changing UI state.
        await InitializeWebViewAsync();
        if (!_inboxSurfaceActive) return;

        await ViewModel.LoadFoldersCommand.ExecuteAsync(null);
        if (!_inboxSurfaceActive) return;

        await ViewModel.LoadEmailsCommand.ExecuteAsync(null);
        if (!_inboxSurfaceActive) return;

        // After the first load the Inbox button and the All chip are shown as active, and the
        // search panel is collapsed.
        SetActiveSidebarButton(SidebarInbox);
        SetActiveCategoryChip(ChipAll);
        UpdateSearchPanelState(false);
        UpdateReadingLayout();
        // Margins are set directly without animation, so a drawer state left from an earlier visit
        // shows at once.
        UpdateAiDrawerSpacing(animate: false);
        ViewModel.ResumeMailboxBackgroundWorkIfNeeded();
        DebugSessionLog.Write("InboxView.Page_Loaded", "completed", new { hash = GetHashCode() });
    }

    /// <summary>
    /// Every unload leads to a full teardown. Page_Loaded rebuilds the hooks on the next visit.
    /// </summary>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        TeardownInboxBindings();
    }

    /// <summary>
    /// Clears the active flag first, so pending awaits and queued dispatcher actions stop. It then
    /// cancels the fetch, unhooks the events, closes the AI session and stops background checking.
    /// </summary>
    private void TeardownInboxBindings()
    {
        if (ViewModel is null) return;

        // Must come before the cancellation below. An awaited load that resumes afterwards checks
        // this flag and exits.
        _inboxSurfaceActive = false;
        DebugSessionLog.Write("InboxView.TeardownInboxBindings", "teardown", new { hash = GetHashCode() });

        ViewModel.CancelInFlightEmailFetch();
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.ReconnectRequired -= OnReconnectRequired;

        if (_aiChatViewModel is not null)
        {
            _aiChatViewModel.Messages.CollectionChanged -= AiMessages_CollectionChanged;
            // The AI session is closed on every unload, and only the handler is hooked again on
            // the next load.
            _aiChatViewModel.CloseSession();
        }

        ViewModel.StopBackgroundCheck();
    }

    /// <summary>
    /// Scrolls the drawer to its newest message. Changes made while the drawer is closed are
    /// ignored, and ShowAiDrawer scrolls to the end itself when the drawer opens.
    /// </summary>
    private void AiMessages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!_aiDrawerOpen)
        {
            return;
        }

        // Queued so the scroll happens after the collection change has been handled on the UI
        // thread.
        Dispatcher.BeginInvoke(new Action(() => AiDrawerScroller.ScrollToEnd()));
    }

    /// <summary>
    /// Creates the WebView2 core once, then configures it and attaches its navigation and popup
    /// filters. Failures are logged and leave _webViewReady false.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        // A page loaded again keeps its initialized WebView and the handlers attached below.
        if (_webViewReady) return;

        // Any exception during creation or configuration is caught below, so the Loaded sequence
        // goes on to load folders and emails anyway.
        try
        {
            // The colour the control paints where no page content is drawn. It is set before the
            // core is created.
            EmailWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 36, 40, 46);
            await EmailWebView.EnsureCoreWebView2Async();
            // If the page unloaded during creation, the settings and handlers below are not
            // attached and _webViewReady stays false. The next Loaded then runs this setup again.
            if (!_inboxSurfaceActive) return;

            // With scripts, script dialogs, dev tools and web messages off, message HTML renders
            // as static content. Script blocks are also removed from the HTML beforehand by
            // NormalizeEmailBodyForDarkMode.
            EmailWebView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            EmailWebView.CoreWebView2.Settings.IsScriptEnabled = false;
            EmailWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            EmailWebView.CoreWebView2.Settings.IsWebMessageEnabled = false;
            // Only about: and data: URIs may load inside the reader. Any other navigation is
            // cancelled first. A user-initiated http, https or mailto link is then handed to the
            // shell's default handler, and every other case is only logged.
            EmailWebView.CoreWebView2.NavigationStarting += (_, args) =>
            {
                if (args.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                    args.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                args.Cancel = true;
                // Navigations the user did not start, such as a meta refresh in the message, are
                // cancelled and never handed to the shell.
                if (!args.IsUserInitiated)
                {
                    Serilog.Log.Debug("Blocked non-user-initiated navigation from email body: {Uri}", args.Uri);
                    return;
                }

                if (!IsExternalLink(args.Uri))
                {
                    Serilog.Log.Debug("Blocked non-web link from email body: {Uri}", args.Uri);
                    return;
                }

                // With UseShellExecute, the URI opens in the system's registered handler: the
                // default browser for http and https, or the mail client for mailto.
                Process.Start(new ProcessStartInfo
                {
                    FileName = args.Uri,
                    UseShellExecute = true
                });
            };
            // Popup requests, such as target=_blank links, are marked handled so no WebView window
            // opens. They then pass the same user-initiated and scheme checks before going to the
            // shell.
            EmailWebView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (!args.IsUserInitiated)
                {
                    Serilog.Log.Debug("Blocked non-user-initiated popup from email body: {Uri}", args.Uri);
                    return;
                }

                if (!IsExternalLink(args.Uri))
                {
                    Serilog.Log.Debug("Blocked non-web link from email body: {Uri}", args.Uri);
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = args.Uri,
                    UseShellExecute = true
                });
            };

            // Set only after the handlers are attached, so LoadEmailInWebView never navigates a
            // core that lacks these filters.
            _webViewReady = true;
            Serilog.Log.Information("WebView2 initialized successfully");
        }
        catch (Exception ex)
        {
            // After a failure, each LoadEmailInWebView call falls back to
            // RetryLoadEmailInWebViewAsync, which gives up after ten tries.
            Serilog.Log.Error(ex, "WebView2 initialization failed");
            _webViewReady = false;
        }
    }

    /// <summary>
    /// Decides which link targets may leave the app. It accepts only absolute http, https and
    /// mailto URIs.
    /// </summary>
    private static bool IsExternalLink(string uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
               (parsed.Scheme == Uri.UriSchemeHttp ||
                parsed.Scheme == Uri.UriSchemeHttps ||
                parsed.Scheme == Uri.UriSchemeMailto);
    }

    /// <summary>
    /// Sidebar folder buttons carry their folder name in Tag. Buttons without a string Tag are
    /// ignored.
    /// </summary>
    private void SidebarFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        SetActiveSidebarButton(btn);
        // Maps the Tag to a server folder path. "Inbox" becomes "INBOX". A MailFolderType member
        // name is looked up among the loaded folders. Anything else passes through unchanged.
        // Example: a type name whose folder has Path "Archive/2" yields "Archive/2", and with no
        // folder of that type the Tag text is used.
        var serverPath = tag switch
        {
            "Inbox" => "INBOX",
            _ when Enum.TryParse<MailFolderType>(tag, out var folderType) =>
                ViewModel!.Folders.FirstOrDefault(f => f.FolderType == folderType)?.Path ?? tag,
            _ => tag
        };
        ViewModel!.ChangeFolderCommand.Execute(serverPath);
    }

    /// <summary>
    /// Restores the muted look of the previously active button before highlighting the new one, so
    /// only one sidebar button is highlighted at a time.
    /// </summary>
    private void SetActiveSidebarButton(Button btn)
    {
        // Null on the first call, when there is no earlier highlight to reset.
        if (_activeSidebarButton is not null)
        {
            _activeSidebarButton.Background = new SolidColorBrush(Colors.Transparent);
            if (_activeSidebarButton.Content is TextBlock prev)
                prev.Foreground = Application.Current.Resources["MeridianTextMutedBrush"] as Brush;
        }
        _activeSidebarButton = btn;
        btn.Background = Application.Current.Resources["MeridianSurfaceHoverBrush"] as Brush;
        if (btn.Content is TextBlock tb)
            tb.Foreground = Application.Current.Resources["MeridianAccentBrush"] as Brush;
    }

    private void CategoryAll_Click(object sender, RoutedEventArgs e)
    {
        SetActiveCategoryChip(ChipAll);
        ViewModel!.ChangeCategoryCommand.Execute(EmailCategory.All);
    }

    private void CategoryPrimary_Click(object sender, RoutedEventArgs e)
    {
        SetActiveCategoryChip(ChipPrimary);
        ViewModel!.ChangeCategoryCommand.Execute(EmailCategory.Primary);
    }

    private void CategoryUpdates_Click(object sender, RoutedEventArgs e)
    {
        SetActiveCategoryChip(ChipUpdates);
        ViewModel!.ChangeCategoryCommand.Execute(EmailCategory.Updates);
    }

    private void CategoryTransactions_Click(object sender, RoutedEventArgs e)
    {
        SetActiveCategoryChip(ChipTransactions);
        ViewModel!.ChangeCategoryCommand.Execute(EmailCategory.Transactions);
    }

    private void CategoryNewsletters_Click(object sender, RoutedEventArgs e)
    {
        SetActiveCategoryChip(ChipNewsletters);
        ViewModel!.ChangeCategoryCommand.Execute(EmailCategory.Newsletters);
    }

    /// <summary>
    /// Gives all five chips the normal style, then the active style to one. The casts throw if
    /// either style resource is missing or is not a Style.
    /// </summary>
    private void SetActiveCategoryChip(Button chip)
    {
        var normalStyle = (Style)Application.Current.Resources["CategoryChipButton"];
        var activeStyle = (Style)Application.Current.Resources["CategoryChipActive"];
        ChipAll.Style = normalStyle;
        ChipPrimary.Style = normalStyle;
        ChipUpdates.Style = normalStyle;
        ChipTransactions.Style = normalStyle;
        ChipNewsletters.Style = normalStyle;
        chip.Style = activeStyle;
    }

    /// <summary>
    /// Only the first newly added item is opened. A selection cleared with no added items, as
    /// BackToList_Click does, has no effect here.
    /// </summary>
    private void EmailList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The command is not awaited. Its SelectedEmail and IsLoadingEmail changes drive the
        // reader through OnViewModelPropertyChanged.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is EmailMessage email)
        {
            _ = ViewModel!.SelectEmailCommand.ExecuteAsync(email);
        }
    }

    /// <summary>
    /// Picks what the reader shows. A loading shell appears while the body is absent and still
    /// being fetched. Otherwise it shows processed HTML, encoded plain text, or a static shell when
    /// neither body exists.
    /// </summary>
    private void LoadEmailInWebView()
    {
        if (!_inboxSurfaceActive) return;

        if (ViewModel!.SelectedEmail is null)
        {
            Serilog.Log.Warning("LoadEmailInWebView: SelectedEmail is null");
            return;
        }

        // Before WebView setup finishes, the load is handed to a polling retry instead of being
        // dropped.
        if (!_webViewReady || EmailWebView.CoreWebView2 is null)
        {
            _ = RetryLoadEmailInWebViewAsync();
            return;
        }

        // Read once, so all the checks below use the same message even if selection changes
        // meanwhile.
        var email = ViewModel.SelectedEmail;
        var bodyHtml = email.BodyHtml;
        var bodyText = email.BodyText;

        // Both bodies empty while still fetching gives the "Refreshing message..." shell. When
        // IsLoadingEmail later becomes false, OnViewModelPropertyChanged runs this method again.
        if (string.IsNullOrWhiteSpace(bodyHtml) &&
            string.IsNullOrWhiteSpace(bodyText) &&
            ViewModel.IsLoadingEmail)
        {
            EmailWebView.CoreWebView2.NavigateToString(WrapEmailHtml(BuildLoadingEmailShell(email, isRefreshing: true)));
            return;
        }

        string html;
        // HTML wins over text when both exist. Inline images are resolved before the colour
        // rewrite, so the data: URIs pass through style processing untouched.
        if (!string.IsNullOrWhiteSpace(bodyHtml))
        {
            var resolvedBody = ResolveInlineResources(bodyHtml, email);
            var normalizedBody = NormalizeEmailBodyForDarkMode(resolvedBody);
            html = WrapEmailHtml(normalizedBody);
        }
        else if (!string.IsNullOrWhiteSpace(bodyText))
        {
            // The plain-text body is HTML-encoded inside <pre>, so characters such as < show
            // literally. The stylesheet's pre rule wraps long lines.
            html = WrapEmailHtml($"<pre>{WebUtility.HtmlEncode(bodyText)}</pre>");
        }
        else
        {
            // Neither body exists and no fetch is running, so only header and preview text are
            // shown, as "Opening message...".
            html = WrapEmailHtml(BuildLoadingEmailShell(email, isRefreshing: false));
        }

        Serilog.Log.Information("LoadEmailInWebView: NavigateToString with {Len} chars", html.Length);
        EmailWebView.CoreWebView2.NavigateToString(html);
    }

    /// <summary>
    /// Polls every 500 ms, up to ten times (about 5 s), for WebView setup to finish. On success it
    /// queues one LoadEmailInWebView. It stops early once the page is inactive.
    /// </summary>
    private async Task RetryLoadEmailInWebViewAsync()
    {
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(500);
            if (!_inboxSurfaceActive) return;
            if (_webViewReady && EmailWebView.CoreWebView2 is not null)
            {
                Dispatcher.BeginInvoke(new Action(LoadEmailInWebView));
                return;
            }
        }

        Serilog.Log.Warning("WebView2 still not ready after 5s");
    }

    /// <summary>
    /// Builds the placeholder card shown while a body is missing. Subject and preview fall back to
    /// fixed text when blank.
    /// </summary>
    private static string BuildLoadingEmailShell(EmailMessage email, bool isRefreshing)
    {
        // Every value from the message is HTML-encoded before interpolation, so a subject such as
        // "<b>Hi" shows as text.
        var safeSender = WebUtility.HtmlEncode(email.DisplaySender);
        var safeSubject = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(email.Subject) ? "(No Subject)" : email.Subject);
        var safePreview = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(email.PreviewText) ? "Opening message..." : email.PreviewText);
        var statusText = isRefreshing ? "Refreshing message..." : "Opening message...";
        var safeDate = WebUtility.HtmlEncode(email.DetailDate);

        return $"""
            <div style="display:flex;flex-direction:column;gap:18px;">
                <div style="display:flex;align-items:center;gap:12px;color:#C9D0DA;font-size:13px;">
                    <span style="display:inline-block;width:10px;height:10px;border-radius:50%;background:#2F8CFF;box-shadow:0 0 12px rgba(47,140,255,.65);"></span>
                    <span>{WebUtility.HtmlEncode(statusText)}</span>
                </div>
                <div style="display:flex;justify-content:space-between;gap:16px;align-items:flex-start;">
                    <div style="display:flex;flex-direction:column;gap:6px;">
                        <div style="font-size:14px;font-weight:600;color:#FFFFFF;">{safeSender}</div>
                        <div style="font-size:22px;font-weight:700;color:#F7F9FC;line-height:1.3;">{safeSubject}</div>
                    </div>
                    <div style="font-size:12px;color:#8C96A5;white-space:nowrap;">{safeDate}</div>
                </div>
                <div style="padding:18px 20px;border-radius:18px;background:rgba(255,255,255,0.03);border:1px solid rgba(255,255,255,0.06);color:#C9D0DA;line-height:1.7;">
                    {safePreview}
                </div>
            </div>
            """;
    }

    /// <summary>
    /// Replaces cid: references in the HTML with data: URIs built from the message's inline
    /// resources. It returns the input unchanged when there is no HTML, no resources, or no usable
    /// resource.
    /// </summary>
    private static string ResolveInlineResources(string htmlBody, EmailMessage email)
    {
        if (string.IsNullOrWhiteSpace(htmlBody))
        {
            return htmlBody;
        }

        if (email.InlineResources.Count == 0)
        {
            return htmlBody;
        }

        // Keys ignore case. If two resources normalise to the same Content-ID, the later one wins.
        var cidMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in email.InlineResources)
        {
            var data = resource.Data;
            // When bytes were not kept in memory, they are read from the cached LocalPath. A read
            // error skips only that resource.
            if (data is null || data.Length == 0)
            {
                if (!string.IsNullOrWhiteSpace(resource.LocalPath) && File.Exists(resource.LocalPath))
                {
                    try
                    {
                        data = File.ReadAllBytes(resource.LocalPath);
                        // The loaded bytes are stored back on the resource, so the next render of
                        // this message skips the disk read.
                        resource.Data = data;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Debug(ex, "Failed to load inline resource from cache path {Path}", resource.LocalPath);
                        continue;
                    }
                }
            }

            if (data is null || data.Length == 0)
            {
                continue;
            }

            // Content-IDs are stored with their angle brackets removed, so they match references
            // written either way.
            var normalizedCid = NormalizeContentId(resource.ContentId);
            if (string.IsNullOrWhiteSpace(normalizedCid))
            {
                continue;
            }

            var mime = string.IsNullOrWhiteSpace(resource.ContentType) ? "application/octet-stream" : resource.ContentType;
            // Example: ContentId "<logo@x>", ContentType "image/png" and bytes 1,2,3 give key
            // "logo@x" mapped to "data:image/png;base64,AQID". A missing type becomes
            // application/octet-stream.
            cidMap[normalizedCid] = $"data:{mime};base64,{Convert.ToBase64String(data)}";
        }

        if (cidMap.Count == 0)
        {
            return htmlBody;
        }

        // References are unescaped, then normalised the same way as the keys. A reference with no
        // matching resource is left as it was.
        return CidReferenceRegex.Replace(htmlBody, match =>
        {
            var rawCid = Uri.UnescapeDataString(match.Groups["cid"].Value);
            var normalizedCid = NormalizeContentId(rawCid);
            return cidMap.TryGetValue(normalizedCid, out var replacement) ? replacement : match.Value;
        });
    }

    /// <summary>
    /// Removes script blocks, then rewrites every quoted style attribute. A style whose
    /// declarations are all dropped is removed entirely, including the style= text.
    /// </summary>
    private static string NormalizeEmailBodyForDarkMode(string htmlBody)
    {
        if (string.IsNullOrWhiteSpace(htmlBody))
        {
            return htmlBody;
        }

        var sanitized = ScriptTagRegex.Replace(htmlBody, string.Empty);

        // Only inline style attributes are rewritten here. bgcolor attributes and stylesheet
        // blocks are left to the rules in WrapEmailHtml.
        return StyleAttributeRegex.Replace(sanitized, match =>
        {
            var quote = match.Groups["quote"].Value;
            var styleText = match.Groups["style"].Value;
            var normalizedStyle = NormalizeInlineStyle(styleText);
            // An empty result removes the attribute. A non-empty one keeps the original quote
            // character.
            return string.IsNullOrWhiteSpace(normalizedStyle)
                ? string.Empty
                : $"style={quote}{normalizedStyle}{quote}";
        });
    }

    /// <summary>
    /// Splits a style into declarations and drops any without a property or value. Dark text
    /// colours become light and light backgrounds become transparent. Output is rejoined as
    /// "property: value" pairs separated by "; ".
    /// </summary>
    private static string NormalizeInlineStyle(string styleText)
    {
        if (string.IsNullOrWhiteSpace(styleText))
        {
            return string.Empty;
        }

        // Example: "color:#333;background-color:#fff;font-size:12px" becomes "color: #E9EEF8
        // !important; background-color: transparent !important; font-size: 12px".
        var declarations = StyleDeclarationSeparatorRegex.Split(styleText).Select(d => d.Trim()).Where(d => d.Length > 0).ToArray();
        if (declarations.Length == 0)
        {
            return string.Empty;
        }

        var sanitized = new List<string>(declarations.Length);
        foreach (var declaration in declarations)
        {
            var separatorIndex = declaration.IndexOf(':');
            // A declaration with no colon, or one that starts with a colon, is dropped.
            if (separatorIndex <= 0)
            {
                continue;
            }

            var property = declaration[..separatorIndex].Trim();
            var value = declaration[(separatorIndex + 1)..].Trim();
            if (string.IsNullOrWhiteSpace(property) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Only color, background and background-color are rewritten. Other properties,
            // including border colours, pass through unchanged.
            if (property.Equals("color", StringComparison.OrdinalIgnoreCase) && ShouldForceLightText(value))
            {
                value = "#E9EEF8 !important";
            }
            else if ((property.Equals("background", StringComparison.OrdinalIgnoreCase) ||
                      property.Equals("background-color", StringComparison.OrdinalIgnoreCase)) &&
                     ShouldForceTransparentBackground(value))
            {
                value = "transparent !important";
            }

            sanitized.Add($"{property}: {value}");
        }

        // Declarations come back in their original order. The extra spacing the rejoin adds does
        // not change how the browser reads them.
        return string.Join("; ", sanitized);
    }

    /// <summary>
    /// True for colours dark enough to be hard to read on the dark theme. Unparsable values and
    /// very transparent colours are left alone.
    /// </summary>
    private static bool ShouldForceLightText(string cssValue)
    {
        if (!TryExtractColor(cssValue, out var red, out var green, out var blue, out var alpha))
        {
            return false;
        }

        // Colours more transparent than alpha 0.35 are kept as they are. Example: rgba(0,0,0,0.2)
        // is not rewritten.
        if (alpha < 0.35)
        {
            return false;
        }

        // Weights applied to raw 0–255 channel values with no gamma step. Example: gray
        // 128,128,128 gives 128, which is under 170 and forced light, while white gives 255 and is
        // kept.
        var luminance = (0.2126 * red) + (0.7152 * green) + (0.0722 * blue);
        return luminance < 170;
    }

    /// <summary>
    /// True for near-white backgrounds that would show as bright blocks on the dark theme.
    /// </summary>
    private static bool ShouldForceTransparentBackground(string cssValue)
    {
        if (!TryExtractColor(cssValue, out var red, out var green, out var blue, out var alpha))
        {
            return false;
        }

        if (alpha < 0.35)
        {
            return false;
        }

        // Example: #EEEEEE gives 238 and becomes transparent. #DDDDDD gives 221 and also becomes
        // transparent. #DCDCDC gives exactly 220, which does not pass the > test, so it is kept.
        var luminance = (0.2126 * red) + (0.7152 * green) + (0.0722 * blue);
        return luminance > 220;
    }

    /// <summary>
    /// Finds the first colour token in a CSS value and parses it. Values with gradients or url()
    /// are never treated as colours, so background images stay untouched.
    /// </summary>
    private static bool TryExtractColor(string cssValue, out byte red, out byte green, out byte blue, out double alpha)
    {
        red = green = blue = 0;
        alpha = 1;
        if (string.IsNullOrWhiteSpace(cssValue))
        {
            return false;
        }

        if (cssValue.Contains("gradient", StringComparison.OrdinalIgnoreCase) ||
            cssValue.Contains("url(", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // !important is removed before matching, so "#000 !important" still parses as black.
        var candidate = cssValue.Replace("!important", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        // Only the first token is tried. In "1px solid black" that token is "solid", which parses
        // to no colour, so the value is left unchanged.
        var colorMatch = ColorTokenRegex.Match(candidate);
        if (!colorMatch.Success)
        {
            return false;
        }

        var colorToken = colorMatch.Groups["color"].Value.Trim();
        if (string.IsNullOrWhiteSpace(colorToken))
        {
            return false;
        }

        // The out values come from the parser. On failure it resets them to black with alpha 1,
        // and callers ignore them.
        return TryParseCssColor(colorToken, out red, out green, out blue, out alpha);
    }

    /// <summary>
    /// Dispatches by form: hex, rgb/rgba, or one of six named colours. Any other name returns
    /// false, so the value is not rewritten.
    /// </summary>
    private static bool TryParseCssColor(string token, out byte red, out byte green, out byte blue, out double alpha)
    {
        red = green = blue = 0;
        alpha = 1;

        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        token = token.Trim();

        // The ordinal check works because the token regex only yields hex tokens with a literal
        // '#'.
        if (token.StartsWith("#", StringComparison.Ordinal))
        {
            return TryParseHexColor(token, out red, out green, out blue, out alpha);
        }

        if (token.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) ||
            token.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase))
        {
            return TryParseRgbColor(token, out red, out green, out blue, out alpha);
        }

        // Names are matched in lower case, so "Black" and "WHITE" are recognised. Every other CSS
        // colour name is left to the stylesheet in WrapEmailHtml.
        return token.ToLowerInvariant() switch
        {
            "black" => SetColor(0, 0, 0, out red, out green, out blue, out alpha),
            "dimgray" or "dimgrey" => SetColor(105, 105, 105, out red, out green, out blue, out alpha),
            "gray" or "grey" => SetColor(128, 128, 128, out red, out green, out blue, out alpha),
            "navy" => SetColor(0, 0, 128, out red, out green, out blue, out alpha),
            "darkblue" => SetColor(0, 0, 139, out red, out green, out blue, out alpha),
            "white" => SetColor(255, 255, 255, out red, out green, out blue, out alpha),
            _ => false
        };
    }

    /// <summary>
    /// Accepts 3, 6 or 8 hex digits. "#abc" expands each digit, giving AA BB CC. In the 8-digit
    /// form the last pair is read as alpha, as CSS does: "#FFFFFF80" gives white with alpha about
    /// 0.5. Any other length returns false.
    /// </summary>
    private static bool TryParseHexColor(string token, out byte red, out byte green, out byte blue, out double alpha)
    {
        red = green = blue = 0;
        alpha = 1;

        // All leading '#' characters are removed before the length test.
        var hex = token.TrimStart('#');
        if (hex.Length == 3)
        {
            if (!byte.TryParse(new string(hex[0], 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out red) ||
                !byte.TryParse(new string(hex[1], 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out green) ||
                !byte.TryParse(new string(hex[2], 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out blue))
            {
                return false;
            }

            return true;
        }

        // The 8-digit form reads alpha from the last pair. The first three pairs give red, green
        // and blue, just as in the 6-digit form.
        if (hex.Length == 6 || hex.Length == 8)
        {
            if (hex.Length == 8)
            {
                if (!byte.TryParse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var a))
                {
                    return false;
                }

                // Example: alpha byte 0x80 = 128 gives 128 / 255.0 ≈ 0.502.
                alpha = a / 255.0;
            }

            if (!byte.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out red) ||
                !byte.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out green) ||
                !byte.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out blue))
            {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses comma-separated rgb(r,g,b) or rgba(r,g,b,a). The channels must be whole numbers from
    /// 0 to 255, so values such as "50%" or "300" make it return false.
    /// </summary>
    private static bool TryParseRgbColor(string token, out byte red, out byte green, out byte blue, out double alpha)
    {
        red = green = blue = 0;
        alpha = 1;

        // Text between the first '(' and the last ')' is used. A missing or misplaced parenthesis
        // fails.
        var start = token.IndexOf('(');
        var end = token.LastIndexOf(')');
        if (start < 0 || end <= start)
        {
            return false;
        }

        // Empty segments are dropped, so "rgb(1,,2,3)" counts as three segments: 1, 2 and 3.
        var segments = token[(start + 1)..end].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Only three or four parts are accepted. A space-separated form such as "rgb(0 0 0)" forms
        // one part and fails.
        if (segments.Length is < 3 or > 4)
        {
            return false;
        }

        if (!byte.TryParse(segments[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out red) ||
            !byte.TryParse(segments[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out green) ||
            !byte.TryParse(segments[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out blue))
        {
            return false;
        }

        // An unreadable fourth part leaves the colour opaque instead of rejecting it.
        if (segments.Length == 4 &&
            !double.TryParse(segments[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out alpha))
        {
            alpha = 1;
        }

        // Example: "rgba(0,0,0,2)" is clamped to alpha 1, and "rgba(0,0,0,-1)" to 0.
        alpha = Math.Clamp(alpha, 0, 1);
        return true;
    }

    /// <summary>
    /// Fills the out values for a named colour, always opaque, and returns true, so it can serve as
    /// a switch-arm result.
    /// </summary>
    private static bool SetColor(byte r, byte g, byte b, out byte red, out byte green, out byte blue, out double alpha)
    {
        red = r;
        green = g;
        blue = b;
        alpha = 1;
        return true;
    }

    /// <summary>
    /// Trims whitespace, then removes one pair of surrounding angle brackets. Example: "
    /// &lt;a@b&gt; " becomes "a@b". A lone "&lt;&gt;" is kept as is, and null or blank input gives
    /// an empty string.
    /// </summary>
    private static string NormalizeContentId(string? contentId)
    {
        if (string.IsNullOrWhiteSpace(contentId))
        {
            return string.Empty;
        }

        var normalized = contentId.Trim();
        if (normalized.StartsWith('<') && normalized.EndsWith('>') && normalized.Length > 2)
        {
            normalized = normalized[1..^1];
        }

        return normalized.Trim();
    }

    /// <summary>
    /// Places the body in a fixed dark-theme page. A catch-all rule forces light text on every
    /// non-SVG element, links turn blue, and white bgcolor attributes plus some literal
    /// white-background and black-text style strings are overridden.
    /// </summary>
    private static string WrapEmailHtml(string body)
    {
        // The $$ raw string treats single braces as literal CSS. Only {{body}} is interpolated,
        // and it is inserted without encoding, so callers must pass HTML they have already
        // processed.
        return $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8">
            <meta name="color-scheme" content="dark">
            <style>
            :root { color-scheme: dark; }
            * { box-sizing: border-box; }
            html { background: #1B2028; margin: 0; }
            body {
                font-family: 'Segoe UI', sans-serif;
                font-size: 14px; line-height: 1.6;
                background: #1B2028;
                color: #EEF3FD;
                margin: 0; padding: 18px 20px;
                word-wrap: break-word;
            }
            .meridian-message {
                background: #232A34;
                color: #EEF3FD;
                border: 1px solid #303B4A;
                border-radius: 16px;
                min-height: calc(100vh - 36px);
                padding: 24px 28px;
                overflow: auto;
            }
            .meridian-message * { max-width: 100% !important; }
            .meridian-message :not(img):not(svg):not(path):not(circle):not(rect):not(line):not(polyline):not(polygon):not(stop) {
                color: #E9EEF8 !important;
            }
            .meridian-message a, .meridian-message a * {
                color: #71B1FF !important;
            }
            .meridian-message img { max-width: 100% !important; height: auto !important; }
            .meridian-message blockquote {
                border-left: 3px solid #3A4658;
                margin: 8px 0; padding-left: 12px; color: #C6D0E0 !important;
            }
            .meridian-message pre {
                white-space: pre-wrap;
                color: #EEF3FD !important;
                background-color: #1B2028;
                border-radius: 8px;
                padding: 10px;
            }
            .meridian-message table { max-width: 100% !important; border-collapse: collapse; background: transparent !important; }
            .meridian-message td, .meridian-message th { max-width: 100% !important; }
            .meridian-message [bgcolor='white'],
            .meridian-message [bgcolor='#ffffff'],
            .meridian-message [bgcolor='#fff'] {
                background-color: transparent !important;
            }
            .meridian-message [style*='background-color: white'],
            .meridian-message [style*='background-color:#fff'],
            .meridian-message [style*='background-color:#ffffff'],
            .meridian-message [style*='background-color: rgb(255, 255, 255)'],
            .meridian-message [style*='background: white'],
            .meridian-message [style*='background:#fff'],
            .meridian-message [style*='background:#ffffff'] {
                background-color: transparent !important;
            }
            .meridian-message [style*='color:black'],
            .meridian-message [style*='color: black'],
            .meridian-message [style*='color:#000'],
            .meridian-message [style*='color:#111'],
            .meridian-message [style*='color:rgb(0,0,0)'] {
                color: #E9EEF8 !important;
            }
            </style></head><body><main class="meridian-message">{{body}}</main></body></html>
            """;
    }

    /// <summary>
    /// Runs navigation on the UI thread and blocks the caller until it finishes. It prefers the
    /// main window's login route and falls back to this page's NavigationService.
    /// </summary>
    private void OnReconnectRequired(string message)
    {
        // If the page is not hosted in a navigation frame, NavigationService is null and the
        // fallback does nothing.
        Dispatcher.Invoke(() =>
        {
            if (Application.Current.MainWindow is MainWindow mw)
                mw.NavigateToLogin(message);
            else
                NavigationService?.Navigate(new AccountSetupView());
        });
    }

    /// <summary>
    /// Replaces default wheel scrolling with a fixed step of 18 pixels per notch on the sender or
    /// the first ScrollViewer inside it. Marking the event handled stops the default scroll as
    /// well.
    /// </summary>
    private void SmoothMouseWheel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject d) return;
        var viewer = d as ScrollViewer ?? FindDescendant<ScrollViewer>(d);
        if (viewer is null) return;

        // A standard notch reports Delta 120, so it moves 18 pixels. Example: Delta 120 at offset
        // 100 gives 82, and Delta -240 gives 136.
        var scrollDelta = e.Delta / 120.0 * 18;
        // Only the lower bound is clamped here, so wheeling up near the top stops at 0.
        var target = Math.Max(0, viewer.VerticalOffset - scrollDelta);

        viewer.ScrollToVerticalOffset(target);
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T in visual-tree order, or null
    /// if none exists.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed) return typed;
            var nested = FindDescendant<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Enter searches at once and cancels any pending debounce, so the same query is not sent
    /// twice. Escape closes the panel and restores the pre-search list.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CancelSearchDebounce();
            _ = ViewModel!.SearchCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            HideSearchPanel(resetSearch: true);
            e.Handled = true;
        }
    }

    private void Compose_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.Navigate(new ComposeView());
    }

    /// <summary>
    /// Clears selection in both the list control and the view model, and drops the AI summary.
    /// Clearing SelectedEmail also queues a layout update through OnViewModelPropertyChanged.
    /// </summary>
    private void BackToList_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        // Clearing the list selection raises SelectionChanged with no added items, which
        // EmailList_SelectionChanged ignores.
        EmailListView.SelectedItem = null;
        ViewModel.SelectedEmail = null;
        ViewModel.AiSummary = string.Empty;
        UpdateReadingLayout();
    }

    /// <summary>
    /// Reply, reply-all and forward open the compose page with a mode string and the selected
    /// message.
    /// </summary>
    private void Reply_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null) return;
        NavigationService.Navigate(new ComposeView("reply", ViewModel.SelectedEmail));
    }

    private void ReplyAll_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null) return;
        NavigationService.Navigate(new ComposeView("replyall", ViewModel.SelectedEmail));
    }

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null) return;
        NavigationService.Navigate(new ComposeView("forward", ViewModel.SelectedEmail));
    }

    /// <summary>
    /// Asks for confirmation, then awaits the delete command with the message that is selected at
    /// that moment.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null) return;
        var result = MessageBox.Show($"Move this email to trash?", "Delete Email",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result == MessageBoxResult.OK)
            await ViewModel.DeleteEmailCommand.ExecuteAsync(ViewModel.SelectedEmail);
    }

    private void CloseAiPanel_Click(object sender, RoutedEventArgs e)
    {
        ViewModel!.ClearAiResultCommand.Execute(null);
    }

    private void CopyAiPanel_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ViewModel!.AiSummary)) return;
        Clipboard.SetText(ViewModel.AiSummary);
        ViewModel.StatusMessage = "AI result copied";
    }

    /// <summary>
    /// Moves the list selection one item up. That raises SelectionChanged, which opens the message.
    /// At the first item nothing happens.
    /// </summary>
    private void PrevEmail_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null || ViewModel.Emails.Count == 0) return;
        // IndexOf returns -1 if the selected message is no longer in the list, for example after a
        // search or reload.
        var currentIndex = ViewModel.Emails.IndexOf(ViewModel.SelectedEmail);
        if (currentIndex > 0)
        {
            EmailListView.SelectedIndex = currentIndex - 1;
        }
    }

    /// <summary>
    /// Moves the list selection one item down. At the last item nothing happens.
    /// </summary>
    private void NextEmail_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null || ViewModel.Emails.Count == 0) return;
        var currentIndex = ViewModel.Emails.IndexOf(ViewModel.SelectedEmail);
        // If the selected message is missing from the list, the index is -1, so this selects the
        // first item.
        if (currentIndex < ViewModel.Emails.Count - 1)
        {
            EmailListView.SelectedIndex = currentIndex + 1;
        }
    }

    /// <summary>
    /// The snooze handlers pass the selected message and a duration as a tuple to the same command.
    /// </summary>
    private void Snooze1h_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is not null)
            ViewModel.SnoozeEmailCommand.Execute((ViewModel.SelectedEmail!, TimeSpan.FromHours(1)));
    }

    private void Snooze3h_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is not null)
            ViewModel.SnoozeEmailCommand.Execute((ViewModel.SelectedEmail!, TimeSpan.FromHours(3)));
    }

    private void SnoozeTomorrow_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is not null)
        {
            // Duration until 09:00 tomorrow, local time. Example: at 22:00 it is 11 hours, and at
            // 08:00 it is 25 hours.
            var untilTomorrow9am = DateTime.Today.AddDays(1).AddHours(9) - DateTime.Now;
            ViewModel.SnoozeEmailCommand.Execute((ViewModel.SelectedEmail!, untilTomorrow9am));
        }
    }

    private void SnoozeNextWeek_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is not null)
        {
            // DayOfWeek counts Sunday as 0 and Monday as 1, so the expression gives the days to
            // the next Monday. Example: Wednesday (3) gives (1-3+7)%7 = 5. On a Monday it gives 0,
            // and the line below turns that into 7.
            var daysUntilMonday = (1 - (int)DateTime.Today.DayOfWeek + 7) % 7;
            var nextMon = DateTime.Today.AddDays(daysUntilMonday == 0 ? 7 : daysUntilMonday);
            var snoozeUntil = nextMon.AddHours(9) - DateTime.Now;
            if (snoozeUntil.TotalHours < 1) snoozeUntil = TimeSpan.FromDays(7);
            ViewModel.SnoozeEmailCommand.Execute((ViewModel.SelectedEmail!, snoozeUntil));
        }
    }

    /// <summary>
    /// Moves the message to the folder typed as Spam. If none is loaded, it uses the literal path
    /// "Spam".
    /// </summary>
    private async void MarkSpam_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null) return;
        var spamPath = ViewModel.Folders.FirstOrDefault(f => f.FolderType == MailFolderType.Spam)?.Path ?? "Spam";
        await ViewModel.MoveEmailCommand.ExecuteAsync((ViewModel.SelectedEmail!, spamPath));
    }

    /// <summary>
    /// Flips auto-summary for the selected sender and reports the resulting state. It does nothing
    /// when there is no selection or no sender address.
    /// </summary>
    private void ToggleAutoSummarySender_Click(object sender, RoutedEventArgs e)
    {
        var fromAddress = ViewModel!.SelectedEmail?.FromAddress;
        if (string.IsNullOrWhiteSpace(fromAddress))
            return;

        var enabled = ViewModel.ToggleAutoSummarySender(fromAddress);
        ViewModel.StatusMessage = enabled
            ? $"Auto-summary enabled for {fromAddress}"
            : $"Auto-summary disabled for {fromAddress}";
    }

    /// <summary>
    /// Asks the page to print only once WebView setup has finished. Before that, the click does
    /// nothing.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_webViewReady && EmailWebView.CoreWebView2 is not null)
        {
            try { EmailWebView.CoreWebView2.ExecuteScriptAsync("window.print()"); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Print failed"); }
        }
    }

    private void CopySenderEmail_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel!.SelectedEmail is null) return;
        Clipboard.SetText(ViewModel.SelectedEmail.FromAddress);
        ViewModel.StatusMessage = "Email address copied";
    }

    /// <summary>
    /// Each attachment button carries its EmailAttachment in Tag. The attachment is cached if
    /// needed and then opened.
    /// </summary>
    private async void SaveAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: EmailAttachment att })
            return;

        await DownloadAndOpenAttachmentAsync(att, openAfterDownload: true);
    }

    /// <summary>
    /// Saves every attachment of the selected message one at a time without opening them. It
    /// reports one combined status, then opens the cache folder if at least one was saved.
    /// </summary>
    private async void SaveAllAttachments_Click(object sender, RoutedEventArgs e)
    {
        var attachments = ViewModel!.SelectedEmail?.Attachments;
        if (attachments is not { Count: > 0 })
        {
            ViewModel!.StatusMessage = "No attachments to download";
            return;
        }

        // Counts attachments that ended up on disk, whether newly written or already cached.
        var saved = 0;
        foreach (var att in attachments)
        {
            if (await DownloadAndOpenAttachmentAsync(att, openAfterDownload: false, updateStatus: false))
            {
                saved++;
            }
        }

        ViewModel!.StatusMessage = saved == attachments.Count
            ? $"Downloaded {saved} attachment(s)"
            : $"Downloaded {saved} of {attachments.Count} attachment(s)";

        // The folder path comes from the message selected now, the same one used when each file
        // was saved.
        if (saved > 0)
        {
            OpenPath(GetAttachmentCacheFolder());
        }
    }

    /// <summary>
    /// Uses three sources in order: the attachment's recorded LocalPath, an existing file in the
    /// per-message cache, or a fresh write from its in-memory bytes. It returns true if the file is
    /// on disk afterwards.
    /// </summary>
    private async Task<bool> DownloadAndOpenAttachmentAsync(EmailAttachment att, bool openAfterDownload, bool updateStatus = true)
    {
        // A recorded path that still exists wins, and the attachment is marked downloaded again
        // with its progress at 100.
        if (!string.IsNullOrWhiteSpace(att.LocalPath) && File.Exists(att.LocalPath))
        {
            MarkAttachmentDownloaded(att, att.LocalPath!);
            if (updateStatus) ViewModel!.StatusMessage = $"Opening {Path.GetFileName(att.LocalPath)}";
            if (openAfterDownload) OpenPath(att.LocalPath!);
            return true;
        }

        // The cache path depends on the selected message and the cleaned file name. Re-opening the
        // same attachment therefore finds the file written before.
        var targetPath = GetCachedAttachmentPath(att);
        if (File.Exists(targetPath))
        {
            MarkAttachmentDownloaded(att, targetPath);
            if (updateStatus) ViewModel!.StatusMessage = $"Opening {Path.GetFileName(targetPath)}";
            if (openAfterDownload) OpenPath(targetPath);
            return true;
        }

        var saved = await SaveAttachmentToPathAsync(att, targetPath, updateStatus);
        if (saved && openAfterDownload)
        {
            OpenPath(targetPath);
        }

        return saved;
    }

    /// <summary>
    /// Writes the attachment's bytes to a temporary ".download" file in 64 KiB chunks while
    /// updating progress, then moves it over the target. It returns false if there are no bytes or
    /// the write fails.
    /// </summary>
    private async Task<bool> SaveAttachmentToPathAsync(EmailAttachment att, string targetPath, bool updateStatus = true)
    {
        var data = att.Data;
        // No bytes means nothing can be written, so no file, folder or progress state is touched.
        if (data is null || data.Length == 0)
        {
            if (updateStatus) ViewModel!.StatusMessage = $"Attachment is not ready: {att.FileName}";
            return false;
        }

        // Writing to a separate file means an interrupted write never leaves a partial file under
        // the real name, which later calls would treat as cached.
        var tempPath = targetPath + ".download";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            if (File.Exists(tempPath)) File.Delete(tempPath);

            att.IsDownloading = true;
            att.IsDownloaded = false;
            att.DownloadProgress = 0;

            // The stream is closed before the move below, so the temporary file is no longer open
            // when it is renamed.
            await using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024, useAsync: true))
            {
                for (var offset = 0; offset < data.Length; offset += 64 * 1024)
                {
                    var count = Math.Min(64 * 1024, data.Length - offset);
                    await file.WriteAsync(data.AsMemory(offset, count));
                    // Progress is the share of bytes written. Example: 150 KiB (153,600 bytes) is
                    // written as 64, 64 and 22 KiB chunks, reporting about 42.7, 85.3 and then
                    // 100.
                    att.DownloadProgress = Math.Min(100, ((offset + count) * 100.0) / data.Length);
                }
            }

            // File.Move without overwrite fails if the target exists, so an existing file is
            // deleted first.
            if (File.Exists(targetPath)) File.Delete(targetPath);
            File.Move(tempPath, targetPath);
            MarkAttachmentDownloaded(att, targetPath);

            await Task.Delay(120);
            if (updateStatus) ViewModel!.StatusMessage = $"Downloaded {Path.GetFileName(targetPath)}";
            return true;
        }
        catch (Exception ex)
        {
            // The temporary file is removed on failure. The target file is not touched.
            TryDeleteTempAttachment(tempPath);
            Serilog.Log.Warning(ex, "Failed to save attachment {FileName}", att.FileName);
            if (updateStatus) ViewModel!.StatusMessage = $"Download failed: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on success and on failure, so the attachment never stays marked as downloading.
            att.IsDownloading = false;
        }
    }

    /// <summary>
    /// Best-effort cleanup. Any error while deleting is swallowed, because the original failure is
    /// already being reported.
    /// </summary>
    private static void TryDeleteTempAttachment(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Combines the per-message cache folder with the attachment's cleaned file name. Two
    /// attachments with the same name in one message resolve to the same path.
    /// </summary>
    private string GetCachedAttachmentPath(EmailAttachment att)
    {
        var safeName = SafeAttachmentFileName(att.FileName);
        return Path.Combine(GetAttachmentCacheFolder(), safeName);
    }

    /// <summary>
    /// The folder is chosen by the selected message, not by the attachment. With no selection,
    /// every attachment goes to the folder hashed from "unknown-email".
    /// </summary>
    private string GetAttachmentCacheFolder()
    {
        var email = ViewModel?.SelectedEmail;
        // Folder, UID, Message-ID and date ticks together identify the message, so the same file
        // name in different messages lands in different folders.
        var emailKey = email is null
            ? "unknown-email"
            : $"{email.Folder}|{email.Uid}|{email.MessageId}|{email.Date.UtcTicks}";
        // The key is hashed because it can contain characters that are invalid in folder names,
        // such as '|'.
        var folderName = ComputeShortHash(emailKey);
        return Path.Combine(AttachmentCacheRoot, folderName);
    }

    /// <summary>
    /// Returns the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 text, in lower
    /// case, so folder names are short and fixed in length.
    /// </summary>
    private static string ComputeShortHash(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Records where the file now is and marks it complete, which later opens use to skip
    /// rewriting.
    /// </summary>
    private static void MarkAttachmentDownloaded(EmailAttachment att, string targetPath)
    {
        att.LocalPath = targetPath;
        att.IsDownloaded = true;
        att.DownloadProgress = 100;
    }

    /// <summary>
    /// Opens a file or folder in its default shell handler. For extensions that run code it first
    /// asks for a Yes answer. Start failures are logged and shown in the status bar.
    /// </summary>
    private void OpenPath(string path)
    {
        // The extension check ignores case, so "invoice.EXE" also asks first. Folders and files
        // with no listed extension open without asking.
        if (ExecutableExtensions.Contains(Path.GetExtension(path)) &&
            MessageBox.Show($"{Path.GetFileName(path)} can run a program on this computer. Open it only if you trust the sender.\n\nOpen it anyway?",
                "Open Attachment", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to open attachment path {Path}", path);
            ViewModel!.StatusMessage = $"Could not open file: {ex.Message}";
        }
    }

    /// <summary>
    /// Reduces a sender-supplied name to a plain file name inside the cache folder. Directory parts
    /// are removed, invalid characters become '_', and a blank name becomes "attachment".
    /// </summary>
    private static string SafeAttachmentFileName(string fileName)
    {
        // Example: "..\\..\\run.bat" becomes "run.bat", so the file cannot land outside the cache
        // folder.
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "attachment";
        }

        // Example: "a:b?.txt" becomes "a_b_.txt". The resulting name can still carry an executable
        // extension, which OpenPath checks for.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return name;
    }

    /// <summary>
    /// Refreshes the drawer's mail context before it opens. If the drawer is already open, the
    /// click only focuses its input.
    /// </summary>
    private void AiCommand_Click(object sender, RoutedEventArgs e)
    {
        RefreshAiDrawerContext();
        if (!_aiDrawerOpen)
        {
            ShowAiDrawer();
            return;
        }

        AiDrawerInput.Focus();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        NavigationService.Navigate(new SettingsView());
    }

    /// <summary>
    /// Shows either the list or the reader, never both. The reader appears only while a message is
    /// selected.
    /// </summary>
    private void UpdateReadingLayout()
    {
        var showReadingPane = ViewModel?.SelectedEmail is not null;

        EmailListPanel.Visibility = showReadingPane ? Visibility.Collapsed : Visibility.Visible;
        EmailDetailPanel.Visibility = showReadingPane ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Gives the AI chat the selected message, the visible list and the current folder. It is
    /// called when the drawer opens and on each selection change while the drawer is open.
    /// </summary>
    private void RefreshAiDrawerContext()
    {
        if (_aiChatViewModel is null || ViewModel is null)
        {
            return;
        }

        _aiChatViewModel.SetMailContext(ViewModel.SelectedEmail, ViewModel.Emails, ViewModel.CurrentFolder);
    }

    /// <summary>
    /// Opens the drawer by animating width to 410 and opacity to 1 while the content margins slide
    /// over. Focus and scrolling are queued until after this layout pass.
    /// </summary>
    private void ShowAiDrawer()
    {
        _aiDrawerOpen = true;
        AiSidePanel.Visibility = Visibility.Visible;
        // Clearing earlier animations removes their held values, so the local Width below takes
        // effect and the new animation starts from it.
        AiSidePanel.BeginAnimation(FrameworkElement.WidthProperty, null);
        AiSidePanel.BeginAnimation(UIElement.OpacityProperty, null);
        // Starts the width animation from zero when the panel has no real width yet.
        if (AiSidePanel.Width < 1)
        {
            AiSidePanel.Width = 0;
        }

        // The margins animate together with the drawer, so the list and the reader shrink as it
        // slides in.
        UpdateAiDrawerSpacing(animate: true);
        AnimateDouble(AiSidePanel, FrameworkElement.WidthProperty, AiDrawerWidth);
        AnimateDouble(AiSidePanel, UIElement.OpacityProperty, 1);
        // Queued so the input can take focus and the scroll reaches the end after the panel
        // becomes visible and is laid out.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AiDrawerInput.Focus();
            AiDrawerScroller.ScrollToEnd();
        }));
    }

    private void CloseAiDrawer_Click(object sender, RoutedEventArgs e)
    {
        HideAiDrawer();
    }

    /// <summary>
    /// Animates width and opacity to zero, then collapses the panel when the width animation
    /// completes. Calling it while the drawer is closed does nothing.
    /// </summary>
    private void HideAiDrawer()
    {
        if (!_aiDrawerOpen)
        {
            return;
        }

        // Cleared before the margins update, so UpdateAiDrawerSpacing animates them back to zero.
        _aiDrawerOpen = false;
        UpdateAiDrawerSpacing(animate: true);
        var animation = CreateDoubleAnimation(0);
        // If the drawer was reopened before this animation finished, the flag is true again and
        // the panel stays visible.
        animation.Completed += (_, _) =>
        {
            if (!_aiDrawerOpen)
            {
                AiSidePanel.Visibility = Visibility.Collapsed;
            }
        };
        AiSidePanel.BeginAnimation(FrameworkElement.WidthProperty, animation);
        AnimateDouble(AiSidePanel, UIElement.OpacityProperty, 0);
    }

    /// <summary>
    /// Enter sends the drawer input unless a reply is still streaming. In that case, and for any
    /// other key, the key behaves normally.
    /// </summary>
    private void AiDrawerInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _aiChatViewModel is null || _aiChatViewModel.IsStreaming)
        {
            return;
        }

        _ = _aiChatViewModel.SendMessageCommand.ExecuteAsync(null);
        e.Handled = true;
    }

    /// <summary>
    /// Reserves drawer width on the right of both content panels while the drawer is open, and
    /// removes it when closed.
    /// </summary>
    private void UpdateAiDrawerSpacing(bool animate)
    {
        var rightMargin = _aiDrawerOpen ? AiDrawerWidth : 0;
        SetRightMargin(EmailListPanel, rightMargin, animate);
        SetRightMargin(EmailDetailPanel, rightMargin, animate);
    }

    /// <summary>
    /// Sets an element's margin to have only a right-hand gap. Without animation, any running
    /// margin animation is removed first.
    /// </summary>
    private static void SetRightMargin(FrameworkElement element, double right, bool animate)
    {
        var target = new Thickness(0, 0, right, 0);
        if (!animate)
        {
            // An active animation would otherwise keep overriding the local Margin set on the next
            // line.
            element.BeginAnimation(FrameworkElement.MarginProperty, null);
            element.Margin = target;
            return;
        }

        // Animates from the current margin over 180 ms with ease-out, matching the drawer's width
        // animation.
        element.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(element.Margin, target, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Starts a 180 ms ease-out animation of any double property toward the given value.
    /// </summary>
    private static void AnimateDouble(UIElement target, DependencyProperty property, double to)
    {
        target.BeginAnimation(property, CreateDoubleAnimation(to));
    }

    /// <summary>
    /// No From value is set, so each animation starts at the property's current value, including a
    /// value held by an earlier animation.
    /// </summary>
    private static DoubleAnimation CreateDoubleAnimation(double to)
    {
        return new DoubleAnimation(to, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
    }

    /// <summary>
    /// Opens the button's own context menu on a normal click, placed against the button.
    /// </summary>
    private void OpenContextMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null) return;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Each AI button starts its command without awaiting it. Results and errors are handled inside
    /// the view model commands.
    /// </summary>
    private void AiSummarize_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.SummarizeCommand.ExecuteAsync(null);
    private void AiSmartReply_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.GenerateSmartRepliesCommand.ExecuteAsync(null);
    private void AiTone_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.AnalyzeToneCommand.ExecuteAsync(null);
    private void AiActions_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.ExtractActionsCommand.ExecuteAsync(null);

    /// <summary>
    /// Each translate button passes the target language name as the command parameter.
    /// </summary>
    private void TranslateArabic_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.TranslateCommand.ExecuteAsync("Arabic");
    private void TranslateEnglish_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.TranslateCommand.ExecuteAsync("English");
    private void TranslateFrench_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.TranslateCommand.ExecuteAsync("French");
    private void TranslateSpanish_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.TranslateCommand.ExecuteAsync("Spanish");
    private void TranslateGerman_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.TranslateCommand.ExecuteAsync("German");
    private void TranslateChinese_Click(object sender, RoutedEventArgs e) => _ = ViewModel!.TranslateCommand.ExecuteAsync("Chinese");

    /// <summary>
    /// Live search while the panel is open. An empty or whitespace query restores the list captured
    /// when the panel opened, and reloads the folder, instead of searching. Any other text restarts the debounce, so typing
    /// "inv" fires one search about 220 ms after the last key, not three.
    /// </summary>
    private void InboxSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_searchPanelVisible || _suppressSearchTextChanged)
        {
            return;
        }

        if (ViewModel is null)
        {
            return;
        }

        // The query text is read from the view model's SearchQuery rather than from the box
        // itself.
        var trimmed = (ViewModel.SearchQuery ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            CancelSearchDebounce();
            RestoreSearchSnapshot();
            return;
        }

        // Each keystroke replaces the pending debounce with a new token, so only the last one
        // within 220 ms goes on to search.
        CancelSearchDebounce();
        _searchDebounceCts = new CancellationTokenSource();
        var token = _searchDebounceCts.Token;
        _ = DebouncedSearchAsync(token);
    }

    /// <summary>
    /// Toggles the search panel. Opening it first captures the current list and status, so closing
    /// it can restore them.
    /// </summary>
    private void SearchToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_searchPanelVisible)
        {
            HideSearchPanel(resetSearch: true);
            return;
        }
        // The snapshot is taken before any search can replace ViewModel.Emails.
        CaptureSearchSnapshot();
        _searchPanelVisible = true;
        UpdateSearchPanelState(focusInput: true);
    }

    /// <summary>
    /// Closes the panel and cancels any pending search. With resetSearch set, it also clears the
    /// query and restores the pre-search list, which then reloads the folder.
    /// </summary>
    private void HideSearchPanel(bool resetSearch)
    {
        _searchPanelVisible = false;
        CancelSearchDebounce();
        if (resetSearch && ViewModel is not null)
        {
            // Set only while SearchQuery is cleared. The restore then runs once, on the next line,
            // rather than also from TextChanged.
            _suppressSearchTextChanged = true;
            ViewModel.SearchQuery = string.Empty;
            _suppressSearchTextChanged = false;
            RestoreSearchSnapshot();
        }

        UpdateSearchPanelState(focusInput: false);
    }

    /// <summary>
    /// Waits 220 ms, then searches only if the panel is still open and the query is still
    /// non-blank. Either could have changed during the wait.
    /// </summary>
    private async Task DebouncedSearchAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(220, token);
            token.ThrowIfCancellationRequested();
            // Covers Escape, closing the panel and clearing the text during the delay. In each
            // case no search is sent.
            if (!_searchPanelVisible || ViewModel is null || string.IsNullOrWhiteSpace(ViewModel.SearchQuery))
            {
                return;
            }

            await ViewModel.SearchCommand.ExecuteAsync(null);
        }
        catch (OperationCanceledException)
        {
            // Expected while the user is still typing.
        }
    }

    /// <summary>
    /// Cancels and disposes the pending debounce token, if any, and clears the field. Calling it
    /// with no pending search does nothing.
    /// </summary>
    private void CancelSearchDebounce()
    {
        try
        {
            _searchDebounceCts?.Cancel();
        }
        catch
        {
            // Ignore cancellation races.
        }

        // Disposed right after cancelling. The running DebouncedSearchAsync holds only the token,
        // which has already been cancelled.
        _searchDebounceCts?.Dispose();
        _searchDebounceCts = null;
    }

    /// <summary>
    /// Copies the current list and status before search replaces ViewModel.Emails.
    /// RestoreSearchSnapshot can then bring back the pre-search view at once, until the folder
    /// has reloaded.
    /// </summary>
    private void CaptureSearchSnapshot()
    {
        if (ViewModel is null)
        {
            return;
        }

        _searchSnapshot = ViewModel.Emails.ToList();
        _searchStatusSnapshot = ViewModel.StatusMessage;
    }

    /// <summary>
    /// Puts back the captured list and status at once, then starts a reload of the current folder.
    /// The snapshot is shown only until the reload replaces it.
    /// </summary>
    private void RestoreSearchSnapshot()
    {
        if (ViewModel is null)
        {
            return;
        }

        // A new collection is assigned rather than the old one being refilled, so the captured
        // list is unaffected by later changes.
        ViewModel.Emails = new ObservableCollection<EmailMessage>(_searchSnapshot);
        if (!string.IsNullOrWhiteSpace(_searchStatusSnapshot))
        {
            ViewModel.StatusMessage = _searchStatusSnapshot;
        }

        // The folder may have changed or received mail while the panel was open, so the current
        // folder is then reloaded in place of the captured list.
        _ = ViewModel.LoadEmailsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Shows or hides the search panel and highlights the toggle button to match
    /// _searchPanelVisible. When asked, it focuses the search box with its text selected.
    /// </summary>
    private void UpdateSearchPanelState(bool focusInput)
    {
        // Does nothing when the named elements are not available.
        if (SearchPanel is null || SearchToggleButton is null)
        {
            return;
        }

        SearchPanel.Visibility = _searchPanelVisible ? Visibility.Visible : Visibility.Collapsed;
        SearchToggleButton.Background = _searchPanelVisible
            ? Application.Current.Resources["MeridianSurfaceHoverBrush"] as Brush
            : Brushes.Transparent;

        if (!_searchPanelVisible)
        {
            return;
        }

        if (!focusInput || InboxSearchBox is null)
        {
            return;
        }

        // Queued so the box gets focus and selects its text after the panel has become visible.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            InboxSearchBox.Focus();
            InboxSearchBox.SelectAll();
        }));
    }
}
