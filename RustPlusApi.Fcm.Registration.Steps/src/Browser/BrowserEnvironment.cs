/*
 * The file, folder, platform and variable lookups that the browser search and the profile root
 * need. SystemBrowserEnvironment answers them from the real machine.
 */
using System.Text;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

internal interface IBrowserEnvironment
{
    bool IsWindows { get; }
    bool IsMacOS { get; }
    string HomeDirectory { get; }
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string GetFolderPath(Environment.SpecialFolder folder);
    string? GetEnvironmentVariable(string name);

    /// <summary>Up to maxBytes of the file's start as text, or null when it cannot be read.</summary>
    string? ReadFileHead(string path, int maxBytes);
}

internal sealed class SystemBrowserEnvironment : IBrowserEnvironment
{
    public static readonly SystemBrowserEnvironment Instance = new();

    private SystemBrowserEnvironment()
    {
    }

    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsMacOS => OperatingSystem.IsMacOS();
    public string HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);
    public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);

    public string? ReadFileHead(string path, int maxBytes)
    {
        try
        {
            using var file = File.OpenRead(path);
            var buffer = new byte[maxBytes];
            var length = file.ReadAtLeast(buffer, maxBytes, throwOnEndOfStream: false);
            return Encoding.Latin1.GetString(buffer, 0, length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
