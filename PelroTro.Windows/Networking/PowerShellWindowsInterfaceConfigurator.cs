/*
 * Configures IPv4 addresses and routes on a named Windows network adapter by building NetTCPIP
 * PowerShell scripts and running each one in a child powershell.exe process. Each public method
 * checks its CIDR argument in C#, builds a script with the text values quoted, and passes it to
 * RunPowerShellAsync. WrapCommand puts the script in a try/catch that prints any terminating error
 * as one compressed JSON object and exits with code 1. The runner starts the process, captures
 * stdout and stderr, and kills the process tree on cancellation. A non-zero exit code is turned
 * into an exception built from the captured result.
 */
using System.Diagnostics;
using System.Text;

namespace PelroTro.Windows.Networking;

/// <summary>
/// The configurator reads only ExitCode itself and passes the whole record, output text included,
/// to the exception factory.
/// </summary>
public sealed record PowerShellCommandResult(int ExitCode, string Stdout, string Stderr);

public sealed class PowerShellWindowsInterfaceConfigurator : IWindowsInterfaceConfigurator
{
    private readonly IPowerShellCommandRunner _commandRunner;

    /// <summary>
    /// When no runner is passed (null, the default), a real PowerShellCommandRunner is created; any
    /// other IPowerShellCommandRunner can replace it to receive the scripts instead.
    /// </summary>
    public PowerShellWindowsInterfaceConfigurator(IPowerShellCommandRunner? commandRunner = null)
        => _commandRunner = commandRunner ?? new PowerShellCommandRunner();

