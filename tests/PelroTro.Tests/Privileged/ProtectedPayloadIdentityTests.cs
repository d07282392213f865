/*
 * Tests the content identity of a privileged payload folder. Compute hashes a directory tree into
 * an id, EnumerateFiles lists the files that feed it, IsPayloadId checks the id format, and
 * Require throws UnauthorizedAccessException when a folder no longer matches an id. The
 * constructor builds a fresh temp tree with a top-level executable and a file in a subfolder, so
 * every test starts from the same layout.
 */
using PelroTro.Privileged.Installation;
using Xunit;

namespace PelroTro.Tests.Privileged;

public sealed class ProtectedPayloadIdentityTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pelrotro-payload-").FullName;

    public ProtectedPayloadIdentityTests()
    {
        File.WriteAllText(Path.Combine(_root, "PelroTro.PrivilegedService.exe"), "service");
        Directory.CreateDirectory(Path.Combine(_root, "runtimes"));
        File.WriteAllText(Path.Combine(_root, "runtimes", "native.dll"), "native");
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Compute_IsStableAcrossCopiesAndAcceptedByRequire()
    {
        string id = ProtectedPayloadIdentity.Compute(_root);
        // A second folder in another temp location receives the same relative layout and bytes. An
        // equal id there shows the value depends on relative paths and contents, not on where the
        // root lives.
        string copy = Directory.CreateTempSubdirectory("pelrotro-payload-copy-").FullName;
        try
        {
            foreach (string file in ProtectedPayloadIdentity.EnumerateFiles(_root))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(_root, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            Assert.True(ProtectedPayloadIdentity.IsPayloadId(id));
            Assert.Equal(id, ProtectedPayloadIdentity.Compute(_root));
            Assert.Equal(id, ProtectedPayloadIdentity.Compute(copy));
            ProtectedPayloadIdentity.Require(copy, id);
        }
        finally { Directory.Delete(copy, true); }
    }

    [Theory]
    [InlineData("content")]
    [InlineData("added")]
    [InlineData("renamed")]
    public void Compute_ChangesWhenAFileChanges(string change)
    {
        string id = ProtectedPayloadIdentity.Compute(_root);
        string native = Path.Combine(_root, "runtimes", "native.dll");
        switch (change)
        {
            // One character of content changes, an empty extra file appears, or a file keeps its
            // bytes under a new name. Each change must alter the id and make Require refuse the
            // old one.
            case "content": File.WriteAllText(native, "nativf"); break;
            case "added": File.WriteAllText(Path.Combine(_root, "extra.dll"), ""); break;
            default: File.Move(native, Path.Combine(_root, "runtimes", "other.dll")); break;
        }
        Assert.NotEqual(id, ProtectedPayloadIdentity.Compute(_root));
        Assert.Throws<UnauthorizedAccessException>(() => ProtectedPayloadIdentity.Require(_root, id));
    }

    [Fact]
    public void EnumerateEntries_RefusesALink()
    {
        // A symbolic link inside the tree makes Compute throw instead of following or hashing it.
        File.CreateSymbolicLink(Path.Combine(_root, "link.dll"), Path.Combine(_root, "runtimes", "native.dll"));
        Assert.Throws<UnauthorizedAccessException>(() => ProtectedPayloadIdentity.Compute(_root));
    }

    /// <summary>
    /// Only exactly 64 lowercase hex characters pass. Upper-case digits, a 16-character value and a
    /// value starting with a path-like prefix are all refused.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", true)]
    [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    [InlineData("0123456789abcdef", false)]
    [InlineData("../123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    public void IsPayloadId_AcceptsOnlyLowercaseSha256Hex(string value, bool expected) =>
        Assert.Equal(expected, ProtectedPayloadIdentity.IsPayloadId(value));
}
