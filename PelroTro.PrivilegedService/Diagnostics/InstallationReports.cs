/*
 * Keeps a small on-disk queue of diagnostic records about installer outcomes, startup failures and
 * main-window openings, and uploads them one at a time. Queue serializes a record into a
 * GUID-named JSON file while holding the exclusive queue.lock file. RunAsync repeatedly calls
 * DeliverOneAsync, which takes the oldest unexpired record, signs its exact bytes with a
 * per-installation P-256 key and posts it. The file is deleted only when the reply echoes the
 * record's id and SHA-256. Each queue scan deletes records and temp files that are more than seven
 * days old.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelroTro.Privileged;
using PelroTro.PrivilegedService.Security;

namespace PelroTro.PrivilegedService.Diagnostics;

/// <summary>
/// The directory holds the records, lock, window markers and key. The enabled predicate gates Queue
/// by role, and http is used only for uploads.
/// </summary>
internal sealed class InstallationReports(string directory,
    Func<PrivilegedRole,bool> enabled,
    HttpClient http)
{
    internal static readonly Uri Destination = new("https://reports.example/portal/api/installation-reports");
    internal static string QueueDirectory => Path.Combine(
        ProtectedInstallation.State,"installation-reports");
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a failed send and the record stays
    /// queued. The client's own timeout is disabled because DeliverOneAsync applies a two-minute
    /// linked cancellation.
    /// </summary>
    internal static HttpClient CreateHttpClient() => new(new SocketsHttpHandler {
        AllowAutoRedirect=false,UseCookies=false,ConnectTimeout=TimeSpan.FromSeconds(5) }) {
            Timeout=Timeout.InfiniteTimeSpan };
    static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    static readonly byte[] KeyEntropy = "PelroTro.InstallationReports.v1"u8.ToArray();
    /// <summary>
    /// Limit caps the number of queued records, and MaxBytes caps one serialized record.
    /// </summary>
    const int Limit = 32,MaxBytes = 2048;
    /// <summary>
    /// This is the pause before the next delivery attempt. RunAsync resets it on every pass.
    /// </summary>
    TimeSpan _nextDelay;
    /// <summary>
    /// Returns null for an unrecognised operation. It returns 0 when reporting is disabled for the
    /// role or the record was queued, and 1 when Queue refuses the record.
    /// </summary>
    internal static int? RecordProvisioningOutcome(string operation) {
        var entry = operation switch {
            "--report-install-engineer-ok" => ((PrivilegedRole,bool)?)(PrivilegedRole.Engineer,true),
            "--report-install-engineer-failed" => (PrivilegedRole.Engineer,false),
            "--report-install-client-ok" => (PrivilegedRole.Client,true),
            "--report-install-client-failed" => (PrivilegedRole.Client,false),
            _ => null
        };
        if (entry is not { } value) return null;
        if (!EnabledForPublicProfile(value.Item1)) return 0;
        ProtectedInstallation.EnsurePrivateDirectory(QueueDirectory);
        using var http = CreateHttpClient();
        // Takes the version from the running executable's file version. Version.Parse throws if
        // that text is not a dotted version.
        var version = Version.Parse(
            FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion!);
        return new InstallationReports(QueueDirectory,EnabledForPublicProfile,http)
            .Queue(value.Item1,version,value.Item2,null) ? 0 : 1;
    }
    internal static bool EnabledForPublicProfile(PrivilegedRole role) {
        var root = ProtectedInstallation.RoleRoot(role);
        var path = Path.Combine(root,"appsettings.json");
        try {
            ProtectedInstallation.RequireProtectedExecutable(
                ProtectedInstallation.RoleExecutable(role));
            ProtectedInstallation.RequireProtectedPath(path);
            using var stream = File.OpenRead(path);
            if (stream.Length>256*1024) return false;
            using var document = JsonDocument.Parse(stream,new JsonDocumentOptions {
                CommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true });
            var root_json = document.RootElement;
            // A missing property or non-string URL throws KeyNotFoundException or
            // InvalidOperationException, which the filter turns into false. A string "true" fails
            // the ValueKind check.
            return root_json.TryGetProperty("ServerConnection",out var connection) &&
                connection.GetProperty("ServerBaseUrl").GetString()?.TrimEnd('/')==
                    Destination.GetLeftPart(UriPartial.Authority) &&
                root_json.TryGetProperty("Diagnostics",out var diagnostics) &&
                diagnostics.GetProperty("Enabled").ValueKind==JsonValueKind.True &&
                diagnostics.GetProperty("UploadEnabled").ValueKind==JsonValueKind.True;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or KeyNotFoundException) { return false; }
    }
    /// <summary>
    /// Exactly one outcome must be given. Returns false if the role is disabled or the queue is
    /// full, and true once the record is queued or is already recorded.
    /// </summary>
    internal bool Queue(PrivilegedRole role,Version version,bool? installed,
        StartupFailureReport? failure,bool windowOpened = false) {
        if (!enabled(role)) return false;
        if (failure is not null && !StartupFailureReport.IsValid(failure))
            throw new InvalidDataException("Invalid startup diagnostic fields.");
        // For example, installed=true together with windowOpened=true sums to 2 and throws.
        if ((installed is not null?1:0)+(failure is not null?1:0)+(windowOpened?1:0)!=1)
            throw new ArgumentException("Expected one installer outcome or startup failure.");
        using var queueLock = AcquireLock();
        var marker = WindowMarker(role);
        // The marker stops repeat window-opened reports. If it holds the plain ASCII version,
        // nothing is queued. If it holds a record for this version that is under seven days old,
        // that record is re-queued under its original id, unless its file still exists.
        if (windowOpened && File.Exists(marker)) {
            var markerBytes = File.ReadAllBytes(marker);
            if (markerBytes.AsSpan().SequenceEqual(
                Encoding.ASCII.GetBytes(version.ToString()))) return true;
            if (markerBytes.Length>0 && markerBytes[0]=='{') {
                var previous = JsonSerializer.Deserialize<Wire>(markerBytes,BrokerContract.Json);
                if (previous is not null && previous.Version==version.ToString() &&
                    DateTimeOffset.UtcNow-previous.ObservedUtc<Retention) {
                    var previousPath = Path.Combine(directory,previous.Id.ToString("N")+".json");
                    if (File.Exists(previousPath)) return true;
                    if (ReadQueue().Length>=Limit) return false;
                    WriteNew(previousPath,markerBytes);
                    return true;
                }
            }
        }
        if (ReadQueue().Length>=Limit) return false;
        var id = Guid.NewGuid();
        // A null installed can only mean a startup failure here, because the check above ensures
        // failure is then set.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Wire(id,DateTimeOffset.UtcNow,
            role==PrivilegedRole.Engineer?"engineer":"client",version.ToString(),
            Environment.OSVersion.Version.ToString(),
            windowOpened ? "main-window-opened" : installed is null ? "startup-failed" :
                installed==true ? "install-succeeded" : "install-failed",
            failure?.Code??"",failure?.Frames??[]),BrokerContract.Json);
        // An oversized record is refused rather than truncated.
        if (bytes.Length>MaxBytes) throw new InvalidDataException(
            "Installation diagnostic exceeds its size limit.");
        // The marker keeps the newest window record. A successful install removes it, so the next
        // window opening is reported again.
        if (windowOpened) WriteNew(marker,bytes,true);
        if (installed==true) File.Delete(marker);
        WriteNew(Path.Combine(directory,id.ToString("N")+".json"),bytes);
        return true;
    }
    /// <summary>
    /// After a delivered record the loop waits 2 seconds, and after an empty queue or a rejected
    /// send it waits 10 seconds. After a logged error, or a two-minute timeout that stop did not
    /// cause, it waits one minute. Cancelling stop during the delay or a send ends the loop with
    /// OperationCanceledException.
    /// </summary>
    internal async Task RunAsync(Action<Exception> log,CancellationToken stop) {
        while (!stop.IsCancellationRequested) {
            _nextDelay = TimeSpan.FromSeconds(2);
            try {
                if (!await DeliverOneAsync(stop).ConfigureAwait(false)
                    && _nextDelay == TimeSpan.FromSeconds(2))
                    _nextDelay = TimeSpan.FromSeconds(10);
            } catch (Exception error) when (error is not OperationCanceledException
                and not OutOfMemoryException) {
                log(error);
                _nextDelay = TimeSpan.FromMinutes(1);
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) {
                _nextDelay = TimeSpan.FromMinutes(1);
            }
            await Task.Delay(_nextDelay,stop).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// The lock is held only while a record is chosen and is released before signing and sending.
    /// This keeps Queue from blocking on the network and lets OpenKey take the lock again.
    /// </summary>
    internal async Task<bool> DeliverOneAsync(CancellationToken stop) {
        var queueLock = AcquireLock();
        byte[]? bytes = null;
        string? path = null;
        Wire? wire = null;
        try {
            // Files are taken oldest first. An unreadable file or one that deserializes to null is
            // deleted so it cannot block the queue.
            foreach (var file in ReadQueue())
                try { bytes = File.ReadAllBytes(file.FullName);
                    wire = JsonSerializer.Deserialize<Wire>(bytes,BrokerContract.Json);
                    if (wire is not null) {
                        path = file.FullName;
                        break;
                    }
                    file.Delete();
                } catch (Exception error) when (error is IOException or JsonException) { file.Delete(); }
        }
        finally { queueLock.Dispose(); }
        if (wire is null || bytes is null || path is null) return false;
        using var key = OpenKey();
        // The signature covers the stored bytes, and those same bytes travel base64-encoded as the
        // payload. keyId is the base64 SHA-256 of the SubjectPublicKeyInfo.
        var signature = key.SignData(bytes,HashAlgorithmName.SHA256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var payload = Convert.ToBase64String(bytes);
        // Base64 contains no characters that need JSON escaping, so plain interpolation yields
        // valid JSON.
        var json = $$"""{"payload":"{{payload}}","keyId":"{{Convert.ToBase64String(
            SHA256.HashData(publicKey))}}","publicKey":"{{Convert.ToBase64String(
            publicKey)}}","signature":"{{Convert.ToBase64String(signature)}}"}""";
        var content = new StringContent(json,Encoding.UTF8,"application/json");
        // Clearing the charset leaves the Content-Type as exactly application/json.
        content.Headers.ContentType!.CharSet = null;
        using var request = new HttpRequestMessage(HttpMethod.Post,Destination) { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var response = await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,
            timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode ||
            response.Content.Headers.ContentLength is > 512) return false;
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token)
            .ConfigureAwait(false);
        // The buffer is one byte larger than the limit, so a body longer than 512 bytes reads 513
        // and is rejected even without a Content-Length.
        var receiptBuffer = new byte[513];
        var total = await stream.ReadAtLeastAsync(receiptBuffer,receiptBuffer.Length,false,
            timeout.Token).ConfigureAwait(false);
        if (total>512) return false;
        var receipt = JsonSerializer.Deserialize<Receipt>(
            receiptBuffer.AsSpan(0,total),BrokerContract.Json);
        // Only a receipt that echoes the id and the lowercase hex SHA-256 of the payload removes
        // the file. A malformed receipt throws JsonException, which RunAsync logs.
        if (receipt?.Id==wire.Id && receipt.Sha256==Convert.ToHexString(
            SHA256.HashData(bytes)).ToLowerInvariant()) {
            File.Delete(path); return true; }
        return false;
    }
    string WindowMarker(PrivilegedRole role) => Path.Combine(directory,role+"-main-window.version");
    FileStream AcquireLock() {
        var path = Path.Combine(directory,"queue.lock");
        // Retries sharing violations, which are Win32 error 32, up to 12 times at 10 ms intervals.
        // After that the IOException propagates.
        for(var attempts=0;;attempts++) try { return new(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
        catch(IOException error) when((error.HResult&0xFFFF)==32 && attempts<12) { Thread.Sleep(10); }
    }
    /// <summary>
    /// Counts only 32-hex-digit GUID names, so lock, marker and key files never appear. Expired
    /// records are deleted, and the rest are returned in creation order.
    /// </summary>
    FileInfo[] ReadQueue() {
        var cutoff = DateTime.UtcNow-Retention;
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.tmp").Where(file=>file.CreationTimeUtc<cutoff))
            file.Delete();
        var files = new DirectoryInfo(directory).EnumerateFiles("*.json")
            .Where(file=>Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name),"N",out _))
            .OrderBy(file=>file.CreationTimeUtc).ToArray();
        foreach (var file in files.Where(file=>file.CreationTimeUtc<cutoff)) file.Delete();
        return files.Where(file=>file.CreationTimeUtc>=cutoff).ToArray();
    }
    /// <summary>
    /// The lock keeps concurrent processes from each creating a different key. DPAPI with
    /// CurrentUser scope ties the key file to the running account.
    /// </summary>
    ECDsa OpenKey() {
        using var keyLock = AcquireLock();
        var path = Path.Combine(directory,"installation-key.bin");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try {
            if (File.Exists(path)) {
                var length = new FileInfo(path).Length;
                if (length is < 1 or > 4096) throw new CryptographicException("Invalid local installation identity.");
                var packed = ProtectedData.Unprotect(File.ReadAllBytes(path),KeyEntropy,
                    DataProtectionScope.CurrentUser);
                try {
                    // Trailing bytes or a key size other than 256 bits are rejected. The decrypted
                    // PKCS#8 bytes are zeroed either way.
                    key.ImportPkcs8PrivateKey(packed,out var read);
                    if (read!=packed.Length || key.KeySize!=256) throw new CryptographicException(
                        "Invalid local installation identity.");
                } finally { CryptographicOperations.ZeroMemory(packed); }
            } else {
                var pkcs8 = key.ExportPkcs8PrivateKey();
                try {
                    WriteNew(path,ProtectedData.Protect(pkcs8,KeyEntropy,
                        DataProtectionScope.CurrentUser));
                } finally { CryptographicOperations.ZeroMemory(pkcs8); }
            }
            return key;
        } catch { key.Dispose(); throw; }
    }
    /// <summary>
    /// Writes and flushes a unique temp file, then moves it into place, so readers never see a
    /// partial file. Without overwrite, the move throws if the target exists. After a successful
    /// move, the temp path is gone and the delete does nothing.
    /// </summary>
    static void WriteNew(string path,byte[] bytes,bool overwrite = false) {
        var temp = path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            using (var stream = new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                stream.Write(bytes); stream.Flush(true);
            }
            File.Move(temp,path,overwrite);
        } finally { File.Delete(temp); }
    }
    /// <summary>
    /// Wire is the queued record and the signed payload. Receipt is the server's acknowledgement.
    /// </summary>
    private sealed record Wire(Guid Id,DateTimeOffset ObservedUtc,string Role,string Version,
        string WindowsVersion,string Kind,string Code,string[] Frames);
    private sealed record Receipt(Guid Id,string Sha256);
}