    /// <summary>
    /// The script polls up to 30 times, 250 ms apart (about 7.5 seconds), because the adapter can
    /// exist before its IPv4 interface does. It then pins interface metric 1 and the MTU, adds the
    /// address only when it is absent so repeat calls don't fail on a duplicate, and reads the
    /// address back to verify it.
    /// </summary>
    public Task ConfigureAddressAsync(string adapterName, string localAddressCidr, int mtu, CancellationToken cancellationToken = default)
    {
        var (ip, prefix) = SplitCidr(localAddressCidr);
        // Out-of-range MTUs are clamped rather than rejected: 9000 becomes 1500, 100 becomes 576.
        mtu = Math.Clamp(mtu, 576, 1500);
        // Only the adapter name and IP are quoted; prefix and mtu are ints, so they are
        // interpolated as bare numbers.
        var script = string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "$ProgressPreference = 'SilentlyContinue'",
            "Import-Module NetTCPIP -ErrorAction Stop",
            "$alias = " + Quote(adapterName),
            "$ip = " + Quote(ip),
            $"$prefix = {prefix}",
            $"$mtu = {mtu}",
            "$adapter = $null",
            "$ipInterface = $null",
            "for ($i = 0; $i -lt 30 -and -not $ipInterface; $i++) {",
            "  $adapter = Get-NetAdapter -Name $alias -ErrorAction SilentlyContinue",
            "  if ($adapter) { $ipInterface = Get-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue }",
            "  if (-not $ipInterface) { Start-Sleep -Milliseconds 250 }",
            "}",
            "if (-not $adapter) { throw \"PELROTRO_ADAPTER_NOT_FOUND: Сетевой адаптер '$alias' не найден\" }",
            "if (-not $ipInterface) { throw \"PELROTRO_NETTCPIP_NOT_READY: NetTCPIP не создал IPv4 interface для '$alias' (ifIndex=$($adapter.ifIndex))\" }",
            "Set-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -AutomaticMetric Disabled -InterfaceMetric 1 -NlMtuBytes $mtu | Out-Null",
            "$existing = Get-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress $ip -ErrorAction SilentlyContinue",
            "if (-not $existing) { New-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress $ip -PrefixLength $prefix -AddressFamily IPv4 | Out-Null }",
            "$verified = Get-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress $ip -AddressFamily IPv4 -ErrorAction SilentlyContinue",
            "if (-not $verified) { throw \"PELROTRO_ADDRESS_VERIFY_FAILED: IPv4 адрес $ip/$prefix не найден после настройки\" }");
        return RunPowerShellAsync("configure-address", script, cancellationToken);
    }

    /// <summary>
    /// Every lookup and removal uses SilentlyContinue, so a missing adapter or address still ends
    /// with exit code 0. The prefix is ignored, but the CIDR must still parse.
    /// </summary>
    public Task RemoveAddressAsync(string adapterName, string localAddressCidr, CancellationToken cancellationToken = default)
    {
        var (ip, _) = SplitCidr(localAddressCidr);
        var script = string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "$ProgressPreference = 'SilentlyContinue'",
            "Import-Module NetTCPIP -ErrorAction Stop",
            "$alias = " + Quote(adapterName),
            "$ip = " + Quote(ip),
            "$adapter = Get-NetAdapter -Name $alias -ErrorAction SilentlyContinue",
            "if ($adapter) { Get-NetIPAddress -InterfaceIndex $adapter.ifIndex -IPAddress $ip -ErrorAction SilentlyContinue | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue }");
        return RunPowerShellAsync("remove-address", script, cancellationToken);
    }

    public Task EnsureRouteAsync(string adapterName, string destinationCidr, CancellationToken cancellationToken = default)
    {
        var (dest, prefix) = SplitCidr(destinationCidr);
        if (prefix == 0 || string.Equals(dest, "0.0.0.0", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to add a default route through PelroTro adapter: " + destinationCidr);
        var script = string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "$ProgressPreference = 'SilentlyContinue'",
            "Import-Module NetTCPIP -ErrorAction Stop",
            "$alias = " + Quote(adapterName),
            "$destination = " + Quote(destinationCidr),
            "$adapter = $null",
            "$ipInterface = $null",
            "for ($i = 0; $i -lt 30 -and -not $ipInterface; $i++) {",
            "  $adapter = Get-NetAdapter -Name $alias -ErrorAction SilentlyContinue",
            "  if ($adapter) { $ipInterface = Get-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue }",
            "  if (-not $ipInterface) { Start-Sleep -Milliseconds 250 }",
            "}",
            "if (-not $adapter) { throw \"PELROTRO_ADAPTER_NOT_FOUND: Сетевой адаптер '$alias' не найден\" }",
            "if (-not $ipInterface) { throw \"PELROTRO_NETTCPIP_NOT_READY: NetTCPIP не создал IPv4 interface для '$alias' (ifIndex=$($adapter.ifIndex))\" }",
            "Set-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -AutomaticMetric Disabled -InterfaceMetric 1 | Out-Null",
            "$ipInterface = Get-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -PolicyStore ActiveStore -ErrorAction Stop",
            "$existing = Get-NetRoute -DestinationPrefix $destination -InterfaceIndex $adapter.ifIndex -ErrorAction SilentlyContinue",
            "if ($existing) { $existing | Set-NetRoute -RouteMetric 1 | Out-Null } else { New-NetRoute -DestinationPrefix $destination -InterfaceIndex $adapter.ifIndex -NextHop '0.0.0.0' -RouteMetric 1 | Out-Null }",
            "$verified = @(Get-NetRoute -DestinationPrefix $destination -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -PolicyStore ActiveStore -ErrorAction SilentlyContinue)",
            "if ($verified.Count -eq 0) { throw \"PELROTRO_ROUTE_VERIFY_FAILED: Маршрут $destination не найден после настройки\" }",
            "$ghostRouteMetric = ($verified | Measure-Object -Property RouteMetric -Minimum).Minimum",
            "$ghostEffectiveMetric = [int]$ghostRouteMetric + [int]$ipInterface.InterfaceMetric",
            "$competitors = @(Get-NetRoute -DestinationPrefix $destination -AddressFamily IPv4 -PolicyStore ActiveStore -ErrorAction SilentlyContinue | Where-Object { [int]$_.InterfaceIndex -ne [int]$adapter.ifIndex })",
            "$preferredCompetitor = $null",
            "foreach ($route in $competitors) {",
            "  $candidateInterface = Get-NetIPInterface -InterfaceIndex $route.InterfaceIndex -AddressFamily IPv4 -PolicyStore ActiveStore -ErrorAction SilentlyContinue",
            "  if (-not $candidateInterface) { continue }",
            "  $candidateMetric = [int]$route.RouteMetric + [int]$candidateInterface.InterfaceMetric",
            "  if ($candidateMetric -le $ghostEffectiveMetric -and (-not $preferredCompetitor -or $candidateMetric -lt $preferredCompetitor.Metric)) {",
            "    $preferredCompetitor = [pscustomobject]@{ InterfaceIndex = [int]$route.InterfaceIndex; Metric = $candidateMetric }",
            "  }",
            "}",
            "if ($preferredCompetitor) { throw \"PELROTRO_ROUTE_NOT_PREFERRED: Маршрут $destination через PelroTro L3 имеет метрику $ghostEffectiveMetric, конкурирующий интерфейс $($preferredCompetitor.InterfaceIndex) имеет метрику $($preferredCompetitor.Metric)\" }");
        return RunPowerShellAsync("ensure-route", script, cancellationToken);
    }

    /// <summary>
    /// Like RemoveAddressAsync, this succeeds silently when the adapter or route is missing.
    /// </summary>
    public Task RemoveRouteAsync(string adapterName, string destinationCidr, CancellationToken cancellationToken = default)
    {
        // The parsed result is discarded; the call only rejects malformed input with
        // ArgumentException.
        SplitCidr(destinationCidr);
        // The destination is passed to PowerShell as the caller's original text, not rebuilt from
        // the parsed parts.
        var script = string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "$ProgressPreference = 'SilentlyContinue'",
            "Import-Module NetTCPIP -ErrorAction Stop",
            "$alias = " + Quote(adapterName),
            "$destination = " + Quote(destinationCidr),
            "$adapter = Get-NetAdapter -Name $alias -ErrorAction SilentlyContinue",
            "if ($adapter) { Get-NetRoute -DestinationPrefix $destination -InterfaceIndex $adapter.ifIndex -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue }");
        return RunPowerShellAsync("remove-route", script, cancellationToken);
    }

    /// <summary>
    /// Unlike the remove methods, this uses -ErrorAction Stop, so failures surface. It filters
    /// adapters with Where-Object instead of -Name, so an absent adapter yields $null and the
    /// script ends successfully instead of throwing. All IPv4 routes and addresses on the adapter
    /// are removed before forwarding is disabled. A forwarding failure is rethrown only if the IPv4
    /// interface still exists, so an interface that disappears meanwhile is not an error.
    /// </summary>
    public Task CleanupAdapterAsync(string adapterName, CancellationToken cancellationToken = default)
    {
        var script = string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "$ProgressPreference = 'SilentlyContinue'",
            "Import-Module NetTCPIP -ErrorAction Stop",
            "$alias = " + Quote(adapterName),
            "$adapter = Get-NetAdapter -ErrorAction Stop | Where-Object { $_.Name -eq $alias }",
            "if ($adapter) {",
            "  Get-NetRoute -AddressFamily IPv4 -ErrorAction Stop | Where-Object { $_.InterfaceIndex -eq $adapter.ifIndex } | Remove-NetRoute -Confirm:$false -ErrorAction Stop",
            "  Get-NetIPAddress -AddressFamily IPv4 -ErrorAction Stop | Where-Object { $_.InterfaceIndex -eq $adapter.ifIndex } | Remove-NetIPAddress -Confirm:$false -ErrorAction Stop",
            "  $ipInterfaces = @(Get-NetIPInterface -AddressFamily IPv4 -ErrorAction Stop | Where-Object { $_.InterfaceIndex -eq $adapter.ifIndex })",
            "  if ($ipInterfaces.Count -gt 0) {",
            "    try { Set-NetIPInterface -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -Forwarding Disabled -ErrorAction Stop | Out-Null }",
            "    catch {",
            "      $forwardingFailure = $_",
            "      $remainingInterfaces = @(Get-NetIPInterface -AddressFamily IPv4 -ErrorAction Stop | Where-Object { $_.InterfaceIndex -eq $adapter.ifIndex })",
            "      if ($remainingInterfaces.Count -gt 0) { throw $forwardingFailure }",
            "    }",
            "  }",
            "}");
        return RunPowerShellAsync("cleanup-adapter", script, cancellationToken);
    }

    /// <summary>
    /// A zero exit code means success and the output is dropped; any other exit code throws, and
    /// the operation label names the failing step.
    /// </summary>
    private async Task RunPowerShellAsync(string operation, string command, CancellationToken cancellationToken)
    {
        var result = await _commandRunner.RunAsync(WrapCommand(command), cancellationToken);
        if (result.ExitCode != 0)
        {
            throw PowerShellNetworkConfigurationException.FromResult(operation, result);
        }
    }

    /// <summary>
    /// UTF-8 output without a BOM matches the runner's UTF8 stream decoding, so non-ASCII messages
    /// such as the scripts' Cyrillic errors arrive intact. The script runs in a child script block
    /// so its own throws reach this catch. The catch emits one JSON line with a marker field and
    /// the error details, then exits with code 1.
    /// </summary>
    private static string WrapCommand(string command)
        => string.Join(Environment.NewLine,
            "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)",
            "$ErrorActionPreference = 'Stop'",
            "try {",
            "  & {",
            command,
            "  }",
            "}",
            "catch {",
            "  $record = $_",
            "  [ordered]@{",
            "    pelroTroPowerShellError = $true",
            "    exceptionType = if ($record.Exception) { $record.Exception.GetType().FullName } else { $null }",
            "    fullyQualifiedErrorId = $record.FullyQualifiedErrorId",
            "    category = if ($record.CategoryInfo) { $record.CategoryInfo.Category.ToString() } else { $null }",
            "    message = if ($record.Exception) { $record.Exception.Message } else { $record.ToString() }",
            "    scriptStackTrace = $record.ScriptStackTrace",
            "    positionMessage = if ($record.InvocationInfo) { $record.InvocationInfo.PositionMessage } else { $null }",
            "  } | ConvertTo-Json -Compress -Depth 4",
            "  exit 1",
            "}");

    private static (string Ip, int Prefix) SplitCidr(string cidr)
    {
        var parts = cidr.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32)
            throw new ArgumentException("Некорректный CIDR: " + cidr, nameof(cidr));
        return (parts[0], prefix);
    }

    /// <summary>
    /// Produces a PowerShell single-quoted literal, in which $ and backticks are not expanded;
    /// embedded quotes are doubled, so Net 'A' becomes 'Net ''A'''.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}

