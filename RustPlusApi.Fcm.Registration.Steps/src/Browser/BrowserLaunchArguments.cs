/*
 * Where throwaway login profiles live and how a browser is started on one. A flatpak browser only
 * sees its own folder under ~/.var/app, so its profiles go there; every other browser keeps them
 * under the user's local application data. The start info turns on remote debugging on a port the
 * browser picks itself (it writes the port to DevToolsActivePort in the profile) and redirects
 * both output streams, which the launcher drains.
 */
using System.Diagnostics;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

internal static class BrowserLaunchArguments
{
    internal static string GetProfileRoot(BrowserInfo browser, IBrowserEnvironment environment)
        => browser.FlatpakAppId is { Length: > 0 } app
            ? Path.Combine(environment.HomeDirectory, ".var", "app", app, "cache", "rustplusapi-login")
            : Path.Combine(environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RustPlusApi", "login-profiles");

    internal static ProcessStartInfo BuildStartInfo(BrowserInfo browser, string profileDirectory)
    {
        var info = new ProcessStartInfo(browser.ExecutablePath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in browser.LeadingArguments)
        {
            info.ArgumentList.Add(argument);
        }
        info.ArgumentList.Add("--remote-debugging-port=0");
        info.ArgumentList.Add("--user-data-dir=" + profileDirectory);
        info.ArgumentList.Add("--no-first-run");
        info.ArgumentList.Add("--no-default-browser-check");
        info.ArgumentList.Add("about:blank");
        return info;
    }
}
