using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Logging;
using Xunit;

namespace PelroTro.Tests.Diagnostics;

public sealed class RedactionTests
{
    [Theory]
    [InlineData("{\"token\":\"abc123\",\"user\":\"ivan\"}", "abc123")]
    [InlineData("{\"Password\" : \"p@ss w0rd\"}", "p@ss w0rd")]
    [InlineData("connect password=hunter2; retry", "hunter2")]
    [InlineData("Authorization=BearerXYZ,next", "BearerXYZ")]
    public void LogRedactorRemovesSecrets(string message, string secret)
    {
        var redacted = LogRedactor.Redact(message);

        Assert.DoesNotContain(secret, redacted);
        Assert.Contains("[REDACTED]", redacted);
    }

    [Fact]
    public void LogRedactorKeepsOrdinaryText()
    {
        Assert.Equal("Сессия открыта user=ivan", LogRedactor.Redact("Сессия открыта user=ivan"));
    }

    [Theory]
    [InlineData("Authorization: Bearer eyJhbGciOi.secret", "eyJhbGciOi.secret")]
    [InlineData("saved to C:\\Users\\ivan\\Documents\\plan.dwg", "ivan")]
    [InlineData("opened /home/ivan/.config/pelrotro/key.pem", "ivan")]
    [InlineData("server http://10.20.30.40:8080/api failed", "10.20.30.40")]
    [InlineData("peer 192.168.1.15:3389 lost", "192.168.1.15")]
    public void DiagnosticTextRemovesSecretsPathsAndAddresses(string text, string secret)
    {
        Assert.DoesNotContain(secret, DiagnosticRedactor.RedactText(text));
    }

    [Fact]
    public void DiagnosticMetadataRedactsSensitiveKeysAndNestedValues()
    {
        var redacted = DiagnosticRedactor.RedactMetadata(new Dictionary<string, object?>
        {
            ["refreshToken"] = "r-123",
            ["attempts"] = 2,
            ["file"] = "D:\\Проекты\\схема.pdf",
            ["details"] = new { password = "p1", target = "/srv/share/ivan.txt", count = 3 }
        });

        Assert.Equal("[redacted]", redacted["refreshToken"]);
        Assert.Equal(2, redacted["attempts"]);
        Assert.DoesNotContain("Проекты", (string)redacted["file"]!);
        var details = Assert.IsType<Dictionary<string, object?>>(redacted["details"]);
        Assert.Equal("[redacted]", details["password"]);
        Assert.DoesNotContain("ivan", (string)details["target"]!);
        Assert.Equal(3, ((System.Text.Json.JsonElement)details["count"]!).GetInt32());
    }
}
