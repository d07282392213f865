/*
 * Rebuilds an update ZIP at a new file path from a signed JSON layout that lists each entry's
 * local header, compressed size and hashes, plus the trailing bytes. RebuildAsync first checks
 * that layout against the manifest's total size, then writes each header followed by that entry's
 * compressed bytes. Those bytes come from an earlier identical entry already in the output, from
 * re-deflating a matching installed file, or from an HTTP range request, tried in that order. The
 * helpers share one FileStream and buffer and move its Position, so they must run one at a time in
 * entry order. Finally the whole file is hashed against the manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Updates;

namespace PelroTro.Transport.Updates;

/// <summary>
/// Rebuilds an update ZIP byte-for-byte from its signed layout, reusing
/// unchanged installed files and previously downloaded ZIP ranges.
/// </summary>
internal static class UpdateZipRanges
{
    /// <summary>
    /// Web defaults match properties case-insensitively in camelCase, and the byte[] fields are
    /// read from base64 strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps manifest.SizeBytes at 1 GiB.
    /// </summary>
    private const long MaximumZipBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Caps the sum of every entry's uncompressed Size at 2 GiB.
    /// </summary>
    private const long MaximumExpandedBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Trailer holds every byte after the last entry's data, so it must be at least the 22-byte
    /// end-of-central-directory record.
    /// </summary>
    private sealed record Layout(Entry[] Entries, byte[] Trailer);

    /// <summary>
    /// Header is the entry's raw local header, at least the 30-byte fixed part, and
    /// CompressedSha256 covers only the data that follows it.
    /// </summary>
    private sealed record Entry(
        string Path,
        byte[] Header,
        long CompressedSize,
        string CompressedSha256,
        long Size,
        string Sha256);

    internal sealed record Statistics(
        long DownloadedBytes,
        int LocalEntries,
        int RepeatedEntries);

    /// <summary>
    /// Progress receives completed entries, total entries and bytes downloaded so far; the
    /// destination file must not already exist.
    /// </summary>
    internal static async Task<Statistics> RebuildAsync(
        UpdateManifest manifest,
        string installedDirectory,
        string destination,
        Func<RangeHeaderValue, CancellationToken, Task<HttpResponseMessage>> request,
        ServerConnectionOptions server,
        CancellationToken token,
        Action<int, int, long>? progress = null)
    {
        var layout = manifest.ZipRanges is { } raw
            ? JsonSerializer.Deserialize<Layout>(raw, JsonOptions)
            : null;
        // Between 1 and 8192 entries are accepted, with a trailer of 22 to 524288 bytes.
        if (layout?.Entries is not { Length: > 0 and <= 8192 } ||
            layout.Trailer is not { Length: >= 22 and <= 524288 } ||
            manifest.SizeBytes <= 0 ||
            manifest.SizeBytes > MaximumZipBytes)
            throw new InvalidDataException("Invalid update ZIP layout.");

        // Headers, compressed data and trailer must add up exactly to the signed size; for
        // example, a 22-byte trailer plus one 40-byte header and 100 compressed bytes requires
        // SizeBytes of 162.
        long expectedLength = layout.Trailer.Length, expectedExpanded = 0;
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in layout.Entries)
        {
            // Paths use '/' only; empty segments, segments ending in '.' or a space (which also
            // rejects "." and ".."), ':' and invalid file name characters are refused, and
            // duplicates are compared case-insensitively. An empty file must have empty compressed
            // data, and vice versa.
            if (entry is null || entry.Header is not { Length: >= 30 and <= 4096 } ||
                entry.CompressedSize < 0 || entry.CompressedSize > manifest.SizeBytes ||
                entry.Size is < 0 or > MaximumExpandedBytes ||
                entry.CompressedSize == 0 != (entry.Size == 0) ||
                !IsSha256(entry.Sha256) || !IsSha256(entry.CompressedSha256) ||
                string.IsNullOrEmpty(entry.Path) || entry.Path.Contains('\\') ||
                entry.Path.Contains(':') || !paths.Add(entry.Path) ||
                entry.Path.Split('/').Any(part => part.Length == 0 ||
                    part.EndsWith('.') || part.EndsWith(' ') ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new InvalidDataException("Invalid update ZIP entry.");
            expectedLength += entry.Header.Length + entry.CompressedSize;
            expectedExpanded += entry.Size;
            // Checking inside the loop stops early, before a long list of entries can push the
            // running totals far past the limits.
            if (expectedLength > manifest.SizeBytes || expectedExpanded > MaximumExpandedBytes)
                throw new InvalidDataException("Update ZIP layout exceeds its signed size or expansion limit.");
        }
        if (expectedLength != manifest.SizeBytes)
            throw new InvalidDataException("Update ZIP layout has an incorrect size.");

        // Read access is needed because earlier entries are copied back out of this file and the
        // result is hashed at the end.
        await using var archive = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            81920,
            FileOptions.Asynchronous);
        var buffer = new byte[81920];
        // Maps an entry's uppercased compressed hash and size to the offset of its first copy in
        // the output, so repeated content is fetched once.
        var retrieved = new Dictionary<(string Hash, long Size), long>();
        long downloaded = 0;
        long lastProgress = 0;
        int completed = 0, local = 0, repeated = 0;
        // Reports at most every 250 ms; lastProgress of zero means nothing has been reported yet,
        // so the first call always goes through.
        void Report()
        {
            if (progress is null || (lastProgress != 0 &&
                    Stopwatch.GetElapsedTime(lastProgress) < TimeSpan.FromMilliseconds(250)))
                return;
            progress(completed, layout.Entries.Length, downloaded);
            lastProgress = Stopwatch.GetTimestamp();
        }
        void AddDownloaded(int bytes)
        {
            downloaded += bytes;
            Report();
        }

        foreach (var entry in layout.Entries)
        {
            await archive.WriteAsync(entry.Header, token);
            // Empty entries have no data after their header.
            if (entry.CompressedSize == 0)
            {
                // The last entry skips the throttled report because the unconditional call after
                // the trailer covers it.
                if (++completed < layout.Entries.Length) Report();
                continue;
            }
            // Because the output matches the remote ZIP byte for byte, this position is also the
            // entry's offset on the server.
            long offset = archive.Position;
            var key = (entry.CompressedSha256.ToUpperInvariant(), entry.CompressedSize);
            if (retrieved.TryGetValue(key, out long source))
            {
                // The earlier copy ends before this offset, so source and destination never
                // overlap.
                await CopyPreviousEntryAsync(archive, source, offset, entry.CompressedSize, buffer, token);
                ++repeated;
            }
            else if (await TryCompressInstalledFileAsync(
                         installedDirectory, entry, archive, offset, buffer, token))
            {
                ++local;
            }
            else
            {
                // Discard any incomplete current-entry bytes from a local compression attempt.
                archive.SetLength(offset);
                // DownloadEntryAsync takes its range start from Position, so it must point back at
                // the entry's start.
                archive.Position = offset;
                await DownloadEntryAsync(
                    manifest, entry, archive, request, server, buffer, token, AddDownloaded);
            }
            // TryAdd keeps the first offset when the same content appears again.
            retrieved.TryAdd(key, offset);
            if (++completed < layout.Entries.Length) Report();
        }

        await archive.WriteAsync(layout.Trailer, token);
        progress?.Invoke(layout.Entries.Length, layout.Entries.Length, downloaded);
        // Hashes the whole file from the start, including any copied entries, which are not
        // checked again on their own.
        archive.Position = 0;
        if (!Matches(await SHA256.HashDataAsync(archive, token), manifest.Sha256))
            throw new InvalidDataException("Reconstructed update ZIP does not match its signed SHA-256.");
        return new Statistics(downloaded, local, repeated);
    }


    /// <summary>
    /// Returns false, possibly leaving partial bytes after offset, when the file is missing,
    /// unreadable, reached through a reparse point, or differs in size or hash. It also returns
    /// false when Optimal deflate does not reproduce the exact signed compressed bytes.
    /// </summary>
    private static async Task<bool> TryCompressInstalledFileAsync(
        string root,
        Entry entry,
        FileStream archive,
        long offset,
        byte[] buffer,
        CancellationToken token)
    {
        FileStream input;
        try
        {
            var path = root;
            foreach (var part in entry.Path.Split('/'))
            {
                path = Path.Combine(path, part);
                // Every segment on the way down is checked, so a linked directory is refused as
                // well as a linked file.
                if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    return false;
            }
            input = File.OpenRead(path);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        await using (input)
        {
            if (input.Length != entry.Size ||
                !Matches(await SHA256.HashDataAsync(input, token), entry.Sha256))
                return false;

            input.Position = 0;
            // Disposing the deflate stream at the end of this block flushes its final block, so
            // the length check below sees the complete output; leaveOpen keeps the archive usable.
            await using var deflate = new DeflateStream(archive, CompressionLevel.Optimal, leaveOpen: true);
            await input.CopyToAsync(deflate, buffer.Length, token);
        }
        // A different length means this compressor's output differs from the one that built the
        // ZIP.
        if (archive.Position - offset != entry.CompressedSize)
            return false;

        // Reads back the bytes just written to compare them with the signed compressed hash.
        archive.Position = offset;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long remaining = entry.CompressedSize;
        while (remaining > 0)
        {
            int count = (int)Math.Min(remaining, buffer.Length);
            await archive.ReadExactlyAsync(buffer.AsMemory(0, count), token);
            hash.AppendData(buffer.AsSpan(0, count));
            remaining -= count;
        }
        return Matches(hash.GetHashAndReset(), entry.CompressedSha256);
    }

    /// <summary>
    /// Copies in buffer-sized chunks, moving Position between the read and the write for each
    /// chunk.
    /// </summary>
    private static async Task CopyPreviousEntryAsync(
        FileStream archive,
        long source,
        long destination,
        long remaining,
        byte[] buffer,
        CancellationToken token)
    {
        while (remaining > 0)
        {
            int count = (int)Math.Min(remaining, buffer.Length);
            archive.Position = source;
            await archive.ReadExactlyAsync(buffer.AsMemory(0, count), token);
            archive.Position = destination;
            await archive.WriteAsync(buffer.AsMemory(0, count), token);
            source += count;
            destination += count;
            remaining -= count;
        }
    }

    private static async Task DownloadEntryAsync(
        UpdateManifest manifest,
        Entry entry,
        FileStream archive,
        Func<RangeHeaderValue, CancellationToken, Task<HttpResponseMessage>> request,
        ServerConnectionOptions server,
        byte[] buffer,
        CancellationToken token,
        Action<int> downloaded)
    {
        long from = archive.Position;
        // Range ends are inclusive: an entry at 1000 with 500 compressed bytes asks for 1000-1499.
        long to = from + entry.CompressedSize - 1;
        using var response = await request(new RangeHeaderValue(from, to), token);
        var headers = response.Content.Headers;
        var range = headers.ContentRange;
        // Requires 206 with an exact bytes Content-Range, a total matching the signed size, a
        // matching Content-Length if one is sent, no content encoding, and a trusted final request
        // URI, which may differ from the first one after redirects.
        if (response.StatusCode != HttpStatusCode.PartialContent ||
            !string.Equals(range?.Unit, "bytes", StringComparison.OrdinalIgnoreCase) ||
            range?.From != from || range.To != to ||
            range.Length != manifest.SizeBytes ||
            headers.ContentLength is { } length && length != entry.CompressedSize ||
            headers.ContentEncoding.Count != 0 ||
            !UpdatePackageTrustPolicy.IsTrustedManifestResponse(
                manifest.PackageUrl,
                response.RequestMessage?.RequestUri ?? new Uri(manifest.PackageUrl),
                server))
            throw new InvalidDataException("Update server did not return the requested ZIP range.");

        await using var stream = await OpenResponseStreamAsync(response, token);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long remaining = entry.CompressedSize;
        while (remaining > 0)
        {
            int count = (int)Math.Min(remaining, buffer.Length);
            int bytes = await ReadResponseAsync(stream, buffer.AsMemory(0, count), token);
            // A zero-byte read before the entry is complete means the response was cut short.
            if (bytes == 0)
                throw new InvalidDataException("Update ZIP range ended early.");
            hash.AppendData(buffer.AsSpan(0, bytes));
            await archive.WriteAsync(buffer.AsMemory(0, bytes), token);
            remaining -= bytes;
            // Progress counts each chunk as soon as it is written.
            downloaded(bytes);
        }
        // Ranges have inclusive byte ends; no response bytes may remain.
        if (await ReadResponseAsync(stream, buffer.AsMemory(0, 1), token) != 0 ||
            !Matches(hash.GetHashAndReset(), entry.CompressedSha256))
            throw new InvalidDataException("Update ZIP range does not match its signed SHA-256.");
    }

    private static async Task<Stream> OpenResponseStreamAsync(
        HttpResponseMessage response,
        CancellationToken token)
    {
        return await response.Content.ReadAsStreamAsync(token);
    }

    private static async ValueTask<int> ReadResponseAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken token) => await stream.ReadAsync(buffer, token);

    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value?.Length == 64 && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Convert.ToHexString yields uppercase, so the comparison ignores case.
    /// </summary>
    private static bool Matches(byte[] hash, string expected) =>
        string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
}
