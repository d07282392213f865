/*
 * Hands a prepared update package to the privileged component in two calls, first "update.stage"
 * with the manifest and signature bytes and the package path, then "update.apply" with the
 * returned ticket. The installation slot in the application activity state is claimed before any
 * file is read. Any failure after that discards the staged ticket, if one was issued, and releases
 * the slot. Automatic installs are deferred unless the restart context says the restart will be
 * hidden, and manifests that need Test authorization require an authorizer.
 */
using PelroTro.Core.Configuration;
using PelroTro.Privileged;
using PelroTro.Privileged.Updates;
using PelroTro.Transport.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


namespace PelroTro.Transport.Updates;
public sealed class UpdateInstallerService:IUpdateInstallerService
{private readonly IApplicationActivityState _activityState;private readonly IUpdateRestartContext _restartContext;private readonly ILogger<UpdateInstallerService>_logger;private readonly IPrivilegedClient? _privileged;private readonly ITestUpdateInstallationAuthorizer? _testAuthorization;
/// <summary>
/// The privileged client and Test authorizer are optional. Without the privileged client, every
/// install attempt fails before the slot is claimed.
/// </summary>
public UpdateInstallerService(IApplicationActivityState activityState,IUpdateRestartContext restartContext,ILogger<UpdateInstallerService> logger,Microsoft.Extensions.Options.IOptions<RuntimePathsOptions>? runtimeOptions=null,IPrivilegedClient? privileged=null,ITestUpdateInstallationAuthorizer? testAuthorization=null){_activityState=activityState;_restartContext=restartContext;_logger=logger;_privileged=privileged;_testAuthorization=testAuthorization;}
public Task StartInstallAsync(string packageDirectory,CancellationToken cancellationToken=default)
    =>StartInstallCoreAsync(packageDirectory,automatic:false,cancellationToken);
public Task StartAutomaticInstallAsync(string packageDirectory,CancellationToken cancellationToken=default)
    =>StartInstallCoreAsync(packageDirectory,automatic:true,cancellationToken);
/// <summary>
/// The directory and privileged-client checks come before TryBeginUpdateInstallation, so these
/// failures leave the activity state untouched.
/// </summary>
private async Task StartInstallCoreAsync(string packageDirectory,bool automatic,CancellationToken cancellationToken)
{if(string.IsNullOrWhiteSpace(packageDirectory)||!Directory.Exists(packageDirectory))throw new DirectoryNotFoundException("Prepared update package directory was not found.");
    if(_privileged==null)throw new InvalidOperationException("Компонент PelroTro с системными правами недоступен. Восстановите установку приложения.");
 // The slot must be released on failure, which the catch below does. On success the slot stays
 // claimed.
 if(!_activityState.TryBeginUpdateInstallation())throw new UpdateInstallationDeferredException("Update installation cannot start while a PelroTro session is active or another installation is starting.");
 // Metadata sits in the parent of the package directory. For example, /u/prepared/pkg reads
 // /u/prepared/release-manifest.json and its .sig file and stages /u/prepared/package.zip. The
 // ticket stays null until staging returns a valid one, so the catch discards only real stagings.
 string? ticket=null;try{var prepared=Directory.GetParent(Path.GetFullPath(packageDirectory))?.FullName??throw new InvalidDataException("Prepared update has no metadata directory.");var manifestFile=Path.Combine(prepared,"release-manifest.json");var signatureFile=Path.Combine(prepared,"release-manifest.json.sig");
 // The manifest may be at most 1 MiB and the signature at most 4096 bytes, the same limits as
 // UpdateManifestAuthentication.Verify. A ticket must be exactly 32 ASCII hex characters. An
 // automatic install with a visible restart throws a deferred exception after staging, so that
 // staging is discarded. Apply must report Accepted or the install counts as failed.
 var manifest=await ReadBoundedAsync(manifestFile,1024*1024,cancellationToken);var signature=await ReadBoundedAsync(signatureFile,4096,cancellationToken);var stage=await _privileged.CallAsync<PrivilegedUpdateStageRequest,PrivilegedUpdateStageResponse>("update.stage",new(Convert.ToBase64String(manifest),Convert.ToBase64String(signature),Path.Combine(prepared,"package.zip")),cancellationToken);if(stage.Ticket.Length!=32||stage.Ticket.Any(c=>!char.IsAsciiHexDigit(c)))throw new InvalidDataException("Privileged update staging returned an invalid ticket.");ticket=stage.Ticket;if(_testAuthorization!=null)await _testAuthorization.AuthorizeAsync(manifest,cancellationToken);else if(TestUpdateInstallationAuthorizer.RequiresAuthorization(manifest))throw new InvalidOperationException("Проверка текущего доступа Test для установки обновления недоступна.");var hidden=_restartContext.ShouldRestartHidden;if(automatic&&!hidden)throw new UpdateInstallationDeferredException("Обновление будет установлено после сворачивания приложения.");var applied=await _privileged.CallAsync<PrivilegedUpdateApplyRequest,PrivilegedUpdateApplyResponse>("update.apply",new(ticket,hidden),cancellationToken);if(!applied.Accepted)throw new InvalidOperationException("Privileged update installation was not accepted.");
 // Reached only after apply is accepted. In the catch, discard uses CancellationToken.None so a
 // cancelled install still cleans up, and a discard failure is only logged so the original
 // exception propagates.
 _logger.LogInformation("Verified update accepted by the PelroTro privileged component. Role={Role}; Version={Version}",_privileged.Role,stage.Version);}
 catch{if(ticket!=null){try{await _privileged.CallAsync<PrivilegedUpdateDiscardRequest,PrivilegedUpdateMaintenanceResponse>("update.discard",new(ticket),CancellationToken.None);}catch(Exception ex){_logger.LogWarning(ex,"Unused protected update staging could not be discarded.");}}_activityState.CancelUpdateInstallation();throw;}
}
/// <summary>
/// The file Length is checked first, so an empty file or, with maximum 4096, a 5000-byte file is
/// rejected before reading. The running total is checked again while reading in case the file grows
/// after it is opened.
/// </summary>
private static async Task<byte[]> ReadBoundedAsync(string path,int maximum,CancellationToken token)
{await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,8192,FileOptions.Asynchronous);if(stream.Length<=0||stream.Length>maximum)throw new InvalidDataException("Prepared update metadata size is invalid.");
 using var output=new MemoryStream();var buffer=new byte[8192];int read;while((read=await stream.ReadAsync(buffer,token))!=0){if(output.Length+read>maximum)throw new InvalidDataException("Prepared update metadata exceeds the size limit.");await output.WriteAsync(buffer.AsMemory(0,read),token);}return output.ToArray();
}
}
/// <summary>
/// This derives from InvalidOperationException so generic handlers still catch it, while callers
/// can tell a "try later" deferral apart from a real failure.
/// </summary>
internal sealed class UpdateInstallationDeferredException:InvalidOperationException{public UpdateInstallationDeferredException(string message):base(message){}}
