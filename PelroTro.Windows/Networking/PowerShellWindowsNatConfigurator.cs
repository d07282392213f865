/*
 * Configures and removes a Windows NAT instance by generating PowerShell scripts and running each
 * in its own powershell.exe process. EnsureGatewayNatAsync derives the network prefix from the
 * local address and, when given, turns the external address into a /32 prefix. All values go into
 * the script as quoted literals. RemoveGatewayNatAsync runs a best-effort cleanup script.
 * RunPowerShellAsync throws on a nonzero exit code, pulling error text out of CLIXML when present.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace PelroTro.Windows.Networking;

public sealed class PowerShellWindowsNatConfigurator : IWindowsNatConfigurator
{
    /// <summary>
    /// The empty external address makes the script skip external binding entirely.
    /// </summary>
    public Task EnsureGatewayNatAsync(
        string adapterName,
        string localAddressCidr,
        string natName,
        CancellationToken cancellationToken = default) =>
        EnsureGatewayNatAsync(adapterName, localAddressCidr, natName, string.Empty, cancellationToken);

    /// <summary>
    /// The script leaves a NAT named natName covering the network of localAddressCidr, bound to
    /// externalAddress when one is given. A NAT with the same prefix and a binding that already
    /// matches are reused.
    /// </summary>
    public Task EnsureGatewayNatAsync(
        string adapterName,
        string localAddressCidr,
        string natName,
        string externalAddress,
        CancellationToken cancellationToken = default)
    {
        // A malformed CIDR throws ArgumentException before any process starts.
        var networkCidr = ToNetworkCidr(localAddressCidr);
        // IPAddress.Parse rejects invalid text and renders the address canonically. The script
        // compares that form with the address part of each existing binding.
        var externalPrefix = string.IsNullOrWhiteSpace(externalAddress)
            ? string.Empty
            : $"{IPAddress.Parse(externalAddress)}/32";
        // With ErrorActionPreference Stop, any failing cmdlet ends the script with a nonzero exit
        // code. The adapter is polled up to 20 times with 500 ms pauses, about ten seconds. Any
        // NAT with another name aborts with a conflict marker, whatever its prefix. An own NAT
        // with a different prefix has its bindings cleared and is removed, then recreated. If any
        // binding points elsewhere, all are cleared before the wanted one is added and read back.
        // Clearing ignores not-found errors, rethrows others, and fails if bindings remain.
        var script = string.Join(Environment.NewLine, new[]
        {
            "$ErrorActionPreference = 'Stop'",
            "$ProgressPreference = 'SilentlyContinue'",
            "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)",
            "$alias = " + Quote(adapterName),
            "$natName = " + Quote(natName),
            "$internalPrefix = " + Quote(networkCidr),
            "$externalPrefix = " + Quote(externalPrefix),
            "$externalAddress = if ($externalPrefix) { $externalPrefix.Split('/')[0] } else { '' }",
            "function Clear-PelroTroExternalAddresses {",
            "  $entries = @(Get-NetNatExternalAddress -NatName $natName -ErrorAction SilentlyContinue)",
            "  if ($entries.Count -eq 0) { return }",
            "  try { Remove-NetNatExternalAddress -NatName $natName -Confirm:$false -ErrorAction Stop }",
            "  catch {",
            "    $text = $_ | Out-String",
            "    if ($text -notmatch '1168|ObjectNotFound|not found|не удалось найти|Не удается найти') { throw }",
            "  }",
            "  $remaining = @(Get-NetNatExternalAddress -NatName $natName -ErrorAction SilentlyContinue)",
            "  if ($remaining.Count -gt 0) { throw \"PELROTRO_NAT_CLEANUP_FAILED: Windows NAT '$natName' still has $($remaining.Count) external address binding(s)\" }",
            "}",
            "if (-not (Get-CimClass -Namespace root/StandardCimv2 -ClassName MSFT_NetNat -ErrorAction SilentlyContinue)) { throw 'PELROTRO_NETNAT_UNAVAILABLE: MSFT_NetNat is unavailable' }",
            "$adapter = $null",
            "for ($i = 0; $i -lt 20 -and -not $adapter; $i++) { $adapter = Get-NetAdapter -Name $alias -ErrorAction SilentlyContinue; if (-not $adapter) { Start-Sleep -Milliseconds 500 } }",
            "if (-not $adapter) { throw \"Network adapter '$alias' was not found\" }",
            "Set-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -Forwarding Enabled | Out-Null",
            "$foreignNat = Get-NetNat -ErrorAction SilentlyContinue | Where-Object { $_.Name -ne $natName } | Select-Object -First 1",
            "if ($foreignNat) { throw \"PELROTRO_NAT_CONFLICT: Windows NAT '$($foreignNat.Name)' already uses prefix $($foreignNat.InternalIPInterfaceAddressPrefix)\" }",
            "$existing = Get-NetNat -Name $natName -ErrorAction SilentlyContinue",
            "if ($existing -and $existing.InternalIPInterfaceAddressPrefix -ne $internalPrefix) {",
            "  Clear-PelroTroExternalAddresses",
            "  Remove-NetNat -Name $natName -Confirm:$false",
            "}",
            "$existing = Get-NetNat -Name $natName -ErrorAction SilentlyContinue",
            "if (-not $existing) { New-NetNat -Name $natName -InternalIPInterfaceAddressPrefix $internalPrefix | Out-Null }",
            "if ($externalPrefix) {",
            "  $configuredExternal = @(Get-NetNatExternalAddress -NatName $natName -ErrorAction SilentlyContinue)",
            "  $hasMismatchedExternal = @($configuredExternal | Where-Object { ([string]$_.IPAddress).Split('/')[0] -ne $externalAddress }).Count -gt 0",
            "  if ($hasMismatchedExternal) { Clear-PelroTroExternalAddresses }",
            "  $matchingExternal = Get-NetNatExternalAddress -NatName $natName -ErrorAction SilentlyContinue | Where-Object { ([string]$_.IPAddress).Split('/')[0] -eq $externalAddress } | Select-Object -First 1",
            "  if (-not $matchingExternal) { Add-NetNatExternalAddress -NatName $natName -IPAddress $externalPrefix -ErrorAction Stop | Out-Null }",
            "  $verifiedExternal = Get-NetNatExternalAddress -NatName $natName -ErrorAction SilentlyContinue | Where-Object { ([string]$_.IPAddress).Split('/')[0] -eq $externalAddress } | Select-Object -First 1",
            "  if (-not $verifiedExternal) { throw \"PELROTRO_NAT_SOURCE_MISMATCH: failed to bind Windows NAT '$natName' to $externalPrefix\" }",
            "}"
        });
        return RunPowerShellAsync(script, cancellationToken);
    }

    /// <summary>
    /// Errors are silenced and the script ends with exit 0, so a missing NAT or a failed removal is
    /// not reported as a failure.
    /// </summary>
    public Task RemoveGatewayNatAsync(string natName, CancellationToken cancellationToken = default)
    {
        var script = string.Join(Environment.NewLine, new[]
        {
            "$ErrorActionPreference = 'SilentlyContinue'",
            "$ProgressPreference = 'SilentlyContinue'",
            "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)",
            "$natName = " + Quote(natName),
            "try { Remove-NetNatExternalAddress -NatName $natName -Confirm:$false -ErrorAction SilentlyContinue } catch { }",
            "try { Get-NetNat -Name $natName -ErrorAction SilentlyContinue | Remove-NetNat -Confirm:$false -ErrorAction SilentlyContinue } catch { }",
            "exit 0"
        });
        return RunPowerShellAsync(script, cancellationToken);
    }

    private static string ToNetworkCidr(string cidr)
    {
        var (address, prefix) = SplitCidr(cidr);
        var bytes = IPAddress.Parse(address).GetAddressBytes();
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        var value = BitConverter.ToUInt32(bytes, 0);
        // Prefix 0 is special-cased because C# masks a uint shift count to five bits, so shifting
        // by 32 would keep every bit set instead of none.
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var network = BitConverter.GetBytes(value & mask);
        if (BitConverter.IsLittleEndian) Array.Reverse(network);
        return $"{new IPAddress(network)}/{prefix}";
    }

    /// <summary>
    /// The input needs exactly one slash and a prefix from 0 to 32. The address part is checked
    /// later by IPAddress.Parse.
    /// </summary>
    private static (string Address, int Prefix) SplitCidr(string cidr)
    {
        var parts = cidr.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !int.TryParse(parts[1], out var prefix)
            || prefix is < 0 or > 32)
        {
            throw new ArgumentException("Invalid CIDR: " + cidr, nameof(cidr));
        }

        return (parts[0], prefix);
    }

    private static async Task RunPowerShellAsync(string command, CancellationToken cancellationToken)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line escaping.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoLogo -NoProfile -NonInteractive -OutputFormat Text -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            StandardErrorEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        process.Start();
        // Both streams are read concurrently before waiting for exit, so a child that fills one
        // pipe buffer cannot stall while the parent waits.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        if (process.ExitCode != 0)
        {
            // Stderr is used when it has text, otherwise stdout. This throws a plain
            // InvalidOperationException, not PowerShellNetworkConfigurationException.
            var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            throw new InvalidOperationException(
                "PowerShell NAT configuration failed: " + NormalizePowerShellError(detail));
        }
    }

    /// <summary>
    /// Takes the text from the first "&lt;Objs " onward and collects string elements tagged
    /// S="Error". It turns the escaped CR LF sequence back into newlines and joins the distinct
    /// non-empty messages. With no marker, no error strings or invalid XML, the trimmed input is
    /// returned.
    /// </summary>
    private static string NormalizePowerShellError(string detail)
    {
        var trimmed = detail.Trim();
        var clixmlStart = trimmed.IndexOf("<Objs ", StringComparison.Ordinal);
        if (clixmlStart < 0)
        {
            return trimmed;
        }

        try
        {
            var document = XDocument.Parse(trimmed[clixmlStart..]);
            var messages = document.Descendants()
                .Where(element => element.Name.LocalName == "S"
                                  && string.Equals((string?)element.Attribute("S"), "Error", StringComparison.Ordinal))
                .Select(element => element.Value.Replace("_x000D__x000A_", Environment.NewLine, StringComparison.Ordinal).Trim())
                .Where(message => message.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return messages.Length == 0 ? trimmed : string.Join(Environment.NewLine, messages);
        }
        catch
        {
            return trimmed;
        }
    }

    /// <summary>
    /// Produces a single-quoted PowerShell literal, doubling embedded quotes so it's becomes
    /// 'it''s'. Inside single quotes, $ and backticks are not expanded.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
