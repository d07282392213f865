/*
 * Fetches a signed release manifest and its detached signature, checks them against a public key
 * and the current update settings, and returns a `VerifiedInstallerPackage` for an installer whose
 * size and SHA-256 match the signed values. Callers get that package either from a cached or
 * freshly downloaded file or from a copy of a staged file. `PrepareCoreAsync` takes the path
 * manifest URL → manifest bytes → signature → `UpdateManifest` → cached or downloaded setup.exe →
 * open, rehashed read stream. `StageInstallerAsync` stores an installer with its recorded manifest
 * under prepared\role\version\HASH. `OpenStagedInstallerAsync` later revalidates that record,
 * copies the file into a fresh directory and rehashes the copy. `_gate` serializes the prepare and
 * stage paths, and reparse-point checks come before each filesystem step that writes, moves or
 * deletes.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Updates;

/// <summary>
/// Dispose releases only the HttpClient built from the factory; each returned package owns its own
/// stream and pins and must be disposed by its holder.
/// </summary>
public sealed class InstallerPackageService : IDisposable
{
    /// <summary>
    /// Upper bound for the signed InstallerSizeBytes: 1,073,741,824 bytes, which still fits in an
    /// int before widening to long.
    /// </summary>
    private const long MaximumInstallerBytes = 1024 * 1024 * 1024;
    private readonly UpdateOptions _updates;
    private readonly ServerConnectionOptions _server;
    private readonly HttpClient _http;
    private readonly string _publicKey;
    private readonly string _cacheRoot;
    /// <summary>
    /// One random 32-hex-digit value per instance, used as the last segment of the PrepareCoreAsync
    /// cache directory. Repeated calls on one instance therefore reuse the same setup.exe if it
    /// still verifies, while another instance never shares that directory.
    /// </summary>
    private readonly string _nonce = Guid.NewGuid().ToString("N");
    private readonly UpdateManifestSourceSelector _manifestSource;
    /// <summary>
    /// One-permit semaphore that serializes PrepareCoreAsync and StageInstallerAsync. It also
    /// guards _cachedOrigins, a plain Dictionary that is not safe for concurrent writers. The
    /// staged-open, reserve and discard methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps a cached setup.exe path to the URI its bytes were actually served from after redirects.
    /// A later call that reuses the verified file can then report the same effective installer URI
    /// instead of the manifest's URL. Keys compare ignoring case, as Windows paths do.
    /// </summary>
    private readonly Dictionary<string, Uri> _cachedOrigins = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults bind property names case-insensitively, which is why RequireUniqueProperties
    /// also treats names case-insensitively. MaxDepth 16 matches the limit used in that pre-parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16
    };

    /// <summary>
    /// Uses the built-in verification key and keeps its cache under
    /// LocalApplicationData\PelroTro\InstallerMigration.
    /// </summary>
    public InstallerPackageService(
        UpdateOptions updates,
        ServerConnectionOptions server,
        IServerHttpClientFactory factory)
        : this(
            updates,
            server,
            factory,
            UpdateManifestAuthentication.PublicKeyPem,
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "PelroTro",
                "InstallerMigration"))
    {
    }

    /// <summary>
    /// cacheRoot is made absolute so that paths built from it compare directly with the FullName
    /// values found while pruning. The download timeout is clamped to 1–120 minutes: 0 becomes 1
    /// and 500 becomes 120.
    /// </summary>
    internal InstallerPackageService(
        UpdateOptions updates,
        ServerConnectionOptions server,
        IServerHttpClientFactory factory,
        string verificationPublicKeyPem,
        string cacheRoot)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(factory);
        _updates = updates;
        _server = server;
        _publicKey = verificationPublicKeyPem;
        _cacheRoot = Path.GetFullPath(cacheRoot);
        _http = factory.Create(TimeSpan.FromMinutes(Math.Clamp(
            updates.DownloadTimeoutMinutes, 1, 120)));
        // The manifest URL is not fixed here; the selector picks it again on every
        // PrepareCoreAsync call, using the same HttpClient and the current options.
        _manifestSource = new UpdateManifestSourceSelector(factory);
    }

    /// <summary>
    /// Asks for exactly the configured current version, so the result is a reinstall of the running
    /// release, never a newer one.
    /// </summary>
    public Task<VerifiedInstallerPackage> PrepareAsync(
        CancellationToken cancellationToken = default)
        => PrepareAsync(_updates.CurrentVersion, cancellationToken);

    /// <summary>
    /// Accepts any signed release that is not older than minimumCurrentVersion, with no progress
    /// reporting.
    /// </summary>
    public Task<VerifiedInstallerPackage> PrepareLatestAsync(
        string minimumCurrentVersion,
        CancellationToken cancellationToken = default)
        => PrepareLatestAsync(minimumCurrentVersion, null, cancellationToken);

    /// <summary>
    /// Progress is only reported if the installer has to be downloaded; a cache hit returns without
    /// any report.
    /// </summary>
    public Task<VerifiedInstallerPackage> PrepareLatestAsync(
        string minimumCurrentVersion,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken cancellationToken)
        => PrepareCoreAsync(
            minimumCurrentVersion,
            allowNewerVersion: true,
            cancellationToken,
            progress);

    /// <summary>
    /// Rechecks manifest and signature bytes that were stored earlier, using the built-in key,
    /// against the role, version and hash the caller expects.
    /// </summary>
    public static Protocol.Updates.UpdateManifest VerifyRecordedManifest(
        byte[] manifestBytes,
        byte[] signatureBytes,
        string expectedRole,
        string expectedVersion,
        string expectedInstallerSha256)
        => VerifyRecordedManifest(
            manifestBytes,
            signatureBytes,
            expectedRole,
            expectedVersion,
            expectedInstallerSha256,
            UpdateManifestAuthentication.PublicKeyPem);

    internal static Protocol.Updates.UpdateManifest VerifyRecordedManifest(
        byte[] manifestBytes,
        byte[] signatureBytes,
        string expectedRole,
        string expectedVersion,
        string expectedInstallerSha256,
        string verificationPublicKeyPem)
    {
        // The signature is checked on the raw bytes before any JSON parsing, so the parsers only
        // ever see authenticated input.
        if (!UpdateManifestAuthentication.Verify(
                manifestBytes, signatureBytes, verificationPublicKeyPem))
            throw new CryptographicException(
                "Recorded installer manifest signature was rejected.");
        // Must run before deserialization: with case-insensitive binding, a second "version" or
        // "Version" key would otherwise silently overwrite the first.
        RequireUniqueProperties(manifestBytes);
        Protocol.Updates.UpdateManifest manifest = JsonSerializer.Deserialize<Protocol.Updates.UpdateManifest>(
            manifestBytes,
            JsonOptions) ??
                     throw new InvalidDataException("Recorded installer manifest is empty.");
        if (expectedRole is not ("engineer" or "gateway") ||
            RoleForProduct(manifest.Product) != expectedRole ||
            !Version.TryParse(expectedVersion, out Version? version) ||
            version.Build < 0 || version.Revision < 0 ||
            version.ToString() != expectedVersion ||
            manifest.Version != expectedVersion ||
            expectedInstallerSha256.Length != 64 ||
            !expectedInstallerSha256.All(static character =>
                char.IsAsciiHexDigit(character)) ||
            manifest.InstallerSha256 is not { Length: 64 } installerSha256 ||
            !installerSha256.All(static character =>
                char.IsAsciiHexDigit(character)) ||
            !installerSha256.Equals(
                expectedInstallerSha256,
                StringComparison.OrdinalIgnoreCase) ||
            manifest.InstallerSizeBytes is not > 0 or
                > MaximumInstallerBytes ||
            !Uri.TryCreate(
                manifest.InstallerUrl,
                UriKind.Absolute,
                out Uri? installerUri) ||
            installerUri.Scheme is not ("https" or "http"))
            throw new InvalidDataException(
                "Recorded installer metadata does not match the migrated role and exact artifact.");
        return manifest;
    }

    public Task<VerifiedInstallerPackage> PrepareAsync(
        string requestedVersion,
        CancellationToken cancellationToken = default)
        => PrepareCoreAsync(
            requestedVersion,
            allowNewerVersion: false,
            cancellationToken);

    /// <summary>
    /// Core of both prepare modes. With allowNewerVersion false, requestedVersion must equal the
    /// signed version; with true, it is a floor and any release at or above it is accepted.
    /// </summary>
    private async Task<VerifiedInstallerPackage> PrepareCoreAsync(
        string requestedVersion,
        bool allowNewerVersion,
        CancellationToken cancellationToken,
        IProgress<(long Received, long Total)>? progress = null)
    {
        // Cancellation while waiting throws before the try block is entered, so a permit that was
        // never taken is never released.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_updates.Enabled)
                throw new InvalidOperationException("Installer updates are disabled.");
            // Resolving the role first makes an unknown product fail before any network traffic.
            string role = RoleForProduct(_updates.ProductName);
            // Same exact four-part rule as for recorded manifests, which also keeps version
            // strings usable as single path segments.
            if (!Version.TryParse(requestedVersion, out Version? version) ||
                version.Build < 0 || version.Revision < 0 ||
                !string.Equals(
                    version.ToString(),
                    requestedVersion,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Installer version must be an exact four-part numeric release version.");
            // A null or relative URL from the selector fails TryCreate and is rejected like an
            // untrusted one, before any request is sent.
            string? responseManifestUrl = await _manifestSource
                .SelectAsync(_http, _updates, _server, cancellationToken)
                .ConfigureAwait(false);
            if (!Uri.TryCreate(
                    responseManifestUrl,
                    UriKind.Absolute,
                    out Uri? manifestUri) ||
                !UpdatePackageTrustPolicy.IsTrustedManifestResponse(
                    responseManifestUrl,
                    manifestUri,
                    _server))
                throw new InvalidDataException(
                    "Installer manifest origin is not approved.");
            using HttpResponseMessage manifestResponse = await GetAsync(
                    manifestUri,
                    metadata: true,
                    cancellationToken)
                .ConfigureAwait(false);
            // The manifest may arrive after redirects. The signature URI is derived from the final
            // location, not the requested one, so both files come from the same place.
            Uri effectiveManifest = RequireEffectiveUri(
                manifestUri,
                manifestResponse);
            // Metadata is capped at 1 MiB for the manifest and 4096 bytes for the signature,
            // enforced while streaming.
            byte[] manifestBytes = await ReadBoundedAsync(
                    manifestResponse.Content,
                    1024 * 1024,
                    cancellationToken)
                .ConfigureAwait(false);
            Uri signatureUri = UpdateManifestAuthentication.GetSignatureUri(
                effectiveManifest);
            using HttpResponseMessage signatureResponse = await GetAsync(
                    signatureUri,
                    metadata: true,
                    cancellationToken)
                .ConfigureAwait(false);
            RequireEffectiveUri(signatureUri, signatureResponse);
            byte[] signatureBytes = await ReadBoundedAsync(
                    signatureResponse.Content,
                    4096,
                    cancellationToken)
                .ConfigureAwait(false);
            // Verified before RequireUniqueProperties and deserialization, as in
            // VerifyRecordedManifest.
            if (!UpdateManifestAuthentication.Verify(
                    manifestBytes,
                    signatureBytes,
                    _publicKey))
                throw new CryptographicException(
                    "Installer release manifest signature was rejected.");
            RequireUniqueProperties(manifestBytes);
            Protocol.Updates.UpdateManifest manifest = JsonSerializer.Deserialize<Protocol.Updates.UpdateManifest>(
                manifestBytes,
                JsonOptions) ??
                         throw new InvalidDataException("Installer release manifest is empty.");
            // Channel compares ignoring case and product allows the Gateway/Client alias. The
            // signed version must also be an exact four-part string so the ordinal and Version
            // comparisons below agree.
            if (!ProductMatches(manifest.Product, _updates.ProductName) ||
                !string.Equals(
                    manifest.Channel,
                    _updates.Channel,
                    StringComparison.OrdinalIgnoreCase) ||
                !Version.TryParse(manifest.Version, out Version? releaseVersion) ||
                releaseVersion.Build < 0 || releaseVersion.Revision < 0 ||
                !string.Equals(
                    releaseVersion.ToString(),
                    manifest.Version,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Installer release does not match the requested product, channel and version.");
            if (allowNewerVersion && releaseVersion < version)
                throw new InvalidDataException(
                    $"Сервер предложил установщик {manifest.Version}, который старее текущей версии {requestedVersion}. " +
                    "Понижение версии запрещено. Для тестовой версии проверьте доступ Test к выбранному серверу или используйте полный установщик соответствующего выпуска.");
            if (!allowNewerVersion &&
                !string.Equals(
                    manifest.Version,
                    requestedVersion,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Installer release does not match the requested product, channel and version.");
            // sha is captured here and used for every later hash comparison. The installer URL is
            // judged relative to the effective manifest URL, not the one requested.
            if (string.IsNullOrWhiteSpace(manifest.InstallerUrl) ||
                manifest.InstallerSha256 is not { Length: 64 } sha ||
                sha.Any(c => !char.IsAsciiHexDigit(c)) ||
                manifest.InstallerSizeBytes is not > 0 or
                    > MaximumInstallerBytes ||
                !UpdatePackageTrustPolicy.IsTrustedPackageUri(
                    effectiveManifest.AbsoluteUri,
                    manifest.InstallerUrl,
                    _server.InsecureHttpCompatibilityOrigin,
                    _server))
                throw new InvalidDataException(
                    "Release lacks a complete, valid installer reference from an approved origin.");
            Uri installerUri = new(manifest.InstallerUrl, UriKind.Absolute);
            // Layout is root\role\version\nonce. manifest.Version has already been shown to
            // contain only digits and dots, so it cannot climb out of the cache root.
            string cacheDirectory = Path.Combine(
                _cacheRoot,
                role,
                manifest.Version,
                _nonce);
            // RequireNoReparsePoints skips segments that do not exist yet. Checking before
            // creation covers the existing parents, and checking again afterwards covers the
            // directories CreateDirectory just made.
            RequireNoReparsePoints(cacheDirectory);
            Directory.CreateDirectory(cacheDirectory);
            RequireNoReparsePoints(cacheDirectory);
            string path = Path.Combine(cacheDirectory, "setup.exe");
            // Pins are held while an existing file is checked, released for the download and
            // acquired again afterwards. On success their ownership moves into the package.
            InstallerDirectoryPins? pins = InstallerDirectoryPins.Acquire(cacheDirectory);
            FileStream? lease = null;
            try
            {
                // Returns an open, rewound stream only if a file already at this path has the
                // signed size and hash; otherwise null.
                lease = await TryOpenVerifiedAsync(
                    path,
                    sha,
                    manifest.InstallerSizeBytes.Value,
                    cancellationToken).ConfigureAwait(false);
                // On a cache hit, reports the origin recorded when this instance downloaded the
                // file, or else the manifest's installer URL.
                Uri effectiveInstaller = _cachedOrigins.GetValueOrDefault(
                    path,
                    installerUri);
                if (lease is null)
                {
                    pins.Dispose();
                    // Cleared at once so that the finally block does not dispose these pins again
                    // if the download throws.
                    pins = null;
                    effectiveInstaller = await DownloadAsync(
                        installerUri,
                        path,
                        manifest.InstallerSizeBytes.Value,
                        sha,
                        progress,
                        cancellationToken).ConfigureAwait(false);
                    // Recorded before reverification, so a later cache hit on this path reports
                    // where the bytes really came from.
                    _cachedOrigins[path] = effectiveInstaller;
                    pins = InstallerDirectoryPins.Acquire(cacheDirectory);
                    // The downloaded file is opened and hashed again from disk. The stream
                    // returned here is the proof that the retained bytes match, and it goes into
                    // the package.
                    lease = await TryOpenVerifiedAsync(
                        path,
                        sha,
                        manifest.InstallerSizeBytes.Value,
                        cancellationToken).ConfigureAwait(false) ??
                        throw new CryptographicException(
                            "Downloaded installer could not be retained as verified bytes.");
                }
                VerifiedInstallerPackage package = new(
                    path,
                    role,
                    manifest,
                    manifestBytes,
                    signatureBytes,
                    effectiveManifest,
                    effectiveInstaller,
                    lease,
                    pins);
                // Nulling both locals hands ownership to the package. If anything throws before
                // this, the finally block disposes the stream and the pins instead.
                lease = null;
                pins = null;
                return package;
            }
            finally
            {
                lease?.Dispose();
                pins?.Dispose();
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Metadata requests send no-cache and no-store so that the manifest and signature are not
    /// served stale. ResponseHeadersRead leaves the body unread, which lets callers enforce size
    /// limits while streaming. A non-success status disposes the response and throws.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(
        Uri uri,
        bool metadata = false,
        CancellationToken token = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        if (metadata)
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
        HttpResponseMessage response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                token)
            .ConfigureAwait(false);
        try
        {
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// After HttpClient follows redirects, the response's RequestMessage.RequestUri holds the final
    /// address; the requested URI is used if it is absent. The trust policy then decides whether
    /// that final address is acceptable for the requested one. Manifest, signature and installer
    /// responses all pass through here.
    /// </summary>
    private Uri RequireEffectiveUri(Uri requested, HttpResponseMessage response)
    {
        Uri actual = response.RequestMessage?.RequestUri ?? requested;
        if (!UpdatePackageTrustPolicy.IsTrustedManifestResponse(
                requested.AbsoluteUri,
                actual,
                _server))
            throw new InvalidDataException(
                "Installer response changed to an unapproved origin or resource.");
        return actual;
    }

    /// <summary>
    /// Streams the body into a uniquely named file next to the target, hashing as it writes. The
    /// target is replaced only after size and SHA-256 both match. Returns the effective URI after
    /// redirects.
    /// </summary>
    private async Task<Uri> DownloadAsync(
        Uri uri,
        string path,
        long size,
        string sha,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken token)
    {
        // Gives a name such as setup.exe.<32 hex digits>.download in the same directory, so the
        // final File.Move stays within one volume.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".download";
        RequireNoReparsePoints(path);
        RequireNoReparsePoints(temporary);
        if (File.Exists(temporary)) File.Delete(temporary);
        try
        {
            // Reports 0 of the signed size before the request so the caller can show the expected
            // total at once.
            progress?.Report((0, size));
            using HttpResponseMessage response = await GetAsync(uri, false, token)
                .ConfigureAwait(false);
            Uri effective = RequireEffectiveUri(uri, response);
            // Rejects early when the server declares a different length; a missing Content-Length
            // is allowed and the counting loop enforces the size.
            if (response.Content.Headers.ContentLength is { } expected && expected != size)
                throw new InvalidDataException(
                    "Installer response size differs from signed metadata.");
            await using Stream source = await response.Content.ReadAsStreamAsync(token)
                .ConfigureAwait(false);
            using IncrementalHash hash = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256);
            // CreateNew fails instead of overwriting if the name already exists. FileShare.None
            // keeps others from opening the partial file.
            await using FileStream output = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                80 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous);
            byte[] buffer = new byte[80 * 1024];
            long received = 0;
            long lastReport = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
            {
                // Checked addition. Stopping as soon as the count passes the signed size means no
                // more than the signed byte count is ever hashed or written to disk.
                received = checked(received + read);
                if (received > size) throw new InvalidDataException(
                    $"Installer exceeds its signed size.");
                hash.AppendData(buffer.AsSpan(0, read));
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                // Throttle redraws to a fixed cadence plus the 100% boundary, so a
                // fast connection cannot marshal thousands of dispatcher messages.
                if (progress is not null &&
                    (lastReport == 0 || received == size ||
                     Stopwatch.GetElapsedTime(lastReport) >=
                         TimeSpan.FromMilliseconds(200)))
                {
                    // lastReport holds a Stopwatch timestamp, with 0 meaning nothing has been
                    // reported yet, so the first chunk always produces a report.
                    progress.Report((received, size));
                    lastReport = Stopwatch.GetTimestamp();
                }
            }
            // Short bodies fail here: a stream that ends at 999 of 1,000 signed bytes fails the
            // size test even if no length header was sent. ToHexString yields uppercase, so the
            // hash compare ignores case.
            if (received != size ||
                !string.Equals(
                    Convert.ToHexString(hash.GetHashAndReset()),
                    sha,
                    StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException(
                    "Installer does not match its signed size and SHA-256.");
            // FlushAsync empties the stream's buffer and Flush(true) asks the OS to write its
            // buffers to disk. Disposing releases the FileShare.None handle so the move can take
            // the file.
            await output.FlushAsync(token).ConfigureAwait(false);
            output.Flush(true);
            await output.DisposeAsync().ConfigureAwait(false);
            // The target path is checked again just before the move. Cancellation is checked last,
            // so a cancelled call never replaces setup.exe.
            RequireNoReparsePoints(path);
            token.ThrowIfCancellationRequested();
            // Overwrites any stale or mismatched setup.exe left at the target.
            File.Move(temporary, path, overwrite: true);
            return effective;
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this cleanup only
            // removes leftovers from failed or cancelled downloads.
            RequireNoReparsePoints(temporary);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns null if the file is missing or differs in length or hash. The length test comes
    /// first and short-circuits, so a wrong-sized file is never hashed. A matching file is returned
    /// rewound, opened with FileShare.Read so that others can read but not write it. I/O errors and
    /// cancellation close the stream and propagate.
    /// </summary>
    private static async Task<FileStream?> TryOpenVerifiedAsync(
        string path,
        string sha,
        long size,
        CancellationToken token)
    {
        RequireNoReparsePoints(path);
        if (!File.Exists(path)) return null;
        FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 80 * 1024, FileOptions.Asynchronous);
        try
        {
            bool valid = stream.Length == size &&
                         string.Equals(
                             Convert.ToHexString(await SHA256.HashDataAsync(
                                 stream, token).ConfigureAwait(false)),
                             sha,
                             StringComparison.OrdinalIgnoreCase);
            if (valid)
            {
                stream.Position = 0;
                return stream;
            }
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await stream.DisposeAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// The declared length is checked first, but because that header can be absent or wrong, the
    /// running total is checked on every chunk too. With maximum 4096, a body that reaches 4097
    /// bytes throws before the extra chunk is kept. A null ContentLength compares as false and
    /// falls through to the loop.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int maximum,
        CancellationToken token)
    {
        if (content.Headers.ContentLength > maximum)
            throw new InvalidDataException("Installer metadata exceeds its size limit.");
        await using Stream source = await content.ReadAsStreamAsync(token)
            .ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            if (output.Length + read > maximum)
                throw new InvalidDataException(
                    "Installer metadata exceeds its size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Only top-level names are checked. Duplicates compare ignoring case to match the
    /// case-insensitive binding of JsonOptions. A non-object root, such as an array or the literal
    /// null, is rejected here rather than deserializing to null or failing later.
    /// </summary>
    private static void RequireUniqueProperties(byte[] bytes)
    {
        using JsonDocument document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions { MaxDepth = 16 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Installer manifest must be an object.");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
            if (!names.Add(property.Name))
                throw new InvalidDataException("Duplicate installer manifest property.");
    }

    /// <summary>
    /// Shape persisted as release.json beside a staged installer. System.Text.Json writes the byte
    /// arrays as base64 and the Uri as a string.
    /// </summary>
    private sealed record StagedMetadata(
        byte[] Manifest,
        byte[] Signature,
        Uri ManifestUri);

    /// <summary>
    /// Client and Gateway map to the same role, so they share one cache and staging subtree.
    /// </summary>
    private static string RoleForProduct(string product) => product switch
    {
        "PelroTro Engineer" => "engineer",
        "PelroTro Client" or "PelroTro Gateway" => "gateway",
        _ => throw new InvalidDataException("Installer request has an unknown product role.")
    };

    /// <summary>
    /// The alias works one way only: a configured Gateway accepts a manifest naming Client, but a
    /// configured Client does not accept Gateway.
    /// </summary>
    private static bool ProductMatches(string actual, string expected)
        => string.Equals(actual, expected, StringComparison.Ordinal) ||
           (expected == "PelroTro Gateway" &&
            actual == "PelroTro Client");

    /// <summary>
    /// Walks from the full path up to the root, checking every existing segment for the
    /// ReparsePoint attribute used by symbolic links and junctions. For C:\a\b\setup.exe it checks
    /// setup.exe, b, a and C:\. Missing segments are skipped, so this can run before files or
    /// directories are created. GetDirectoryName returns null at the root, which ends the loop.
    /// </summary>
    internal static void RequireNoReparsePoints(string path)
    {
        string? current = Path.GetFullPath(path);
        while (current is not null)
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(
                        "Installer cache must not contain filesystem redirections.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            current = Path.GetDirectoryName(current);
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Validates the recorded manifest before taking the gate, then makes sure
    /// prepared\role\version\HASH holds a verified setup.exe, downloading it if allowed. It then
    /// writes release.json and prunes older stages. Returns null when nothing is staged and
    /// download is not allowed. Otherwise it returns the manifest's hash string, which the caller
    /// passes with the version to OpenStagedInstallerAsync.
    /// </summary>
    public async Task<string?> StageInstallerAsync(
        byte[] manifestBytes,
        byte[] signatureBytes,
        Uri effectiveManifestUri,
        bool allowDownload,
        CancellationToken cancellationToken,
        IProgress<(long Received, long Total)>? progress = null)
    {
        var metadata = new StagedMetadata(
            manifestBytes,
            signatureBytes,
            effectiveManifestUri);
        // This unverified parse only supplies the version and hash. ValidateStagedMetadata checks
        // the signature against those same values, and its verified manifest replaces this one.
        var manifest = JsonSerializer.Deserialize<Protocol.Updates.UpdateManifest>(
                           manifestBytes,
                           JsonOptions) ??
                       throw new InvalidDataException("Пустое описание обновления.");
        string sha = manifest.InstallerSha256 ??
                     throw new InvalidDataException("Не указан хеш установщика.");
        manifest = ValidateStagedMetadata(metadata, manifest.Version, sha);
        string directory = StageDirectory(manifest.Version, sha);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireNoReparsePoints(directory);
            // Without download permission and with no stage directory, returns null without
            // creating anything.
            if (!allowDownload && !Directory.Exists(directory)) return null;
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "setup.exe");
            // Not null here, because VerifyRecordedManifest has already rejected manifests without
            // a positive size.
            long size = manifest.InstallerSizeBytes!.Value;

            // Pins the directory, opens and hashes the file, then closes both at once; only the
            // yes or no answer is kept.
            async Task<bool> IsStagedInstallerValidAsync()
            {
                using InstallerDirectoryPins pins = InstallerDirectoryPins.Acquire(directory);
                await using FileStream? checkedFile = await TryOpenVerifiedAsync(
                    path,
                    sha,
                    size,
                    cancellationToken).ConfigureAwait(false);
                return checkedFile is not null;
            }

            if (!await IsStagedInstallerValidAsync())
            {
                if (!allowDownload) return null;
                // The effective installer URI returned by the download is not kept; release.json
                // records only the manifest bytes, signature and manifest URI.
                await DownloadAsync(
                    new Uri(manifest.InstallerUrl), path, size, sha, progress, cancellationToken)
                    .ConfigureAwait(false);
                if (!await IsStagedInstallerValidAsync())
                    throw new CryptographicException(
                        "Скачанный установщик не прошёл проверку.");
            }
            // release.json is written under a random name and then moved into place, so a reader
            // never sees partly written JSON. After the move, the File.Delete in finally finds
            // nothing and does nothing.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (FileStream file = new(
                                 temporary,
                                 FileMode.CreateNew,
                                 FileAccess.Write,
                                 FileShare.None,
                                 8192,
                                 FileOptions.Asynchronous |
                                 FileOptions.WriteThrough))
                {
                    await JsonSerializer.SerializeAsync(
                        file,
                        metadata,
                        JsonOptions,
                        cancellationToken).ConfigureAwait(false);
                }
                string metadataPath = Path.Combine(directory, "release.json");
                RequireNoReparsePoints(metadataPath);
                File.Move(temporary, metadataPath, overwrite: true);
            }
            finally
            {
                File.Delete(temporary);
            }
            // Runs only after this stage is complete, keeping one older stage as well as the
            // current one.
            PruneSupersededStages(manifest.Version, sha);
            return sha;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads release.json, which must be 1 byte to 2 MiB, and revalidates it against the caller's
    /// version and hash and the current settings. The staged setup.exe is only length-checked. It
    /// is then copied into a new random directory, and the copy is hashed. The returned package
    /// holds the copy's stream and pins, not the stage.
    /// </summary>
    public async Task<VerifiedInstallerPackage> OpenStagedInstallerAsync(
        string version,
        string sha,
        CancellationToken token)
    {
        string stage = StageDirectory(version, sha);
        using InstallerDirectoryPins stagePin = InstallerDirectoryPins.Acquire(stage);
        string metadataPath = Path.Combine(stage, "release.json");
        RequireNoReparsePoints(metadataPath);
        await using FileStream metadataFile = new(
            metadataPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            8192,
            FileOptions.Asynchronous);
        // The 2 MiB cap leaves room for base64: a manifest at the 1 MiB download limit grows to
        // about 1.4 MiB, plus the signature and URI.
        if (metadataFile.Length is <= 0 or > 2 * 1024 * 1024)
            throw new InvalidDataException("Недопустимый размер описания установщика.");
        var metadata = await JsonSerializer.DeserializeAsync<StagedMetadata>(
                           metadataFile,
                           JsonOptions,
                           token).ConfigureAwait(false) ??
                       throw new InvalidDataException("Нет описания скачанного установщика.");
        // Validating against the caller's version and hash means a release.json only passes if its
        // signed contents match the directory it was read from.
        var manifest = ValidateStagedMetadata(metadata, version, sha);
        long size = manifest.InstallerSizeBytes!.Value;
        string source = Path.Combine(stage, "setup.exe");
        RequireNoReparsePoints(source);
        await using FileStream input = new(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            80 * 1024,
            FileOptions.Asynchronous);
        if (input.Length != size)
            throw new CryptographicException(
                "Скачанный установщик повреждён. Проверьте обновления ещё раз.");
        string role = RoleForProduct(_updates.ProductName);
        // A fresh random directory on every call, unlike the per-instance _nonce, so each opened
        // package has its own copy.
        string directory = Path.Combine(_cacheRoot, role, version, Guid.NewGuid().ToString("N"));
        RequireNoReparsePoints(directory);
        Directory.CreateDirectory(directory);
        InstallerDirectoryPins pins = InstallerDirectoryPins.Acquire(directory);
        string path = Path.Combine(directory, "setup.exe");
        try
        {
            await using (FileStream output = new(
                             path,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             80 * 1024,
                             FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, token).ConfigureAwait(false);
            }
            // The hash is computed on the copy, so the bytes handed to the caller are the ones
            // actually verified.
            FileStream verified = await TryOpenVerifiedAsync(path, sha, size, token)
                                      .ConfigureAwait(false) ??
                                  throw new CryptographicException(
                                      "Копия установщика не прошла проверку.");
            return new VerifiedInstallerPackage(
                path,
                role,
                manifest,
                metadata.Manifest,
                metadata.Signature,
                metadata.ManifestUri,
                new Uri(manifest.InstallerUrl),
                verified,
                pins);
        }
        catch
        {
            // On failure the partial copy is deleted and the pins released before the original
            // exception is rethrown.
            try
            {
                RequireNoReparsePoints(path);
                File.Delete(path);
            }
            finally
            {
                pins.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Returns a read handle on the staged setup.exe opened without FileShare.Delete. On Windows,
    /// while the caller holds it, DeleteStage and pruning cannot remove that file.
    /// </summary>
    public IDisposable ReserveStagedInstaller(string version, string sha)
    {
        string path = Path.Combine(StageDirectory(version, sha), "setup.exe");
        RequireNoReparsePoints(path);
        return new FileStream(path, FileMode.Open,
                              FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// Deletes the stage of the installed release, then every other stage at or below its version,
    /// with none kept. A failure in the first delete propagates, while failures in pruning are
    /// swallowed.
    /// </summary>
    public void DiscardInstalledStage(VerifiedInstallerPackage installed)
    {
        DeleteStage(StageDirectory(installed.Version, installed.Sha256));
        PruneSupersededStages(
            installed.Version,
            installed.Sha256,
            retainPrevious: false);
    }

    private void PruneSupersededStages(
        string currentVersion,
        string currentHash,
        bool retainPrevious = true)
    {
        string currentStage = StageDirectory(currentVersion, currentHash);
        DirectoryInfo prepared = Directory.GetParent(currentStage)!.Parent!;
        // Cannot throw here, because StageDirectory has already accepted this version string.
        Version current = Version.Parse(currentVersion);
        try
        {
            // Skipping reparse points keeps enumeration from following redirected directories out
            // of the cache.
            EnumerationOptions options = new()
            {
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true
            };
            var candidates = new List<(Version Version, DirectoryInfo Directory)>();
            foreach (DirectoryInfo versionDirectory in prepared
                         .EnumerateDirectories("*", options))
            {
                if (!Version.TryParse(versionDirectory.Name, out Version? version) ||
                    version.Revision < 0 || version.ToString() !=
                    versionDirectory.Name ||
                    version > current)
                    continue;
                foreach (DirectoryInfo hashDirectory in versionDirectory
                             .EnumerateDirectories("*", options))
                {
                    if (hashDirectory.Name.Length == 64 &&
                        hashDirectory.Name.All(c => char.IsAsciiHexDigit(c)) &&
                        !string.Equals(
                            currentStage,
                            hashDirectory.FullName,
                            StringComparison.OrdinalIgnoreCase))
                        candidates.Add((version, hashDirectory));
                }
            }
            // Ties on version are broken by the most recent write time. Because the catch sits
            // outside the loop, the first failed deletion stops the remaining ones.
            foreach (var older in candidates
                         .OrderByDescending(item => item.Version)
                         .ThenByDescending(item =>
                             item.Directory.LastWriteTimeUtc)
                         .Skip(retainPrevious ? 1 : 0))
                DeleteStage(older.Directory.FullName);
        }
        catch (Exception exception) when (exception is IOException or
                                               InvalidDataException or
                                               UnauthorizedAccessException or
                                               Win32Exception) { }
    }

    /// <summary>
    /// Removes only the two known file names, then the directory without recursion. Any other entry
    /// left inside makes Directory.Delete throw and the directory remains.
    /// </summary>
    private static void DeleteStage(string directory)
    {
        using (InstallerDirectoryPins.Acquire(directory))
        {
            foreach (string name in new[] { "setup.exe", "release.json" })
            {
                string path = Path.Combine(directory, name);
                RequireNoReparsePoints(path);
                File.Delete(path);
            }
        }
        Directory.Delete(directory, recursive: false);
    }

    internal string StageDirectory(string version, string sha)
    {
        if (!Version.TryParse(version, out Version? parsed) ||
            parsed.Revision < 0 || parsed.ToString() != version ||
            sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigit))
            throw new InvalidDataException(
                "Недопустимая версия или контрольная сумма установщика.");
        return Path.Combine(
            _cacheRoot,
            "prepared",
            RoleForProduct(_updates.ProductName),
            version,
            sha.ToUpperInvariant());
    }

    /// <summary>
    /// Beyond the signature and exact version and hash, the record must still fit the current
    /// settings. Updates must be enabled, product and channel must match, and the version must not
    /// be older than the configured current one, with equal allowed. The recorded manifest URI must
    /// be trusted relative to the configured ManifestUrl, and the installer URL relative to that
    /// recorded URI. An unparsable configured version rejects the record.
    /// </summary>
    private Protocol.Updates.UpdateManifest ValidateStagedMetadata(
        StagedMetadata metadata,
        string version,
        string sha)
    {
        Protocol.Updates.UpdateManifest manifest = VerifyRecordedManifest(
            metadata.Manifest,
            metadata.Signature,
            RoleForProduct(_updates.ProductName),
            version,
            sha,
            _publicKey);
        if (!_updates.Enabled ||
            !ProductMatches(manifest.Product, _updates.ProductName) ||
            !string.Equals(
                manifest.Channel,
                _updates.Channel,
                StringComparison.OrdinalIgnoreCase) ||
            !Version.TryParse(
                _updates.CurrentVersion,
                out Version? current) ||
            Version.Parse(version) < current ||
            !UpdatePackageTrustPolicy.IsTrustedPackageUri(
                _updates.ManifestUrl,
                metadata.ManifestUri.AbsoluteUri,
                _server.InsecureHttpCompatibilityOrigin,
                _server) ||
            !UpdatePackageTrustPolicy.IsTrustedPackageUri(
                metadata.ManifestUri.AbsoluteUri,
                manifest.InstallerUrl,
                _server.InsecureHttpCompatibilityOrigin,
                _server))
            throw new InvalidDataException(
                "Скачанный установщик не соответствует выбранному каналу обновлений.");
        return manifest;
    }
}
