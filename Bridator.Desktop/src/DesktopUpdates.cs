/*
 * Finds, downloads and installs a newer signed build of the desktop shell, then starts it.
 * CheckAsync fetches windows.json from the origin's /downloads/ path and keeps the release only if
 * IsNewer finds its RSA signature valid and its version above the running one. InstallAsync
 * repeats that check and streams the installer to a temporary file through CopyAsync. It then
 * rehashes the file, optionally checks its Authenticode publisher, and checks its version. Finally
 * it runs the installer silently into a per-version folder and launches the installed executable
 * with the current process ID, so the new instance can take over the mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Bridator.Desktop;

internal sealed record WindowsRelease(string Version, long Size, string Sha256, string Signature)
{
    internal Version ValidateMetadata()
    {
        if (!System.Version.TryParse(Version, out Version? release) || release.Build < 0 || release.Revision >= 0
            || release.ToString(3) != Version || Size is <= 0 or > 512L * 1024 * 1024
            || Sha256?.Length is not 64 || Sha256.Any(value => !Uri.IsHexDigit(value)))
            throw new InvalidDataException();
        return release;
    }

    internal Version Validate(RSA key)
    {
        Version release = ValidateMetadata();
        if (string.IsNullOrEmpty(Signature)) throw new InvalidDataException();
        // The signed message joins a fixed prefix, the version, the size and the hash with
        // newlines, so changing any field breaks the RSA-PSS SHA-256 signature.
        byte[] message = Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"Bridator/win-x64/v1\n{Version}\n{Size}\n{Sha256}"));
        if (!key.VerifyData(message, Convert.FromBase64String(Signature), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss)) throw new CryptographicException();
        return release;
    }

    internal async Task CopyAsync(Stream source, Stream destination, Action<int> progress, CancellationToken token)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[80 * 1024];
        long received = 0; int previous = -1; int count;
        while ((count = await source.ReadAsync(buffer, token)) is not 0)
        {
            received += count;
            // Stops as soon as the stream exceeds the declared size, instead of writing past it.
            if (received > Size) throw new InvalidDataException();
            hash.AppendData(buffer, 0, count);
            await destination.WriteAsync(buffer.AsMemory(0, count), token);
            // An integer percentage, reported only when it changes: with a Size of 1000, 250 bytes
            // give 25.
            int value = (int)(received * 100 / Size);
            if (previous != value) progress(previous = value);
        }
        // A short stream or a hash mismatch fails only after the whole copy.
        if (received != Size || !Convert.ToHexString(hash.GetHashAndReset())
            .Equals(Sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException();
    }
}

internal static class DesktopUpdates
{
    static readonly Assembly Assembly = typeof(DesktopUpdates).Assembly;
    internal static readonly string Current = Assembly.GetName().Version!.ToString(3);
    static readonly HttpClient Client;

    static DesktopUpdates()
    {
        // Redirects and cookies are off, and buffered responses such as windows.json are capped at
        // 16 KiB.
        HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        client.BaseAddress = new Uri(new Uri(Metadata("BridatorAppOrigin")), "/downloads/");
        client.MaxResponseContentBufferSize = 16 * 1024;
        Client = client;
    }

    static string Metadata(string key) =>
        Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == key).Value ?? "";
    internal static bool Enabled => Client.BaseAddress?.Scheme == "https";

    internal static async Task<WindowsRelease?> CheckAsync(CancellationToken token)
    {
        if (!Enabled || Client.BaseAddress?.Scheme is not "https") throw new InvalidOperationException();
        using var request = new HttpRequestMessage(HttpMethod.Get, "windows.json");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await Client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        WindowsRelease release = JsonSerializer.Deserialize<WindowsRelease>(
            await response.Content.ReadAsByteArrayAsync(token), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException();
        return IsNewer(release) ? release : null;
    }

    internal static bool IsNewer(WindowsRelease release)
    {
        using Stream key = Assembly.GetManifestResourceStream("Bridator.Desktop.UpdateKey")
            ?? throw new InvalidDataException();
        using StreamReader text = new(key);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(text.ReadToEnd());
        // The key is read from the embedded PEM resource on every call. Validate throws on bad
        // metadata or a bad signature, so false only means the release is not newer.
        return release.Validate(rsa) > Version.Parse(Current);
    }

    static async Task CheckPublisherAsync(string installer, CancellationToken token)
    {
        string expected = Metadata("UpdateCertificate");
        ProcessStartInfo verifierInfo = new(Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // The path and the expected certificate reach the script through environment variables
        // rather than through the command text.
        verifierInfo.Environment["BRIDATOR_SETUP"] = installer;
        verifierInfo.Environment["BRIDATOR_EXPECTED"] = expected;
        // The script exits with 1 unless the signature is Valid and the Base64 of the signer
        // certificate's raw data matches the metadata exactly, case included.
        foreach (string value in new[] { "-NoProfile", "-NonInteractive", "-Command",
            "$s=Get-AuthenticodeSignature -LiteralPath $env:BRIDATOR_SETUP -ErrorAction Stop; " +
            "if($s.Status -ne 'Valid' -or [Convert]::ToBase64String($s.SignerCertificate.RawData) -cne $env:BRIDATOR_EXPECTED){exit 1}" })
            verifierInfo.ArgumentList.Add(value);
        using Process verifier = Process.Start(verifierInfo) ?? throw new IOException();
        await verifier.WaitForExitAsync(token);
        if (verifier.ExitCode is not 0) throw new CryptographicException();
    }

    internal static async Task InstallAsync(WindowsRelease release, Action<int> progress, Action<string> stage, Uri origin, CancellationToken token)
    {
        // The release is validated again here instead of relying on the caller's earlier check.
        if (!Enabled || !IsNewer(release)) throw new InvalidOperationException();
        string path = Path.Combine(Path.GetTempPath(), $"Bridator-{Guid.NewGuid():N}.exe");
        try
        {
            using HttpResponseMessage response = await Client.GetAsync("Bridator.exe?v=" + release.Version,
                HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A Content-Length that differs from the signed size fails before the download; when
            // the header is missing, the check is left to CopyAsync.
            if (response.Content.Headers.ContentLength is { } length && length != release.Size) throw new InvalidDataException();
            await using (FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await release.CopyAsync(await response.Content.ReadAsStreamAsync(token), file, progress, token);
            stage("Проверяем обновление…");
            using FileStream guard = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The handle opened just above, shared for reading only, stays open until the try
            // block ends, so no process can write the file while it is hashed, checked and run.
            if (guard.Length != release.Size || !Convert.ToHexString(await SHA256.HashDataAsync(guard, token))
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException();
            // The publisher check runs only when the UpdateCertificate metadata is non-empty.
            if (Metadata("UpdateCertificate").Length is > 0) await CheckPublisherAsync(path, token);
            if (FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim() != release.Version) throw new InvalidDataException();
            token.ThrowIfCancellationRequested();
            stage("Устанавливаем обновление…");
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Bridator", "versions", release.Version);
            ProcessStartInfo installInfo = new(path) { UseShellExecute = false };
            foreach (string value in new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
                "/NOCLOSEAPPLICATIONS", "/NORESTARTAPPLICATIONS", "/DIR=" + directory })
                installInfo.ArgumentList.Add(value);
            using Process install = Process.Start(installInfo) ?? throw new IOException();
            await install.WaitForExitAsync();
            if (install.ExitCode is not 0) throw new IOException();
            string executable = Path.Combine(directory, "Bridator.exe");
            // The installed file's version must be the release version plus .0, so 1.2.3 must
            // become 1.2.3.0.
            if (FileVersionInfo.GetVersionInfo(executable).FileVersion != release.Version + ".0") throw new InvalidDataException();
            ProcessStartInfo startInfo = new(executable) { UseShellExecute = false, WorkingDirectory = directory,
                ArgumentList = { "--origin", origin.AbsoluteUri } };
            // The new instance sees this ID, waits for this process to release the mutex, and then
            // takes over.
            startInfo.Environment["BRIDATOR_PREVIOUS_PID"] = Environment.ProcessId.ToString();
            using Process started = Process.Start(startInfo) ?? throw new IOException();
        }
        finally { try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    }
}
