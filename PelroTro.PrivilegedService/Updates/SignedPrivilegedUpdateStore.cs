/*
 * Authenticates a signed release manifest, streams the matching ZIP into a per-update staging
 * folder, extracts it under strict path and size rules, and swaps the result into a fixed product
 * folder. Each step hands back a ticket: StageAsync yields a prepared ticket, Apply turns it into
 * an applied ticket, and Complete or Rollback ends it, while Discard drops an unapplied one. One
 * lock serializes every ticket change and folder exchange. A small journal in each staging folder
 * records the role and whether the swap was confirmed, and RecoverInterruptedUpdates reads it
 * after a restart to finish or undo a half-done exchange.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelroTro.PrivilegedService.Updates;

/// <summary>
/// Verifies and stages signed release archives without allowing the caller to
/// choose installation paths.
/// </summary>
public sealed class SignedPrivilegedUpdateStore
{
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErhkdqrIe9klAkPeD1G0PH0Cd4gUQ+FKT4wlK3ev5mr2VfnsStauOcoJUcdxkMAQ0nvE1aG470BHQs24qHz7/og==";
    /// <summary>
    /// Upper bound for the signed package size, 1 GiB, checked against the manifest before any
    /// bytes are read.
    /// </summary>
    private const long MaximumPackageBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Cap on the sum of declared uncompressed entry sizes, 2 GiB, so a small archive cannot expand
    /// without limit.
    /// </summary>
    private const long MaximumExpandedBytes = 2L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Archives must hold between 1 and this many entries.
    /// </summary>
    private const int MaximumEntries = 8192;

    /// <summary>
    /// All product folders and the hidden exchange folders (update, rollback, failed) sit directly
    /// under this root, so every Directory.Move here stays on one volume.
    /// </summary>
    private readonly string _installationRoot;
    /// <summary>
    /// Holds one subfolder per staged update, named by a 32-character hex id, with the package,
    /// payload and journal inside.
    /// </summary>
    private readonly string _stagingRoot;
    private readonly string _publicKey;
    /// <summary>
    /// Called on each installed uninstaller file before it is copied into a replacement.
    /// </summary>
    private readonly Action<string> _requireInstallerFileProtection;
    /// <summary>
    /// Uses the machine-wide program and shared data folders, the embedded PEM key and the
    /// protected-executable check, so callers cannot pick any path.
    /// </summary>
    public SignedPrivilegedUpdateStore()
        : this(
              Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                  "PelroTro"),
              Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                  "PelroTro", "Privileged", "Updates"),
              "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErhkdqrIe9klAkPeD1G0PH0Cd4gUQ+FKT4wlK3ev5mr2VfnsStauOcoJUcdxkMAQ0nvE1aG470BHQs24qHz7/og==\n-----END PUBLIC KEY-----",
              Security.ProtectedInstallation.RequireProtectedExecutable)
    { }

    internal SignedPrivilegedUpdateStore(
        string installationRoot,
        string stagingRoot,
        string verificationPublicKeyPem,
        Action<string>? requireInstallerFileProtection = null)
    {
        // Both roots are made absolute here so the parent walk in EnsureNoReparsePoints covers
        // every ancestor up to the drive root.
        _installationRoot = Path.GetFullPath(installationRoot);
        _stagingRoot = Path.GetFullPath(stagingRoot);
        _publicKey = verificationPublicKeyPem;
        // Without a supplied check, installer files only get the reparse-point test.
        _requireInstallerFileProtection = requireInstallerFileProtection
            ?? EnsureNoReparsePoints;
    }

    /// <summary>
    /// GetFixedTarget runs first and throws for unknown roles, so the gateway fallback in
    /// ApplicationName is never reached with an invalid role.
    /// </summary>
    public string GetFixedApplicationPath(string role)
        => Path.Combine(GetFixedTarget(role), ApplicationName(role));

    /// <summary>
    /// Guards both ticket sets and serializes all folder exchanges, so Apply, Complete, Rollback,
    /// Discard and recovery never interleave.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Tickets returned by StageAsync and not yet applied or discarded.
    /// </summary>
    private readonly HashSet<PreparedPrivilegedUpdate> _prepared = [];
    /// <summary>
    /// Tickets returned by Apply and not yet completed or rolled back.
    /// </summary>
    private readonly HashSet<AppliedPrivilegedUpdate> _applied = [];

    public IReadOnlyList<string> RecoverInterruptedUpdates()
        => RecoverInterruptedUpdates(null);

    /// <summary>
    /// The optional callback receives the role before an unconfirmed installation is swapped back,
    /// letting the caller require that product to be stopped first.
    /// </summary>
    internal IReadOnlyList<string> RecoverInterruptedUpdates(Action<string>? requireStopped)
    {
        lock (_gate)
        {
            // Live tickets own staging folders that this pass would delete, so recovery only runs
            // with no prepared or applied tickets.
            if (_prepared.Count != 0 || _applied.Count != 0)
            {
                throw new InvalidOperationException(
                    "Recovery requires an idle update store.");
            }
            EnsureNoReparsePoints(_stagingRoot);
            if (!Directory.Exists(_stagingRoot)) return [];
            var recovered = new List<string>();
            foreach (var directory in Directory.EnumerateDirectories(_stagingRoot))
            {
                var id = Path.GetFileName(directory);
                // Only folders whose names look like Guid "N" ids, 32 hex characters, are treated
                // as staging folders; others are left alone.
                if (id.Length != 32 || id.Any(c => !char.IsAsciiHexDigit(c))) continue;
                EnsureNoReparsePoints(directory);
                var journalPath = Path.Combine(directory, "transaction.json");
                // No journal means Apply never got past its first step, so the installed folder is
                // untouched and the stage is just removed.
                if (!File.Exists(journalPath)) { DeleteProtectedTree(directory); continue; }
                EnsureNoReparsePoints(journalPath);
                // The journal is one small JSON object, so anything over 4096 bytes is refused
                // before parsing.
                if (new FileInfo(journalPath).Length > 4096)
                    throw new InvalidDataException("Protected update journal is invalid.");
                // A JSON null literal deserializes to null and is reported as an empty journal.
                var journal = JsonSerializer.Deserialize<RecoveryJournal>(File.ReadAllBytes(journalPath))
                    ?? throw new InvalidDataException("Protected update journal is empty.");
                // An unknown role in the journal throws here, before any path built from it is
                // touched.
                var target = GetFixedTarget(journal.Role);
                var backup = Path.Combine(_installationRoot, "." + journal.Role + "-rollback-" + id);
                var payload = Path.Combine(_installationRoot, "." + journal.Role + "-update-" + id);
                EnsureNoReparsePoints(target);
                EnsureNoReparsePoints(backup);
                EnsureNoReparsePoints(payload);
                if (journal.Committed)
                {
                    // The replacement was confirmed by the service. A stale backup
                    // is only cleanup and must never roll the product back later.
                    DeleteProtectedTree(backup);
                }
                else if (Directory.Exists(backup))
                {
                    requireStopped?.Invoke(journal.Role);
                    var failed = Path.Combine(_installationRoot, "." + journal.Role + "-failed-" + id);
                    EnsureNoReparsePoints(failed);
                    // A leftover failed folder means an earlier Rollback or recovery had already
                    // moved the new build aside before stopping.
                    var resumedExchange = Directory.Exists(failed);
                    // Both present would mean two candidate installations, and neither is
                    // overwritten.
                    if (resumedExchange && Directory.Exists(target))
                        throw new InvalidDataException(
                            "Protected update recovery exchange path is occupied.");
                    // Example: Rollback moved target to failed and then stopped. Failed exists,
                    // target is gone and backup exists, so resumedExchange is true, no move
                    // happens here, and backup becomes target.
                    var movedReplacement = resumedExchange || Directory.Exists(target);
                    if (movedReplacement && !resumedExchange) Directory.Move(target, failed);
                    try { Directory.Move(backup, target); }
                    catch
                    {
                        // Puts the new build back if restoring the backup fails, so the product
                        // folder is not left missing.
                        if (movedReplacement) Directory.Move(failed, target);
                        throw;
                    }
                    DeleteProtectedTree(failed);
                    recovered.Add(journal.Role);
                }
                // Removes the copied payload that Apply may have left under the installation root,
                // then the staging folder and its journal.
                DeleteProtectedTree(payload);
                DeleteProtectedTree(directory);
            }
            return recovered;
        }
    }

    /// <summary>
    /// The manifest is checked before any file is written, and the stream is read only once,
    /// hashing and copying in the same pass.
    /// </summary>
    public async Task<PreparedPrivilegedUpdate> StageAsync(
        string role,
        Version installedVersion,
        ReadOnlyMemory<byte> exactManifestBytes,
        ReadOnlyMemory<byte> signatureFileBytes,
        Stream authenticatedClientZip,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authenticatedClientZip);
        if (!authenticatedClientZip.CanRead)
            throw new InvalidDataException("Update ZIP is not readable.");
        var target = GetFixedTarget(role);
        var manifest = AuthenticateManifest(role, installedVersion,
            exactManifestBytes.Span, signatureFileBytes.Span);
        EnsureNoReparsePoints(_installationRoot);
        EnsureNoReparsePoints(target);
        EnsureNoReparsePoints(_stagingRoot);
        // The second reparse check covers the case where the folder did not exist at the first
        // check.
        Directory.CreateDirectory(_stagingRoot);
        EnsureNoReparsePoints(_stagingRoot);

        // A fresh random id names the stage and later the exchange folders, which is how recovery
        // ties them together.
        var id = Guid.NewGuid().ToString("N");
        var stage = Path.Combine(_stagingRoot, id);
        Directory.CreateDirectory(stage);
        var zipPath = Path.Combine(stage, "package.zip");
        try
        {
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long copied = 0;
            await using (var file = new FileStream(zipPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 131072, FileOptions.WriteThrough |
                FileOptions.Asynchronous))
            {
                var buffer = new byte[131072]; int read;
                while ((read = await authenticatedClientZip.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
                {
                    // The checked addition and the running comparison stop reading as soon as the
                    // stream passes the signed size, rather than after filling the disk.
                    copied = checked(copied + read);
                    if (copied > manifest.SizeBytes)
                        throw new InvalidDataException("Update ZIP exceeds signed size.");
                    digest.AppendData(buffer.AsSpan(0, read));
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) pushes the data through the OS cache to the device before the hash
                // is trusted.
                file.Flush(true);
            }
            var sha = Convert.ToHexString(digest.GetHashAndReset());
            // Both checks are needed: a short stream passes the running size test, and the hash
            // catches same-size substitutes; the hex comparison ignores case.
            if (copied != manifest.SizeBytes ||
                !string.Equals(sha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update ZIP does not match its signed size and SHA-256.");

            var payload = Path.Combine(stage, "payload");
            Directory.CreateDirectory(payload);
            ExtractValidated(zipPath, payload, role, cancellationToken);
            var prepared = new PreparedPrivilegedUpdate(
                id, role, manifest.Version, sha.ToLowerInvariant(), stage, payload);
            lock (_gate) _prepared.Add(prepared);
            return prepared;
        }
        catch
        {
            // Any failure, including cancellation, removes the whole stage so no partial package
            // survives.
            DeleteProtectedTree(stage);
            throw;
        }
    }

    public AppliedPrivilegedUpdate Apply(PreparedPrivilegedUpdate prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        lock (_gate)
        {
            // The ticket is removed at once, so it cannot be applied twice, even if this call then
            // fails.
            if (!_prepared.Remove(prepared))
                throw new InvalidOperationException("Update ticket is unknown or has already been used.");
            var target = GetFixedTarget(prepared.Role);
            var replacement = Path.Combine(
                _installationRoot, "." + prepared.Role + "-update-" + prepared.Id);
            var backup = Path.Combine(
                _installationRoot, "." + prepared.Role + "-rollback-" + prepared.Id);
            EnsureNoReparsePoints(_installationRoot);
            EnsureNoReparsePoints(target);
            EnsureNoReparsePoints(prepared.PayloadDirectory);
            // Creating the root is a no-op in practice, since the target below must already exist.
            Directory.CreateDirectory(_installationRoot);
            if (Directory.Exists(replacement) || Directory.Exists(backup))
                throw new InvalidOperationException("Protected update exchange path is occupied.");

            bool movedCurrent = false;
            try
            {
                if (!Directory.Exists(target))
                    throw new DirectoryNotFoundException(
                        "The fixed installed product directory is missing.");
                // The uncommitted journal is written before anything under the installation root
                // changes, so a restart at any later step can be recovered.
                WriteRecoveryJournal(prepared.StageDirectory, prepared.Role);
                // The payload is first copied to a hidden sibling folder, so the final swap is two
                // renames on the same volume instead of a long copy into the live folder.
                CopyProtectedTree(prepared.PayloadDirectory, replacement);
                // The installer's uninstaller files are carried into the new build, since
                // extraction forbids the archive from shipping them.
                PreserveInstalledUninstallers(target, replacement);
                if (Directory.Exists(target))
                {
                    Directory.Move(target, backup);
                    movedCurrent = true;
                }
                // If this rename fails, the catch below moves the backup back, because target is
                // then missing.
                Directory.Move(replacement, target);
                // The applied ticket records whether a backup exists, which Complete and Rollback
                // use to decide what to delete or restore.
                var applied = new AppliedPrivilegedUpdate(prepared, movedCurrent);
                _applied.Add(applied);
                return applied;
            }
            catch
            {
                // Restores the old folder only if it was moved and nothing took its place; the
                // stage, journal included, is then deleted, so recovery has nothing left to redo.
                if (movedCurrent && !Directory.Exists(target)) Directory.Move(backup, target);
                DeleteProtectedTree(replacement);
                DeleteProtectedTree(prepared.StageDirectory);
                throw;
            }
        }
    }

    public void Complete(AppliedPrivilegedUpdate applied)
    {
        ArgumentNullException.ThrowIfNull(applied);
        lock (_gate)
        {
            if (!_applied.Contains(applied))
                throw new InvalidOperationException("Applied update ticket is unknown.");
            // Written before any deletion, so a restart midway leaves a committed journal and
            // recovery only clears the leftover backup.
            WriteRecoveryJournal(
                applied.Prepared.StageDirectory, applied.Role, committed: true);
            // The durable committed journal is the only authority needed to keep
            // the confirmed update if cleanup is interrupted by a restart.
            applied.Completed = true;
            if (applied.HadPreviousInstallation)
                DeleteProtectedTree(BackupPath(applied));
            DeleteProtectedTree(applied.Prepared.StageDirectory);
            // The ticket leaves the set only after cleanup, so a failed cleanup leaves a ticket
            // Complete can be called on again.
            _applied.Remove(applied);
        }
    }

    public void Rollback(AppliedPrivilegedUpdate applied)
    {
        ArgumentNullException.ThrowIfNull(applied);
        lock (_gate)
        {
            // Once Complete has set Completed, the old build can no longer be brought back through
            // this ticket.
            if (!_applied.Contains(applied) || applied.Completed)
                throw new InvalidOperationException(
                    "Applied update ticket is unknown or already committed.");
            var target = GetFixedTarget(applied.Role);
            var failed = Path.Combine(
                _installationRoot, "." + applied.Role + "-failed-" + applied.Prepared.Id);
            EnsureNoReparsePoints(target);
            EnsureNoReparsePoints(BackupPath(applied));
            // A leftover failed folder would be overwritten by the move, so the call stops
            // instead.
            if (Directory.Exists(failed))
                throw new InvalidOperationException("Protected rollback exchange path is occupied.");
            var movedReplacement = false;
            try
            {
                if (Directory.Exists(target))
                {
                    // The new build is moved aside before the backup comes in, because the backup
                    // cannot move onto an existing folder.
                    Directory.Move(target, failed);
                    movedReplacement = true;
                }
                // With no earlier installation, the target simply stays absent after the new build
                // is moved out.
                if (applied.HadPreviousInstallation)
                    Directory.Move(BackupPath(applied), target);
            }
            catch
            {
                // Puts the new build back only if the backup did not take its place, so the
                // product folder is not left empty.
                if (movedReplacement && !Directory.Exists(target)) Directory.Move(failed, target);
                throw;
            }
            // If this cleanup is interrupted, the journal is still uncommitted and recovery finds
            // the backup already gone.
            DeleteProtectedTree(failed);
            DeleteProtectedTree(applied.Prepared.StageDirectory);
            _applied.Remove(applied);
        }
    }

    /// <summary>
    /// Only for tickets that were never applied; nothing under the installation root has changed
    /// for them.
    /// </summary>
    public void Discard(PreparedPrivilegedUpdate prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        lock (_gate)
        {
            if (!_prepared.Remove(prepared))
                throw new InvalidOperationException("Update ticket is unknown.");
            DeleteProtectedTree(prepared.StageDirectory);
        }
    }

    /// <summary>
    /// Same naming rule Apply and recovery use for the backup, from role and stage id.
    /// </summary>
    private string BackupPath(AppliedPrivilegedUpdate applied)
        => Path.Combine(
            _installationRoot, "." + applied.Role + "-rollback-" + applied.Prepared.Id);

    /// <summary>
    /// Only these two roles exist; the gateway role lives in a folder named Client.
    /// </summary>
    private string GetFixedTarget(string role) => role switch
    {
        "engineer" => Path.Combine(_installationRoot, "Engineer"),
        "gateway" => Path.Combine(_installationRoot, "Client"),
        _ => throw new ArgumentOutOfRangeException(nameof(role), "Unknown PelroTro product role."),
    };

    /// <summary>
    /// Any role other than engineer maps to the gateway executable, so callers must have checked
    /// the role first.
    /// </summary>
    private static string ApplicationName(string role) => role switch
    {
        "engineer" => "PelroTro.MasterApp.exe",
        _ => "PelroTro.GatewayApp.exe",
    };

    /// <summary>
    /// Version holds the normalized text from Version.ToString, not the manifest's raw string.
    /// </summary>
    private sealed record SignedManifest(
        string Version, string Sha256, long SizeBytes);

    /// <summary>
    /// Committed stays false until Complete rewrites the journal.
    /// </summary>
    private sealed record RecoveryJournal(string Role, bool Committed = false);

    private SignedManifest AuthenticateManifest(
        string role,
        Version installedVersion,
        ReadOnlySpan<byte> raw,
        ReadOnlySpan<byte> signatureFile)
    {
        ArgumentNullException.ThrowIfNull(installedVersion);
        // The signature covers the exact raw bytes, and it is checked before the JSON is parsed at
        // all.
        if (!Verify(raw, signatureFile, _publicKey))
            throw new CryptographicException(
                "Release manifest signature was rejected.");
        using var document = JsonDocument.Parse(
            raw.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Release manifest must be an object.");
        // Duplicate names, compared ignoring case, are rejected so that GetProperty cannot pick
        // one of two conflicting values.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
            if (!names.Add(property.Name))
                throw new InvalidDataException("Duplicate release manifest property.");

        // A missing property makes GetProperty throw, and a value of the wrong JSON type makes
        // GetString or GetInt64 throw, so no field is optional.
        var product = root.GetProperty("product").GetString();
        var expectedProduct = role == "engineer"
            ? "PelroTro Engineer" : "PelroTro Gateway";
        // The gateway role also accepts a second, older product string.
        if (!string.Equals(product, expectedProduct, StringComparison.Ordinal) &&
            !(role == "gateway" && string.Equals(product, "PelroTro Client", StringComparison.Ordinal)))
            throw new InvalidDataException("Release manifest belongs to another product role.");
        if (root.GetProperty("channel").GetString() != "dev")
            throw new InvalidDataException("Release manifest channel is not permitted.");
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var productVersion) ||
            productVersion.Build < 0 || productVersion.Revision < 0 ||
            productVersion <= installedVersion)
            throw new InvalidDataException(
                "Release update version must be newer than the installed product.");
        var sha = root.GetProperty("sha256").GetString();
        // Exactly 64 hex characters, the width of a SHA-256 digest in hex.
        if (sha is null || sha.Length != 64 || sha.Any(c => !char.IsAsciiHexDigit(c)))
            throw new InvalidDataException("Release package SHA-256 is invalid.");
        var size = root.GetProperty("sizeBytes").GetInt64();
        // Zero or negative sizes are refused, so the copy in StageAsync always has a positive
        // bound.
        if (size <= 0 || size > MaximumPackageBytes)
            throw new InvalidDataException("Release package size is outside permitted bounds.");
        return new SignedManifest(
            productVersion.ToString(), sha, size);
    }

    internal static bool Verify(
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> signatureFile,
        string publicKey)
    {
        // Limits are checked before any decoding: manifest up to 1 MiB, signature file up to 4096
        // bytes.
        if (manifest.IsEmpty || manifest.Length > 1_048_576 ||
            signatureFile.IsEmpty || signatureFile.Length > 4096)
            return false;
        // Any byte above 127 fails early, so the ASCII decode below cannot substitute characters.
        foreach (var b in signatureFile) if (b > 127) return false;
        var encoded = Encoding.ASCII.GetString(signatureFile).Trim();
        // After trimming whitespace, only Base64 letters, digits, plus, slash and padding may
        // remain; line breaks inside the text fail here.
        if (encoded.Length == 0 || encoded.Any(c =>
            !(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=')))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKey);
            // The imported key must be 256 bits on one fixed named curve; a PEM of any other kind
            // or curve fails verification.
            if (ecdsa.KeySize != 256 ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                return false;
            // The signature is expected in DER sequence form, not the raw fixed-width form.
            return ecdsa.VerifyData(manifest, Convert.FromBase64String(encoded),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or ArgumentException)
        { return false; }
    }

    private static void ExtractValidated(
        string zipPath, string payload, string role, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaximumEntries)
            throw new InvalidDataException("Update archive entry count is invalid.");
        // Case-insensitive, matching how Windows compares file names, so "a.dll" and "A.DLL" count
        // as one.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        var expectedAuthority = ApplicationName(role);
        var otherAuthority = role == "engineer"
            ? "PelroTro.GatewayApp.exe"
            : "PelroTro.MasterApp.exe";
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = ValidateEntryPath(entry.FullName);
            // Directory entries are marked by a trailing slash in the archive name.
            var directory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            // The upper 16 bits of the external attributes carry a Unix mode, where type 0xA000
            // marks a symbolic link; bit 0x400 is the Windows reparse-point attribute.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 ||
                (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("Update archive contains a link.");
            if (!names.Add(relative))
                throw new InvalidDataException("Update archive contains duplicate Windows paths.");
            // Only the first path component is tested, so an uninstaller-shaped name is refused at
            // the payload root, where the installed uninstallers are later copied.
            if (IsInstallerFileName(
                    relative.Split(Path.DirectorySeparatorChar)[0]))
                throw new InvalidDataException(
                    "Update archive must not replace installer-owned uninstaller files.");
            // The other role's executable and anything whose path starts with the service's own
            // name are refused, so a package cannot carry them.
            if (string.Equals(relative, otherAuthority, StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith(
                     "PelroTro.PrivilegedService",
                     StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Update archive contains another product or privileged service.");
            // Uses the declared uncompressed size; the copy loop below holds the real data to that
            // same number.
            expanded = checked(expanded + entry.Length);
            if (entry.Length < 0 || expanded > MaximumExpandedBytes)
                throw new InvalidDataException("Expanded update archive is too large.");
            var destination = Path.Combine(payload, relative);
            // Checks the destination and every parent, since earlier entries created those
            // folders.
            EnsureNoReparsePoints(destination);
            if (directory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // CreateNew makes any second write to the same path throw.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                FileShare.None);
            var buffer = new byte[65536]; int read;
            while ((read = input.Read(buffer)) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stops as soon as real data passes the declared length, so a false header cannot
                // inflate one entry.
                if (output.Length + read > entry.Length)
                    throw new InvalidDataException("Update entry exceeds its declared size.");
                output.Write(buffer, 0, read);
            }
            // A short entry is rejected too, so every extracted file is exactly its declared size.
            if (output.Length != entry.Length)
                throw new InvalidDataException("Update entry size is inconsistent.");
        }
        // Example for the engineer role: MasterApp exe, dll and runtimeconfig.json, plus
        // appsettings.json, all at the payload root.
        foreach (var required in new[]
        {
            expectedAuthority,
            Path.ChangeExtension(expectedAuthority, ".dll"),
            Path.ChangeExtension(expectedAuthority, ".runtimeconfig.json"),
            "appsettings.json"
        })
            if (!File.Exists(Path.Combine(payload, required)))
                throw new InvalidDataException("Update archive lacks a required product file.");
        // Only a top-level credentials folder is checked.
        if (Directory.Exists(Path.Combine(payload, "credentials")))
            throw new InvalidDataException("Update archive must not contain user credentials.");
    }

    internal static string ValidateEntryPath(string path)
    {
        // Leading slashes reject rooted paths; a colon rules out drive letters and alternate data
        // streams.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 ||
            path[0] is '/' or '\\' || path.Contains(':') || path.Contains('\0'))
            throw new InvalidDataException("Unsafe update archive path.");
        // Both separators count, and a trailing slash from a directory entry is dropped before
        // splitting.
        var components = path.Replace('\\', '/').TrimEnd('/').Split('/');
        foreach (var component in components)
        {
            // Empty parts from doubled slashes, dot segments, and names ending in a space or dot,
            // which Windows silently trims, are refused along with control and wildcard
            // characters.
            if (component.Length == 0 || component is "." or ".." ||
                component.EndsWith(' ') || component.EndsWith('.') ||
                component.Any(c => c < ' ' || "<>\"|?*".Contains(c)))
                throw new InvalidDataException("Unsafe update archive path component.");
            // Windows device names stay reserved with any extension, so the part before the first
            // dot is tested. Example: "nul.txt" has stem "nul" and is rejected; "COM1.log" and
            // "LPT³" are too.
            var stem = component.Split('.')[0];
            if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
                (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                    stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                    stem[3] is >= '0' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9'))
                throw new InvalidDataException("Reserved Windows path in update archive.");
        }
        // Joined with the platform separator; "bin\\lib/x.dll" becomes bin, lib, x.dll combined.
        return Path.Combine(components);
    }

    internal static void EnsureNoReparsePoints(string path)
    {
        // Walks from the path up to the drive root, so a link in any ancestor is caught, not only
        // in the last part.
        var full = new DirectoryInfo(Path.GetFullPath(path));
        for (DirectoryInfo? node = full; node is not null; node = node.Parent)
        {
            try
            {
                if ((File.GetAttributes(node.FullName) &
                     FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(
                        "Reparse points are forbidden in privileged update paths.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Subfolders are copied before files; every source and destination is checked for reparse
    /// points first.
    /// </summary>
    private static void CopyProtectedTree(string source, string destination)
    {
        EnsureNoReparsePoints(source);
        EnsureNoReparsePoints(destination);
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyProtectedTree(directory,
                Path.Combine(destination, Path.GetFileName(directory)));
        foreach (var file in Directory.EnumerateFiles(source))
        {
            EnsureNoReparsePoints(file);
            var target = Path.Combine(destination, Path.GetFileName(file));
            EnsureNoReparsePoints(target);
            // Copies never overwrite, so a destination that already holds a file makes the copy
            // throw.
            File.Copy(file, target, overwrite: false);
        }
    }

    /// <summary>
    /// Matches names such as "unins000.exe": five letters, three digits, a dot and a three-letter
    /// extension, twelve characters in all.
    /// </summary>
    private static bool IsInstallerFileName(string name)
        => name.Length == 12 &&
           name.StartsWith("unins", StringComparison.OrdinalIgnoreCase) &&
           name.Substring(5, 3).All(char.IsAsciiDigit) &&
           name[8] == '.' &&
           (name.Substring(9).Equals("exe", StringComparison.OrdinalIgnoreCase) ||
            name.Substring(9).Equals("dat", StringComparison.OrdinalIgnoreCase) ||
            name.Substring(9).Equals("msg", StringComparison.OrdinalIgnoreCase));

    private void PreserveInstalledUninstallers(
        string installedRole, string replacement)
    {
        // Only files directly in the installed folder are considered.
        var installerFiles = Directory.EnumerateFiles(installedRole)
            .Where(file => IsInstallerFileName(Path.GetFileName(file))).ToArray();
        // Each uninstaller base name must have both its .exe and .dat; a .msg file is optional.
        // Example: unins000.msg alone demands unins000.exe and unins000.dat.
        foreach (var basename in installerFiles
            .Select(Path.GetFileNameWithoutExtension)
            .Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var extension in new[] { ".exe", ".dat" })
                if (!installerFiles.Any(file =>
                    Path.GetFileName(file).Equals(
                        basename + extension, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException(
                        "The installed Inno uninstaller pair is incomplete; repair installation first.");

        foreach (var installed in installerFiles)
        {
            EnsureNoReparsePoints(installed);
            // Each file must pass the protection check before its bytes are copied.
            _requireInstallerFileProtection(installed);
            var destination = Path.Combine(replacement, Path.GetFileName(installed));
            EnsureNoReparsePoints(destination);
            using var source = new FileStream(
                installed, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // Files over 64 MiB, and empty files, are refused.
            if (source.Length <= 0 || source.Length > 64L * 1024 * 1024)
                throw new InvalidDataException(
                    "Installed uninstaller file exceeds its permitted size.");
            // CreateNew is not expected to meet a file here, since extraction refused these names
            // at the payload root.
            using var target = new FileStream(destination, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, bufferSize: 64 * 1024,
                FileOptions.WriteThrough);
            source.CopyTo(target);
            // Forced to disk, like the package and journal, before the swap relies on it.
            target.Flush(true);
        }
    }

    /// <summary>
    /// Missing folders are a no-op, so cleanup can be called more than once.
    /// </summary>
    private static void DeleteProtectedTree(string path)
    {
        if (!Directory.Exists(path)) return;
        EnsureNoReparsePoints(path);
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            // Each entry is checked before recursion or deletion, so deletion does not follow a
            // link out of the tree.
            EnsureNoReparsePoints(entry);
            if (Directory.Exists(entry)) DeleteProtectedTree(entry);
            else File.Delete(entry);
        }
        Directory.Delete(path);
    }

    private static void WriteRecoveryJournal(
        string stage, string role, bool committed = false)
    {
        // The journal sits in the stage folder, named by the update id, which recovery reads back.
        var target = Path.Combine(stage, "transaction.json");
        EnsureNoReparsePoints(target);
        // The committed journal goes to a side file first and is renamed over the old one, so at
        // any moment the file on disk is either the old or the new full text.
        var temp = committed ? target + ".confirmed" : target;
        EnsureNoReparsePoints(temp);
        // CreateNew makes a second uncommitted write for the same stage throw.
        using (var journal = new FileStream(
            temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(journal, new RecoveryJournal(role, committed));
            journal.Flush(true);
        }
        if (committed)
            File.Move(temp, target, overwrite: true);
    }
}
