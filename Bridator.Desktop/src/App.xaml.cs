/*
 * Starts one window per service origin and hands later launches to it. DesktopProfile turns the
 * arguments into an origin whose hashed key names a per-user mutex and an activation event. A
 * second launch for the same origin signals that event and exits, and the first instance reopens
 * its window on the signal. DesktopProfile also owns the per-origin folders and the session file,
 * which is encrypted for the current user.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace Bridator.Desktop;

public partial class App : System.Windows.Application
{
    EventWaitHandle? activate;
    Mutex? instance;
    RegisteredWaitHandle? wait;
    BridatorWindow? window;
    bool ownsMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // A launch whose only argument is -ToastActivated exits at once, before any mutex or
            // event is created.
            if (e.Args is [ "-ToastActivated" ])
            {
                Shutdown();
                return;
            }
            DesktopProfile profile = new(e.Args);
            // InstallAsync sets this on the process it starts after an update, so a positive value
            // marks this launch as replacing a running instance.
            bool replacedRuntime = int.TryParse(Environment.GetEnvironmentVariable("BRIDATOR_PREVIOUS_PID"),
                out int previous) && previous > 0;
            Environment.SetEnvironmentVariable("BRIDATOR_PREVIOUS_PID", null, EnvironmentVariableTarget.Process);
            string name = $@"Local\BridatorDesktop-{profile.Key}";
            activate = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-activate");
            instance = new Mutex(true, name, out ownsMutex);
            // The replaced instance may still hold the mutex, so wait up to 15 seconds for it and
            // treat an abandoned mutex as acquired.
            if (replacedRuntime && !ownsMutex)
            {
                try { ownsMutex = instance.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { ownsMutex = true; }
            }
            if (!ownsMutex)
            {
                activate.Set();
                Shutdown();
                return;
            }
            window = new BridatorWindow(profile);
            MainWindow = window;
            // A timeout of -1 with repeat enabled runs the callback on every signal; it moves to
            // the dispatcher thread and reopens the window unless it is exiting.
            wait = ThreadPool.RegisterWaitForSingleObject(activate, (_, _) =>
                Dispatcher.InvokeAsync(() => { if (window is { IsExiting: false }) window.Open(); }), null, -1, false);
            window.Open();
        }
        catch (Exception exception) when (exception is ArgumentException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(exception.Message, "Bridator", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        window?.Release();
        wait?.Unregister(null);
        activate?.Dispose();
        // Only the owner may release a mutex, because ReleaseMutex throws otherwise.
        if (ownsMutex) instance?.ReleaseMutex();
        instance?.Dispose();
        base.OnExit(e);
    }
}

internal sealed class DesktopProfile
{
    readonly string sessionFile;

    internal Uri Origin { get; }
    internal string Key { get; }
    internal string BrowserFolder { get; }
    internal string MediaFolder { get; }

    internal DesktopProfile(string[] args)
    {
        // Accepts either no arguments, which falls back to the BridatorAppOrigin assembly
        // metadata, or exactly --origin followed by an address.
        if (args.Length is not 0 && (args.Length is not 2 || args[0] is not "--origin"))
            throw new ArgumentException("Укажите адрес Bridator после --origin.");
        if (!Uri.TryCreate(args.Length is 2 ? args[1]
                : typeof(DesktopProfile).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                    .Single(item => item.Key is "BridatorAppOrigin").Value!, UriKind.Absolute, out Uri? requested)
            || requested.AbsolutePath is not "/" || requested.UserInfo.Length is not 0
            || requested.Fragment.Length is not 0 || requested.Query.Length is not 0
            || requested.Scheme is not ("https" or "http") || requested.Scheme == "http" && !requested.IsLoopback)
            throw new ArgumentException("Используйте HTTPS или локальный HTTP-адрес Bridator.");
        Origin = requested;
        // Takes the first 16 hex characters of the SHA-256 of the absolute URI, so each origin
        // gets its own named objects and data folder.
        Key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requested.AbsoluteUri)))[..16];
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bridator", "Desktop", Key);
        BrowserFolder = Path.Combine(root, "WebView2");
        MediaFolder = Path.Combine(root, "Media");
        sessionFile = Path.Combine(root, "session.bin");
    }

    internal Session? Read()
    {
        try
        {
            byte[] stored = ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), null,
                DataProtectionScope.CurrentUser);
            // A session counts only if its token is exactly 43 characters and it has not expired;
            // unreadable, undecryptable or malformed files also give null.
            return JsonSerializer.Deserialize<Session>(stored) is { Token.Length: 43 } value
                && value.Expiry > DateTime.UtcNow ? value : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException) { return null; }
    }

    internal void Save(Session? session)
    {
        if (session is null) { if (File.Exists(sessionFile)) File.Delete(sessionFile); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(sessionFile)!);
        byte[] value = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), null,
            DataProtectionScope.CurrentUser);
        // Writes a temporary file first and then moves it over the old one, so the session file is
        // replaced whole.
        File.WriteAllBytes(sessionFile + ".tmp", value);
        File.Move(sessionFile + ".tmp", sessionFile, true);
    }
}