public sealed class PowerShellCommandRunner : IPowerShellCommandRunner
{
    /// <summary>
    /// Caps how long cancellation waits for the killed process and its streams before rethrowing.
    /// </summary>
    private static readonly TimeSpan CancellationDrainTimeout = TimeSpan.FromSeconds(5);

    public async Task<PowerShellCommandResult> RunAsync(string command, CancellationToken cancellationToken = default)
    {
        // -EncodedCommand expects Base64 of UTF-16LE bytes, which Encoding.Unicode produces; this
        // avoids command-line quoting of the multi-line script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoLogo -NoProfile -NonInteractive -OutputFormat Text -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
                CreateNoWindow = true,
            },
        };
        process.Start();
        // Both pipes are read concurrently before waiting for exit, so a full output buffer cannot
        // stall the child while this method waits on it.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            return new PowerShellCommandResult(process.ExitCode, stdout, stderr);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // On cancellation a still-running process is killed with its whole tree so no
                // PowerShell children outlive the call.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // The process can finish or vanish between HasExited and Kill.
            }
            // Waits for exit and both reads with a token that cannot be cancelled, so the streams
            // finish before the using block disposes the process.
            var drain = Task.WhenAll(process.WaitForExitAsync(CancellationToken.None), stdoutTask, stderrTask);
            try
            {
                // If the drain times out or faults, the continuation reads its eventual exception,
                // so a later fault is not left unobserved.
                await drain.WaitAsync(CancellationDrainTimeout);
            }
            catch
            {
                // Drain failures are secondary to the caller's cancellation.
                _ = drain.ContinueWith(
                    completed => completed.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            // Rethrows the caller's OperationCanceledException rather than any drain error.
            throw;
        }
    }
}
