/*
 * Creates a uniquely named profile folder under a root and holds an exclusive handle on a lock
 * file inside it while the profile is in use. That open handle marks the folder as live.
 * SweepStale uses it to tell live folders from leftovers, deleting folders whose lock opens
 * exclusively, or which have no lock and are at least five minutes old. TryDeleteAsync releases
 * the lock and then retries deletion.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace RustPlusApi.Fcm.Registration.Steps.Browser;

internal sealed class LoginProfile : IDisposable
{
    internal const string LockFileName = "rustplusapi-login.lock";
    internal static readonly TimeSpan StaleLocklessAge = TimeSpan.FromMinutes(5);
    private readonly Action<string> _deleteDirectory;
    /// <summary>
    /// Set to null by Dispose, so repeated Dispose calls do nothing.
    /// </summary>
    private FileStream _lock;

    private LoginProfile(string directoryPath, FileStream lockStream, Action<string> deleteDirectory)
    {
        DirectoryPath = directoryPath;
        _lock = lockStream;
        _deleteDirectory = deleteDirectory;
    }

    internal string DirectoryPath { get; }

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
    }

    internal static LoginProfile Create(string root) => Create(root, DeleteRecursive);

    internal static LoginProfile Create(string root, Action<string> deleteDirectory)
    {
        // The N format gives 32 hex digits without hyphens.
        var directoryPath = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directoryPath);
        // CreateNew fails if the file already exists, and FileShare.None refuses other opens until
        // the stream is disposed.
        var lockStream = new FileStream(
            Path.Combine(directoryPath, LockFileName),
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None);
        return new LoginProfile(directoryPath, lockStream, deleteDirectory);
    }

    internal static int SweepStale(string root) => SweepStale(root, DeleteRecursive);

    internal static int SweepStale(string root, Action<string> deleteDirectory)
    {
        if (!Directory.Exists(root))
        {
            return 0;
        }
        var removed = 0;
        foreach (var child in Directory.GetDirectories(root))
        {
            // An I/O or access error on one folder skips that folder without counting it, and the
            // sweep goes on.
            try
            {
                var lockFile = Path.Combine(child, LockFileName);
                if (File.Exists(lockFile))
                {
                    // A holder's exclusive share refuses this; a stale lock was released by its
                    // process's exit.
                    try
                    {
                        using var ours = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                }
                else if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(child) < StaleLocklessAge)
                {
                    continue;
                }
                // Reached when the lock opened and closed at once, or a lockless folder is old
                // enough: last written ten minutes ago it goes, three minutes ago it stays.
                deleteDirectory(child);
                removed++;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return removed;
    }

    internal async Task<bool> TryDeleteAsync(int attempts, TimeSpan delay)
    {
        // Closing our own lock handle first keeps it from blocking the deletion.
        Dispose();
        // With three attempts, failures on the first two wait delay and a third failure returns
        // false; zero attempts returns false without trying. A folder already gone counts as
        // deleted, and other exception types propagate.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                if (Directory.Exists(DirectoryPath))
                {
                    _deleteDirectory(DirectoryPath);
                }
                return true;
            }
            catch (IOException)
            {
                if (attempt < attempts)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt < attempts)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }
        }
        return false;
    }

    private static void DeleteRecursive(string path) => Directory.Delete(path, recursive: true);
}
