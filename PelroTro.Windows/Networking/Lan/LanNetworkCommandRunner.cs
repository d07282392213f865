using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PelroTro.Windows.Networking.Lan;

/// <summary>Runs the LAN PowerShell scripts and source-bound pings (ping.exe -S) for the LAN service.</summary>
public sealed partial class LanNetworkCommandRunner : ILanNetworkCommandRunner
{
    private readonly IPowerShellCommandRunner _powerShell;

    public LanNetworkCommandRunner(IPowerShellCommandRunner? powerShell = null)
        => _powerShell = powerShell ?? new PowerShellCommandRunner();

    public async Task RunPowerShellAsync(string script, CancellationToken cancellationToken = default)
        => await CapturePowerShellAsync(script, cancellationToken).ConfigureAwait(false);

    public async Task<string> CapturePowerShellAsync(string script, CancellationToken cancellationToken = default)
    {
        var result = await _powerShell.RunAsync(
            "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)" + Environment.NewLine +
            "$ErrorActionPreference = 'Stop'" + Environment.NewLine +
            "$ProgressPreference = 'SilentlyContinue'" + Environment.NewLine + script,
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw PowerShellNetworkConfigurationException.FromResult("lan", result);
        }

        return result.Stdout;
    }

    public async Task<LanScanReply> PingFromAddressAsync(
        string sourceAddress,
        string targetAddress,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        var source = IPAddress.Parse(sourceAddress).ToString();
        var target = IPAddress.Parse(targetAddress).ToString();
        timeoutMs = Math.Clamp(timeoutMs, 100, 10_000);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "ping.exe"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = ConsoleEncoding(),
                CreateNoWindow = true
            }
        };
        foreach (var argument in new[] { "-n", "1", "-w", timeoutMs.ToString(CultureInfo.InvariantCulture), "-S", source, target })
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        try
        {
            process.Start();
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var (responded, roundtrip) = ParsePingOutput(output, target);
            return new LanScanReply(target, responded, roundtrip, responded ? "" : "Нет ответа");
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }

            throw;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            return new LanScanReply(target, false, null, ex.Message);
        }
    }

    /// <summary>
    /// Reads one ping.exe reply in any language: a reply line names the target and carries "TTL=";
    /// "Destination host unreachable" lines from a router carry no TTL and do not count.
    /// </summary>
    public static (bool Responded, long? RoundtripTimeMs) ParsePingOutput(string output, string target)
    {
        foreach (var line in (output ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!line.Contains("TTL=", StringComparison.OrdinalIgnoreCase) || !ContainsAddress(line, target))
            {
                continue;
            }

            var time = RoundtripPattern().Match(line);
            if (!time.Success)
            {
                return (true, null);
            }

            var value = long.Parse(time.Groups["value"].Value, CultureInfo.InvariantCulture);
            return (true, time.Groups["less"].Success ? 0 : value);
        }

        return (false, null);
    }

    // ping.exe writes in the console's OEM code page (866 for Russian Windows).
    private static Encoding ConsoleEncoding()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var page = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
        return page > 0 ? Encoding.GetEncoding(page) : Encoding.ASCII;
    }

    private static bool ContainsAddress(string line, string target)
    {
        var index = line.IndexOf(target, StringComparison.Ordinal);
        while (index >= 0)
        {
            var end = index + target.Length;
            var before = index == 0 || !(char.IsAsciiDigit(line[index - 1]) || line[index - 1] == '.');
            var after = end == line.Length || !(char.IsAsciiDigit(line[end]) || (line[end] == '.' && end + 1 < line.Length && char.IsAsciiDigit(line[end + 1])));
            if (before && after)
            {
                return true;
            }

            index = line.IndexOf(target, end, StringComparison.Ordinal);
        }

        return false;
    }

    // "time=12ms", "time<1ms", "время=12мс", "Zeit=12ms": the value right before the TTL field.
    [GeneratedRegex(@"(?:(?<less><)|=)\s*(?<value>\d+)\s*\p{L}*\s+TTL=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RoundtripPattern();
}
