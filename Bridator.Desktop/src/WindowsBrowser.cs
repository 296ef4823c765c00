/*
 * Finds the executable Windows associates with the https protocol and keeps it only if it is one
 * of four Chromium-based browsers and exists on disk. ForRustPlus queries twice: first for the
 * needed length, then for the path.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Bridator.Desktop;

internal static class WindowsBrowser
{
    private const uint ProtocolAssociation = 0x0000_1000;
    private const uint AssociatedExecutable = 0x0000_0002;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int AssocQueryStringW(uint flags, uint value, string association, string verb, StringBuilder? output, ref uint length);

    internal static string? ForRustPlus()
    {
        const int BufferLengthAvailable = 1;
        uint length = 0;
        // With no buffer, a successful query returns 1 and writes the required length; a zero
        // length or one above 32768 gives null.
        if (AssocQueryStringW(ProtocolAssociation, AssociatedExecutable, "https", "open", null, ref length) != BufferLengthAvailable || length == 0 || length > 32768)
            return null;
        var output = new StringBuilder((int)length);
        return AssocQueryStringW(ProtocolAssociation, AssociatedExecutable, "https", "open", output, ref length) == 0
            ? CompatiblePath(output.ToString()) : null;
    }

    internal static string? CompatiblePath(string path)
    {
        // Relative paths and bare names are rejected; the file-name match ignores case.
        if (!Path.IsPathFullyQualified(path)) return null;
        var executable = Path.GetFileName(path).ToLowerInvariant();
        var compatible = executable is "chrome.exe" or "msedge.exe" or "brave.exe" or "chromium.exe";
        return compatible && File.Exists(path) ? path : null;
    }
}
