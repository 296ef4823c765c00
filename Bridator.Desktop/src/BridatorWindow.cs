/*
 * Runs the app's main window together with its tray icon. Without a session the window shows the
 * sign-in scene and a looping background video; with a session it swaps in a WebView2, gives it
 * the session as a cookie and navigates it on the site. Opening the window also starts a notice
 * stream from the API, and each notice becomes a Windows toast, or a tray balloon when toasts
 * fail; activating a toast reopens the window on the linked page. Minimizing or closing hides the
 * window to the tray and drops the browser. ResetSession clears the session, its saved copy, the
 * cookie, the browser and the shown notices.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Icon = System.Drawing.Icon;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ProfessionalColorTable = System.Windows.Forms.ProfessionalColorTable;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripProfessionalRenderer = System.Windows.Forms.ToolStripProfessionalRenderer;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace Bridator.Desktop;

public partial class BridatorWindow : Window
{
    private readonly DesktopProfile profile;
    private readonly BridatorApi api;
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu;
    private readonly Icon icon;
    private readonly ToolStripMenuItem signOut;
    /// <summary>
    /// Add gives each notice a token that goes into the toast argument, and Resolve maps the
    /// activated argument back to a page path; Clear forgets them on sign-out.
    /// </summary>
    private readonly NoticeLinks noticeLinks = new();
    /// <summary>
    /// The first tick fires after 8 seconds, and the Tick handler then raises the interval to 6
    /// hours, so automatic checks run once soon after start and then every six hours.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer updateTimer = new()
    {
        Interval = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Null while the sign-in scene is shown. After each await, code compares it with its own view
    /// to notice that the browser was disposed or replaced in the meantime.
    /// </summary>
    private Microsoft.Web.WebView2.Wpf.WebView2? browser;
    /// <summary>
    /// Marks the current notice stream; stream callbacks compare it with their own source, so a
    /// stale stream neither shows notices nor resets the session.
    /// </summary>
    private CancellationTokenSource? noticeLifetime;
    private CancellationTokenSource? signInLifetime;
    /// <summary>
    /// Page requested through Open or a toast, used up by the next navigation; lastPage remembers
    /// the last non-API page so a recreated browser resumes there.
    /// </summary>
    private Uri? pendingPage;
    private Uri? lastPage;
    private UpdateWindow? updates;
    /// <summary>
    /// False when subscribing to toast activation threw; ShowNotice then uses balloon tips and
    /// ClearNotices skips the toast history.
    /// </summary>
    private bool toastRegistered;
    private bool released;
    /// <summary>
    /// Cached location of the extracted video, so the resource is copied out at most once per
    /// window after a success.
    /// </summary>
    private Uri? filmSource;

    internal bool IsExiting { get; private set; }

    internal BridatorWindow(DesktopProfile profile)
    {
        this.profile = profile;
        // The saved session decides at startup whether Open goes on to the dashboard or stays on
        // the sign-in scene.
        api = new(profile.Origin) { Session = profile.Read() };
        InitializeComponent();
        SignInScene.Loaded += (_, _) => UpdateFilm();
        SignInScene.IsVisibleChanged += (_, _) => UpdateFilm();
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && !IsExiting)
                HideToTray();
            UpdateFilm();
        };
        // Opacity starts at 0 and rises only once the media really opened, so a failed or cleared
        // source leaves the video hidden.
        SignInFilm.MediaOpened += (_, _) =>
        {
            if (SignInFilm.Source is not null)
                SignInFilm.Opacity = 1;
        };
        SignInFilm.MediaFailed += (_, _) => SignInFilm.Opacity = 0;
        // Loops the video by rewinding; a source cleared by UpdateFilm stops the loop.
        SignInFilm.MediaEnded += (_, _) =>
        {
            if (SignInFilm.Source is null)
                return;
            SignInFilm.Position = TimeSpan.Zero;
            SignInFilm.Play();
        };
        using var iconStream = Application.GetResourceStream(new Uri("Bridator.ico", UriKind.Relative)).Stream;
        icon = new(iconStream);
        menu = new();
        // In high contrast the custom dark colours are skipped, so the system colours stay in
        // effect.
        if (!SystemParameters.HighContrast)
        {
            menu.Renderer = new ToolStripProfessionalRenderer(new TrayColors()) { RoundedEdges = false };
            menu.ForeColor = System.Drawing.Color.FromArgb(245, 245, 245);
            menu.ShowImageMargin = false;
        }
        menu.Items.Add("Открыть Bridator", null, (_, _) => Open());
        menu.Items.Add("Проверить обновления", null, (_, _) => CheckUpdates(false));
        updateTimer.Tick += (_, _) =>
        {
            updateTimer.Interval = TimeSpan.FromHours(6);
            CheckUpdates(true);
        };
        // Without this, automatic checks never run; the menu item still checks on demand.
        if (DesktopUpdates.Enabled)
            updateTimer.Start();
        signOut = new("Выйти из аккаунта", null, async (_, _) => await SignOutAsync());
        menu.Items.Add(signOut);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Закрыть приложение", null, (_, _) => ExitApp());
        tray = new()
        {
            Icon = icon,
            Text = "Bridator",
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => Open();
        // Subscribing can throw where toast activation is unavailable; any failure routes notices
        // to the balloon fallback.
        try
        {
            ToastNotificationManagerCompat.OnActivated += ActivateNotice;
            toastRegistered = true;
        }
        catch (Exception)
        {
            toastRegistered = false;
        }
        signOut.Enabled = api.Session is not null;
    }

    private void UpdateFilm()
    {
        // Loaded, visibility and state events can fire before the scene is loaded; the video waits
        // for that.
        if (!SignInScene.IsLoaded)
            return;
        // Plays only when the scene is visible, the window is not minimized, Windows allows
        // client-area animation and high contrast is off.
        var playing = SignInScene.IsVisible
            && WindowState != WindowState.Minimized
            && SystemParameters.ClientAreaAnimation
            && !SystemParameters.HighContrast;
        if (!playing)
        {
            // Stopping closes the media and clears Source so the file is released; MediaOpened and
            // MediaEnded check Source and do nothing after this.
            if (SignInFilm.Source is null)
                return;
            SignInFilm.Opacity = 0;
            SignInFilm.Close();
            SignInFilm.Source = null;
            return;
        }
        if (SignInFilm.Source is not null)
            return;
        try
        {
            if (filmSource is null)
            {
                using var film = typeof(BridatorWindow).Assembly.GetManifestResourceStream("Bridator.Desktop.SignInFilm");
                if (film is null)
                    return;
                Directory.CreateDirectory(profile.MediaFolder);
                // The tag is the first 16 hex characters of the SHA-256 of the embedded video, so
                // different video bytes get a different file name. Hashing reads the stream to its
                // end, hence the rewind before copying.
                var tag = Convert.ToHexString(SHA256.HashData(film))[..16];
                film.Position = 0;
                var path = Path.Combine(profile.MediaFolder, "sign-in-" + tag + ".mp4");
                // An existing file of the same length is reused; a missing one or a length
                // mismatch rewrites it.
                if (!File.Exists(path) || new FileInfo(path).Length != film.Length)
                {
                    using var copy = File.Create(path);
                    film.CopyTo(copy);
                }
                filmSource = new(path);
            }
            SignInFilm.Source = filmSource;
            SignInFilm.Play();
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException)
        {
            // filmSource stays null on these errors, so the next call tries the extraction again.
            SignInFilm.Opacity = 0;
        }
    }

    internal void Open(Uri? page = null)
    {
        if (IsExiting)
            return;
        // Calling without a page keeps an earlier request instead of dropping it.
        pendingPage = page ?? pendingPage;
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Without a session the window just shows the sign-in scene; with one it starts the notice
        // stream, which does nothing if one is running, and shows the dashboard.
        if (api.Session is null)
            return;
        StartNotices();
        _ = ShowDashboardAsync();
    }

    private async Task ShowDashboardAsync()
    {
        if (!IsVisible || IsExiting || api.Session is not { } session)
            return;
        if (browser is not null)
        {
            // While the core is still initializing, pendingPage is left set and the first
            // navigation below picks it up.
            if (pendingPage is not null && browser.CoreWebView2 is {} ready)
            {
                ready.Navigate(pendingPage.AbsoluteUri);
                pendingPage = null;
            }
            return;
        }
        var view = new Microsoft.Web.WebView2.Wpf.WebView2();
        browser = view;
        // The view is added before the awaits so the sign-in scene hides at once; the identity
        // checks after each await stop a view disposed meanwhile by hiding or sign-out.
        Status.Visibility = Visibility.Collapsed;
        SignInScene.Visibility = Visibility.Collapsed;
        Root.Children.Add(view);
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                profile.BrowserFolder);
            if (browser != view)
                return;
            await view.EnsureCoreWebView2Async(environment);
            if (browser != view)
                return;
            var web = view.CoreWebView2;
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.IsWebMessageEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            // The page cannot get web notification permission; notices reach the user only through
            // the app's own stream.
            web.PermissionRequested += (_, args) =>
            {
                if (args.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    args.State = CoreWebView2PermissionState.Deny;
            };
            web.NavigationStarting += (_, args) =>
            {
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)
                    && IsInternal(target)
                    && target.AbsolutePath is not "/api/auth/steam" and not "/login")
                {
                    if (!target.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal))
                        lastPage = target;
                    return;
                }
                // Anything else is cancelled; an outside link opens in the default handler only
                // when the user started it.
                args.Cancel = true;
                if (target is null)
                    return;
                if (IsInternal(target))
                {
                    if (api.Session is not null)
                        ResetSession();
                }
                else if (args.IsUserInitiated)
                {
                    TryOpenExternal(target);
                }
            };
            web.NewWindowRequested += (_, args) =>
            {
                // Pop-ups never open in a new window: user-started internal targets load in this
                // view, others go to TryOpenExternal.
                args.Handled = true;
                if (args.IsUserInitiated
                    && Uri.TryCreate(args.Uri, UriKind.Absolute, out var target))
                {
                    if (IsInternal(target))
                        web.Navigate(target.AbsoluteUri);
                    else
                        TryOpenExternal(target);
                }
            };
            web.WebResourceResponseReceived += (_, args) =>
            {
                // A 204 answer to a POST on /api/auth/logout means the page itself signed out; the
                // reset is queued on the dispatcher and runs only if this view is still the
                // browser.
                if (args.Request.Method == "POST"
                    && args.Response.StatusCode == 204
                    && Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var request)
                    && IsInternal(request)
                    && request.AbsolutePath == "/api/auth/logout")
                {
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        if (browser == view)
                            ResetSession();
                    });
                }
            };
            web.NavigationCompleted += (_, args) =>
            {
                // Cancelled navigations, such as those refused above, are not treated as
                // connection failures.
                if (!args.IsSuccess
                    && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                    && browser == view)
                {
                    DisposeBrowser();
                    DisplayStatus("Не удалось открыть Bridator. Проверьте соединение.");
                }
            };
            // The session token becomes an HttpOnly cookie for the origin host on path /, Secure
            // only for https origins, expiring with the session.
            var cookie = web.CookieManager.CreateCookie("bridator_session", session.Token, profile.Origin.Host, "/");
            cookie.IsHttpOnly = true;
            cookie.IsSecure = profile.Origin.Scheme == "https";
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            cookie.Expires = session.Expiry;
            web.CookieManager.AddOrUpdateCookie(cookie);
            // The start page falls back from the pending page to the last page to /dashboard.
            web.Navigate((pendingPage ?? lastPage ?? new Uri(profile.Origin, "/dashboard")).AbsoluteUri);
            pendingPage = null;
        }
        catch (Exception exception)
            when (exception is WebView2RuntimeNotFoundException or InvalidOperationException or COMException)
        {
            // A view already replaced or disposed is left alone instead of showing an error over
            // the current state.
            if (browser != view)
                return;
            DisposeBrowser();
            DisplayStatus("Не удалось запустить веб-панель. Проверьте, установлен ли Microsoft Edge WebView2 Runtime.");
        }
    }

    /// <summary>
    /// Scheme, host and port must match the origin exactly, and any user info makes a URI external.
    /// </summary>
    private bool IsInternal(Uri uri)
        => uri.Scheme == profile.Origin.Scheme
           && uri.Host == profile.Origin.Host
           && uri.Port == profile.Origin.Port
           && uri.UserInfo.Length == 0;

    private bool TryOpenExternal(Uri uri)
    {
        if (uri.Scheme != "https"
            && !IsInternal(uri)
            && !(uri.Scheme == "bridator-pair"
                && uri.Host == "open"
                && uri.Query.Length == 0
                && uri.Fragment.Length == 0
                && Regex.IsMatch(uri.AbsolutePath, "^/[a-zA-Z0-9_-]{43}$")))
            return false;
        try
        {
            // Shell execution hands the URI to the Windows default handler; the returned process
            // object is disposed at once.
            var info = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            using var process = Process.Start(info);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception here is shown in the status text, and false is returned.
            DisplayStatus("Не удалось открыть ссылку. Проверьте приложение по умолчанию в Windows.");
            return false;
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // A second click cancels the attempt in progress and starts over with a new code.
        signInLifetime?.Cancel();
        var lifetime = signInLifetime = new CancellationTokenSource();
        Status.Visibility = Visibility.Collapsed;
        Pin.Text = "";
        try
        {
            // Only the verifier's hash leaves the client now; the verifier itself redeems the session.
            var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var flow = await api.BeginSignInAsync(verifier, lifetime.Token);
            Pin.Text = flow.Pin;
            Login.Content = "Получить новый код";
            // The site asks for this PIN after Steam sign-in in the user's own browser.
            TryOpenExternal(new Uri(profile.Origin, "/login"));
            var signedIn = await api.WaitForSignInAsync(flow, verifier, lifetime.Token);
            if (signInLifetime != lifetime)
                return;
            Pin.Text = "";
            if (!signedIn)
            {
                DisplayStatus("Код больше не действует. Нажмите кнопку, чтобы получить новый.");
                return;
            }
            SaveSession();
            signOut.Enabled = true;
            Open();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
            when (exception is HttpRequestException or InvalidDataException or OperationCanceledException
                or System.Text.Json.JsonException)
        {
            if (signInLifetime == lifetime)
                DisplayStatus(exception.Message);
        }
        finally
        {
            if (signInLifetime == lifetime)
                signInLifetime = null;
            lifetime.Dispose();
        }
    }

    private void StartNotices()
    {
        if (noticeLifetime is not null)
            return;
        noticeLifetime = new();
        _ = FollowNoticesAsync(noticeLifetime);
    }

    private async Task FollowNoticesAsync(CancellationTokenSource lifetime)
    {
        try
        {
            // A false result from the stream is treated as a lost session, but only if this stream
            // is still current.
            if (!await api.FollowNoticesAsync(notice =>
            {
                if (noticeLifetime == lifetime && !lifetime.IsCancellationRequested)
                    ShowNotice(notice);
            }, lifetime.Token) && noticeLifetime == lifetime)
                ResetSession();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // The field is cleared only if it still holds this source, so a newer stream is not
            // detached; the source is always disposed here.
            if (noticeLifetime == lifetime)
                noticeLifetime = null;
            lifetime.Dispose();
        }
    }

    private void ActivateNotice(ToastNotificationActivatedEventArgsCompat args)
        => _ = Dispatcher.InvokeAsync(() =>
        {
            // Activation is marshalled to the dispatcher before window state is read; unknown
            // arguments resolve to null and are ignored.
            if (!IsExiting && api.Session is not null && noticeLinks.Resolve(args.Argument) is {} path)
                Open(new Uri(profile.Origin, path));
        });

    private void ShowNotice(Notice notice)
    {
        try
        {
            // The throw deliberately sends the notice to the balloon fallback below.
            if (!toastRegistered)
                throw new InvalidOperationException();
            var target = noticeLinks.Add(notice);
            var builder = new ToastContentBuilder()
                .AddArgument("notice", target)
                .AddText(notice.Heading);
            if (!string.IsNullOrWhiteSpace(notice.Body))
                builder.AddText(notice.Body);
            builder.Show(toast =>
            {
                // Grouping by profile key lets ClearNotices remove all of them at once; each toast
                // expires after ten minutes.
                toast.Group = profile.Key;
                toast.ExpirationTime = DateTimeOffset.UtcNow.AddMinutes(10);
            });
        }
        catch (Exception exception)
            when (exception is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            tray.ShowBalloonTip(5000, notice.Heading, notice.Body, ToolTipIcon.None);
        }
    }

    private async Task SignOutAsync()
    {
        // The item stays disabled while the request runs; on failure it is re-enabled only if a
        // session still exists.
        signOut.Enabled = false;
        try
        {
            await api.SignOutAsync(CancellationToken.None);
            ResetSession();
        }
        catch (Exception exception)
            when (exception is HttpRequestException or OperationCanceledException)
        {
            signOut.Enabled = api.Session is not null;
            tray.ShowBalloonTip(
                4500,
                "Bridator",
                "Не удалось выйти из аккаунта. Проверьте соединение и попробуйте снова.",
                ToolTipIcon.None);
        }
    }

    private void ResetSession()
    {
        // The field is detached before cancelling, so the stream's own check sees a mismatch and
        // does not reset the session a second time.
        var lifetime = noticeLifetime;
        noticeLifetime = null;
        lifetime?.Cancel();
        api.Session = null;
        SaveSession();
        signOut.Enabled = false;
        // The cookie is deleted before DisposeBrowser, which needs the browser still present.
        browser?.CoreWebView2?.CookieManager.DeleteCookies("bridator_session", profile.Origin.AbsoluteUri);
        DisposeBrowser();
        // Forgetting both pages makes the next sign-in start at the dashboard.
        pendingPage = null;
        lastPage = null;
        ClearNotices();
        Login.Content = "Войти через Steam";
    }

    private void SaveSession()
    {
        try
        {
            // After a reset this persists the null session, so the next start also begins signed
            // out.
            profile.Save(api.Session);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            DisplayStatus("Windows не сохранила сеанс. При следующем запуске может понадобиться вход.");
        }
    }

    private void DisplayStatus(string message)
    {
        Status.Text = message;
        Status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Can be called repeatedly; showing the sign-in scene again may restart the video through
    /// IsVisibleChanged.
    /// </summary>
    private void DisposeBrowser()
    {
        var view = browser;
        browser = null;
        if (view is not null)
        {
            Root.Children.Remove(view);
            view.Dispose();
        }
        SignInScene.Visibility = Visibility.Visible;
    }

    private void ExitApp()
    {
        // Exit waits while an update is installing; the update window is brought forward instead.
        if (updates is { Installing: true })
        {
            updates.Activate();
            return;
        }
        IsExiting = true;
        Application.Current.Shutdown();
    }

    private void CheckUpdates(bool automatic)
    {
        if (IsExiting)
            return;
        // Only one update window exists at a time; automatic checks never pop up an existing one,
        // manual ones do.
        if (updates is not null)
        {
            if (!automatic)
            {
                updates.Show();
                updates.Activate();
            }
            return;
        }
        updates = new(profile, ExitApp);
        // Clearing the field on close lets the next check create a fresh window.
        updates.Closed += (_, _) => updates = null;
        updates.Check(automatic);
    }

    private void ClearNotices()
    {
        noticeLinks.Clear();
        if (!toastRegistered)
            return;
        try
        {
            // Failures to clear toast history are ignored; the token map is already cleared.
            ToastNotificationManagerCompat.History.RemoveGroup(profile.Key);
        }
        catch (Exception)
        {
        }
    }

    private void HideToTray()
    {
        Hide();
        // The browser does not live while hidden; lastPage lets reopening resume the same page.
        DisposeBrowser();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The close button only hides to the tray; the window really closes once IsExiting is set
        // or dispatcher shutdown has begun.
        if (!IsExiting && !Dispatcher.HasShutdownStarted)
        {
            e.Cancel = true;
            signInLifetime?.Cancel();
            HideToTray();
        }
        base.OnClosing(e);
    }

    internal void Release()
    {
        // Runs once; IsExiting is set first so late handlers and Open bail out during teardown.
        if (released)
            return;
        IsExiting = true;
        released = true;
        updateTimer.Stop();
        updates?.Stop();
        ClearNotices();
        if (toastRegistered)
            ToastNotificationManagerCompat.OnActivated -= ActivateNotice;
        noticeLifetime?.Cancel();
        signInLifetime?.Cancel();
        DisposeBrowser();
        tray.Dispose();
        menu.Dispose();
        icon.Dispose();
        api.Dispose();
    }

    /// <summary>
    /// Dark palette for the tray menu; item borders reuse the selection colour and separators reuse
    /// the menu border colour.
    /// </summary>
    private sealed class TrayColors : ProfessionalColorTable
    {
        public override System.Drawing.Color ToolStripDropDownBackground => System.Drawing.Color.FromArgb(23, 23, 23);
        public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(46, 46, 46);
        public override System.Drawing.Color MenuItemBorder => MenuItemSelected;
        public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(64, 64, 64);
        public override System.Drawing.Color SeparatorDark => MenuBorder;
        public override System.Drawing.Color SeparatorLight => MenuBorder;
    }
}
