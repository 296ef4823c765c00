/*
 * Picks a Chromium-family browser to launch and returns it together with any Linux paths passed
 * over as snap installs. An explicit path wins outright. Otherwise fixed per-platform candidates
 * are probed through the injected IBrowserEnvironment, which handles every file, folder and
 * variable lookup. Windows and macOS take the first existing install location. Linux searches
 * rooted PATH directories for known executable names, rejects snap binaries and snap launcher
 * scripts, and falls back to a flatpak app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

internal sealed class BrowserLocator
{
    private readonly IBrowserEnvironment environment;
    public BrowserLocator(IBrowserEnvironment environment) => this.environment = environment;

    private const char WindowsSeparator = '\\';

    /// <summary>
    /// Number of bytes read from a candidate file when looking for a shebang that mentions a snap
    /// path; a marker beyond this length goes unseen.
    /// </summary>
    private const int ScriptHeadBytes = 4096;

    private static readonly string[] LinuxExecutableNames =
        { "google-chrome", "google-chrome-stable", "chromium", "chromium-browser", "microsoft-edge", "microsoft-edge-stable", "brave-browser" };

    private static readonly (string Name, string App)[] FlatpakApps =
    {
        ("Google Chrome", "com.google.Chrome"),
        ("Microsoft Edge", "com.microsoft.Edge"),
        ("Brave", "com.brave.Browser"),
        ("Chromium", "org.chromium.Chromium"),
    };

    private static readonly string[] MacApps =
        { "Google Chrome", "Microsoft Edge", "Brave Browser", "Chromium" };

    /// <summary>
    /// An explicit path must exist or this throws; its display name is the file name without
    /// extension, so /opt/brave/brave becomes brave. Only the Linux branch fills the skipped list,
    /// and the Windows or macOS lookup may put a null browser in the result.
    /// </summary>
    internal BrowserSearchResult Find(string explicitPath)
    {
        if (!string.IsNullOrEmpty(explicitPath))
        {
            if (!this.environment.FileExists(explicitPath))
            {
                throw new InvalidOperationException("The browser executable '" + explicitPath + "' does not exist.");
            }
            return Result(new BrowserInfo(Path.GetFileNameWithoutExtension(explicitPath), explicitPath, Array.Empty<string>(), null));
        }
        if (this.environment.IsWindows)
        {
            return Result(this.FindOnWindows());
        }
        if (this.environment.IsMacOS)
        {
            return Result(this.FindOnMac());
        }
        return this.FindOnLinux();
    }

    private static BrowserSearchResult Result(BrowserInfo browser) => new(browser, Array.Empty<string>());

    private static bool IsSnap(string path) =>
        path.StartsWith("/snap/", StringComparison.Ordinal) || path.StartsWith("/var/lib/snapd/snap/", StringComparison.Ordinal);

    /// <summary>
    /// Catches wrapper scripts on PATH that forward to a snap binary: the head must start with #!
    /// and contain /snap/; a null head counts as not snap.
    /// </summary>
    private bool IsSnapLauncherScript(string path)
    {
        var head = this.environment.ReadFileHead(path, ScriptHeadBytes);
        return head?.StartsWith("#!", StringComparison.Ordinal) == true && head.IndexOf("/snap/", StringComparison.Ordinal) >= 0;
    }

    private BrowserInfo FindOnWindows()
    {
        var programFilesX86 = this.environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programFiles = this.environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var localAppData = this.environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Order sets priority: Edge before Chrome before Brave, and machine-wide folders before
        // the per-user local data folder.
        var candidates = new (string Name, string Root, string Relative)[]
        {
            ("Microsoft Edge", programFilesX86, "Microsoft\\Edge\\Application\\msedge.exe"),
            ("Microsoft Edge", programFiles, "Microsoft\\Edge\\Application\\msedge.exe"),
            ("Google Chrome", programFiles, "Google\\Chrome\\Application\\chrome.exe"),
            ("Google Chrome", programFilesX86, "Google\\Chrome\\Application\\chrome.exe"),
            ("Google Chrome", localAppData, "Google\\Chrome\\Application\\chrome.exe"),
            ("Brave", programFiles, "BraveSoftware\\Brave-Browser\\Application\\brave.exe"),
            ("Brave", localAppData, "BraveSoftware\\Brave-Browser\\Application\\brave.exe"),
        };
        foreach (var candidate in candidates)
        {
            // A null or empty folder is skipped so that no rootless path is probed.
            if (string.IsNullOrEmpty(candidate.Root))
            {
                continue;
            }
            // Joined with a literal backslash, so the path keeps Windows form whatever separator
            // Path uses.
            var path = candidate.Root + WindowsSeparator + candidate.Relative;
            if (this.environment.FileExists(path))
            {
                return new BrowserInfo(candidate.Name, path, Array.Empty<string>(), null);
            }
        }
        return null;
    }

    private BrowserInfo FindOnMac()
    {
        foreach (var app in MacApps)
        {
            // Bundle and binary share the name, e.g. /Applications/Brave
            // Browser.app/Contents/MacOS/Brave Browser.
            var path = "/Applications/" + app + ".app/Contents/MacOS/" + app;
            if (this.environment.FileExists(path))
            {
                return new BrowserInfo(app, path, Array.Empty<string>(), null);
            }
        }
        return null;
    }

    private BrowserSearchResult FindOnLinux()
    {
        // Relative entries are dropped, so /usr/bin::bin:/snap/bin yields /usr/bin and /snap/bin;
        // an unset PATH yields none.
        var pathDirectories = (this.environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(Path.IsPathRooted)
            .ToArray();

        var skippedSnapPaths = new List<string>();
        BrowserInfo direct = null;
        // Names form the outer loop, so an earlier name in any directory beats a later name in the
        // first directory. The loops never stop early, so every snap match is collected for the
        // caller.
        foreach (var name in LinuxExecutableNames)
        {
            foreach (var directory in pathDirectories)
            {
                var path = Path.Combine(directory, name);
                if (!this.environment.FileExists(path))
                {
                    continue;
                }
                if (IsSnap(path) || this.IsSnapLauncherScript(path))
                {
                    skippedSnapPaths.Add(path);
                    continue;
                }
                // Keeps the first non-snap match.
                direct ??= new BrowserInfo(name, path, Array.Empty<string>(), null);
            }
        }
        // Flatpak is consulted only when no direct executable was found; the skipped list is
        // returned either way.
        return new BrowserSearchResult(direct ?? this.FindFlatpak(pathDirectories), skippedSnapPaths);
    }

    private BrowserInfo FindFlatpak(string[] pathDirectories)
    {
        string flatpak = null;
        foreach (var directory in pathDirectories)
        {
            var candidate = Path.Combine(directory, "flatpak");
            if (this.environment.FileExists(candidate))
            {
                flatpak = candidate;
                break;
            }
        }
        if (flatpak == null)
        {
            return null;
        }

        var userInstallation = Path.Combine(this.environment.HomeDirectory, ".local", "share", "flatpak", "app");
        foreach (var candidate in FlatpakApps)
        {
            var systemPath = Path.Combine("/var/lib/flatpak/app", candidate.App);
            var userPath = Path.Combine(userInstallation, candidate.App);
            // An app counts as installed if its folder exists system-wide or under the user's
            // home. The first listed match is started as flatpak run with its app id, which is
            // also recorded.
            if (!this.environment.DirectoryExists(systemPath) && !this.environment.DirectoryExists(userPath))
            {
                continue;
            }
            return new BrowserInfo(candidate.Name, flatpak, new[] { "run", candidate.App }, candidate.App);
        }
        return null;
    }
}
