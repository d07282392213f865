/*
 * Tests parsing of a release file inventory for one privileged role, and matching installed
 * program files against it by relative path, SHA-256 and size. The Json helper builds an inventory
 * with a role, a main executable and one library, and can append extra entries, so each case
 * changes only one field.
 */
using PelroTro.Privileged;
using PelroTro.Privileged.Installation;
using Xunit;

namespace PelroTro.Tests.Privileged;

public sealed class ReleaseFileInventoryTests
{
    /// <summary>
    /// Two distinct 64-character hex values, one for each listed file.
    /// </summary>
    private static readonly string AppHash = new('a', 64), LibHash = new('b', 64);

    private static string Json(string role = "engineer", string exe = "PelroTro.MasterApp.exe", string extra = "") => $$"""
        {"role":"{{role}}","files":[
          {"relativePath":"{{exe}}","sha256":"{{AppHash}}","sizeBytes":100},
          {"relativePath":"lib/PelroTro.Core.dll","sha256":"{{LibHash}}","sizeBytes":42}{{extra}}]}
        """;

    [Fact]
    public void MatchesProgramFile_ByHashAndSize()
    {
        var inventory = ReleaseFileInventory.Parse(PrivilegedRole.Engineer, Json());
        string lib = Path.Combine("lib", "PelroTro.Core.dll");
        // Matching accepts the platform separator in the relative path and upper-case hex. A size
        // of 43 against 42, the other file's hash, the library name without its folder, a
        // parent-directory path and a malformed hash all fail; the size argument may be omitted.
        Assert.True(inventory.MatchesProgramFile(lib, LibHash.ToUpperInvariant(), 42));
        Assert.False(inventory.MatchesProgramFile(lib, LibHash, 43));
        Assert.False(inventory.MatchesProgramFile(lib, AppHash, 42));
        Assert.False(inventory.MatchesProgramFile("PelroTro.Core.dll", LibHash, 42));
        Assert.False(inventory.MatchesProgramFile("../lib/PelroTro.Core.dll", LibHash));
        Assert.False(inventory.MatchesProgramFile(lib, "not-a-hash"));
        // An inventory without a payload id reports null.
        Assert.Null(inventory.PrivilegedPayloadId);
    }

    /// <summary>
    /// Refused inventories: a role other than the requested engineer, another role's executable, an
    /// entry under logs/, a .txt entry, and a second entry for the library path with a different
    /// size.
    /// </summary>
    [Theory]
    [InlineData("gateway", "PelroTro.MasterApp.exe", "")]
    [InlineData("engineer", "PelroTro.GatewayApp.exe", "")]
    [InlineData("engineer", "PelroTro.MasterApp.exe", ",{\"relativePath\":\"logs/x.dll\",\"sha256\":\"" + "cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc\"}")]
    [InlineData("engineer", "PelroTro.MasterApp.exe", ",{\"relativePath\":\"notes.txt\",\"sha256\":\"" + "cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc\"}")]
    [InlineData("engineer", "PelroTro.MasterApp.exe", ",{\"relativePath\":\"lib/PelroTro.Core.dll\",\"sha256\":\"" + "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb\",\"sizeBytes\":41}")]
    public void Parse_RefusesAnotherProductOrNonProgramEntry(string role, string exe, string extra) =>
        Assert.Throws<InvalidDataException>(() => ReleaseFileInventory.Parse(PrivilegedRole.Engineer, Json(role, exe, extra)));
}
