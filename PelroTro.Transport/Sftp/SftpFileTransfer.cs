/*
 * Copies files and whole directory trees between the local disk and an SFTP server, using an
 * SSH.NET SftpClient lent by EngineerSftpConnection.UseTransferAsync, with most calls wrapped in
 * ISftpLocalAccess.RunAsync. Plain uploads and downloads walk the tree recursively and write each
 * file under a temporary name in the target's own directory. After each file they check that the
 * source did not change, then rename it onto the target, so the target path itself is only
 * replaced by that final rename. Resume variants accept one regular file and hand the byte work to
 * SftpUploadResumeSession or SftpDownloadResumeSession, passing in callbacks that open streams,
 * abort the connection and record failures. Progress runs through DiagnosticProgress, which
 * samples values into the OperationTrace, and ProgressCoalescer, which throttles what reaches the
 * caller.
 */
using System.Diagnostics;
using PelroTro.Diagnostics.Diagnostics;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Net.Sockets;
using System.Net.WebSockets;
namespace PelroTro.Transport.Sftp;
/// <summary>
/// One instance keeps its connection, local-access gate and optional trace for its whole lifetime,
/// and _fileOrdinal keeps counting across calls, so file ordinals in trace events continue through
/// every transfer made by the same instance.
/// </summary>
public sealed class SftpFileTransfer{
 private readonly EngineerSftpConnection connection;
 private readonly ISftpLocalAccess localAccess;
 private readonly OperationTrace? trace;
 /// <summary>
 /// Incremented at each file.started event; BeginFile receives the next value before that
 /// increment, and later events for the same file reuse the current value.
 /// </summary>
 private int _fileOrdinal;
 /// <summary>
 /// Limits for one recursive transfer: depth counts directory levels below the starting entry
 /// (depth 0), and the entry count includes directories as well as files. Going past either limit
 /// throws IOException before the entry is touched.
 /// </summary>
 const int MaxDepth=32;const int MaxEntries=100000;
 public SftpFileTransfer(EngineerSftpConnection connection,ISftpLocalAccess localAccess,OperationTrace? trace=null){
  this.connection=connection;this.localAccess=localAccess;this.trace=trace;
 }
 /// <summary>
 /// Returns false when the user declined at least one overwrite; failures still surface as
 /// exceptions, not as a false result.
 /// </summary>
 public async Task<bool> UploadAsync(string localPath,string remoteDirectory,Func<string,Task<bool>> confirmOverwrite,IProgress<SftpTransferProgress>? progress,CancellationToken token)
  =>(await UploadWithResultAsync(localPath,remoteDirectory,confirmOverwrite,progress,token)).SkippedFiles==0;

 /// <summary>
 /// Uploads a file or directory into remoteDirectory under its last name component; the result
 /// counts committed files, skipped files and committed bytes.
 /// </summary>
 public Task<SftpTransferResult> UploadWithResultAsync(
  string localPath,
  string remoteDirectory,
  Func<string,Task<bool>> confirmOverwrite,
  IProgress<SftpTransferProgress>? progress,
  CancellationToken token)=>
  localAccess.RunAsync(()=>connection.UseTransferAsync(async (client,ct)=>{
   // Shared by the recursive local function: count enforces MaxEntries, while completed, skipped
   // and completedBytes build the result.
   var count=0;var completed=0;var skipped=0;long completedBytes=0;
   // Disposing at the end of the lambda publishes the last progress value the coalescer held back.
   using var notices=new ProgressCoalescer(new DiagnosticProgress(progress,trace));
   async Task uploadEntryAsync(string source,string target,int depth){
    ct.ThrowIfCancellationRequested();
    // Because || short-circuits, ++count only runs when the depth is within range; the 100001st
    // entry at any depth throws.
    if(depth>MaxDepth||++count>MaxEntries)
     throw new IOException("Слишком большой или глубокий каталог для одной передачи.");
    trace?.Stage("upload.source-check");
    // Runs for every entry, so a reparse point, UNC prefix or rejected name anywhere in the local
    // path stops the whole upload.
    CheckLocalPath(source);
    if(Directory.Exists(source)){
     // An existing remote directory is reused and merged into; an existing remote file with that
     // name aborts the upload.
     if(client.Exists(target)){
      if(!client.GetAttributes(target).IsDirectory)throw new IOException("Вместо папки назначения уже существует файл.");
     }else await client.CreateDirectoryAsync(target,ct);
     // Children upload one at a time in enumeration order; a failure in one aborts the rest and
     // leaves files committed earlier in place.
     foreach(var child in Directory.EnumerateFileSystemEntries(source))
      await uploadEntryAsync(child,SftpPaths.Join(target,Path.GetFileName(child)),depth+1);
     return;
    }
    trace?.Stage("upload.target-stat");
    // BeginFile gets _fileOrdinal+1 because the increment only happens at file.started; a file
    // skipped at the overwrite prompt never increments, so the next file reuses that ordinal.
    trace?.BeginFile(source,target,"upload",_fileOrdinal+1);
    var exists=client.Exists(target);
    if(exists&&client.GetAttributes(target).IsDirectory)throw new IOException("Вместо файла назначения уже существует папка.");
    // A declined overwrite counts as skipped and leaves the remote file untouched; no temporary
    // file exists yet at this point.
    if(exists&&!await confirmOverwrite(target)){trace?.Event("file.skipped",new{reason="overwrite-declined"});skipped++;return;}
    // The temporary file is placed in the target's parent directory, so the commit is a rename
    // within one remote directory.
    var temporaryPath=SftpPaths.Join(SftpPaths.Parent(target),SftpPaths.NewUploadName());
    var committed=false;
    // Set only by the created callback handed to the upload pipeline; cleanup in finally deletes
    // the temporary path only when this flag is set.
    var ownsTemporaryFile=false;
    // Filled by the failure callback so the interrupted and cleanup events can refer back to the
    // causal stream-failure event.
    string? streamFailureEventId=null;
    try{
     var original=new FileInfo(source);
     // Length and last-write time are captured before streaming so the source can be compared
     // afterwards.
     var originalWrite=original.LastWriteTimeUtc;var length=original.Length;
     trace?.Event("file.started",new{ordinal=++_fileOrdinal,direction="upload",expectedBytes=length});
     trace?.Stage("upload.stream");
     // FileShare.Read lets other handles read the file but refuses new write handles while the
     // upload runs.
     await using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous)){
      // The three callbacks mark ownership of the temporary file, let the connection abort when
      // the library call failed with a remote handle open, and log a snapshot of the failed
      // pipeline.
      await UploadStreamAsync(client,input,temporaryPath,Path.GetFileName(source),length,notices,ct,
       () => ownsTemporaryFile = true,
       error => connection.AbortFailedUpload(error),
       (snapshot, error) => {
        // Socket and WebSocket errors may arrive wrapped, so the inner-exception chain is searched
        // for them to log their error codes.
        var socket=FindInner<SocketException>(error);
        var webSocket=FindInner<WebSocketException>(error);
        // A timeout exception is classed directly as OperationTimeout; every other error goes
        // through ResilienceTelemetry.Classify.
        var failureClass=error is SshOperationTimeoutException?ResilienceFailureClass.OperationTimeout:ResilienceTelemetry.Classify(error);
        streamFailureEventId = trace?.CausalEvent("upload.stream.failed",ResilienceTelemetry.ToWire(failureClass),new {
         fileOrdinal = _fileOrdinal,
         processedBytes = snapshot.ProcessedBytes,
         acknowledgedBytes = snapshot.AcknowledgedBytesTotal,
         expectedBytes = length,
         outstandingRequests = snapshot.OutstandingRequests,
         remoteHandleOpened = snapshot.RemoteHandleOpened,
         progressStaleMs=snapshot.LastProgressAgeMs,
         ackAgeMs=snapshot.LastAckAgeMs,
         creditWaitTotalMs=snapshot.CreditWaitTotalMs,
         creditWaitMaxMs=snapshot.CreditWaitMaxMs,
         creditWaitCount=snapshot.CreditWaitCount,
         windowStallTimeoutMs=EngineerSftpConnection.OperationTimeout.TotalMilliseconds,
         reconnectIn=Math.Max(0,EngineerSftpConnection.OperationTimeout.TotalMilliseconds-snapshot.LastAckAgeMs),
         ackAgeEstimator="LAST_ACK_AGE_ESTIMATE",
         failurePhase="FAILURE_SNAPSHOT",
         remoteWindowState="REMOTE_WINDOW_UNAVAILABLE",
         failureClass=ResilienceTelemetry.ToWire(failureClass),
         exceptionType=error.GetType().FullName??error.GetType().Name,
         aggregate=FindInner<SshConnectionException>(error) is not null,
         socketErrorCode=socket is null?null:(int?)socket.SocketErrorCode,
         webSocketErrorCode=webSocket is null?null:(int?)webSocket.WebSocketErrorCode,
         exception=OperationTrace.ExceptionDetails(error)
        });
       });
     }
     trace?.Stage("upload.verify-source");
     original.Refresh();
     // A changed length or write time means the uploaded bytes may mix old and new content, so the
     // upload throws before the rename and the finally block removes the temporary file.
     if(original.Length!=length||original.LastWriteTimeUtc!=originalWrite)throw new IOException("Исходный файл изменился во время передачи. Повторите загрузку.");
     // Last cancellation check before the rename; once renamed, the file counts as committed and
     // is no longer cleaned up.
     ct.ThrowIfCancellationRequested();
     trace?.Stage("upload.commit");
     // In SSH.NET the third argument of RenameFile requests the POSIX rename extension, which can
     // replace an existing file; it is true only when the target existed and the overwrite was
     // confirmed.
     client.RenameFile(temporaryPath,target,exists);
     committed=true;
     completed++;completedBytes+=length;trace?.Succeeded("upload.commit");
     trace?.Event("file.committed",new{ordinal=_fileOrdinal,bytes=length,direction="upload"});
     // Final report with transferred equal to the file length.
     notices.Report(new SftpTransferProgress(Path.GetFileName(source),length,length));
    }catch(OperationCanceledException canceled){
     // Logs the cancellation together with the connection's current failure class and both the
     // caller's token and the connection lifetime token, then rethrows the same exception.
     trace?.Cancelled(
      canceled,
      connection.CurrentFailureClass,
      new CancellationSignal("USER_WINDOW",token,false),
      new CancellationSignal(
       "PHYSICAL_CHANNEL_LIFETIME",
       connection.LifetimeToken,
       false));
     // Points at this file's stream-failure event when one was recorded, otherwise at the
     // connection's first failure event.
     trace?.Event("file.interrupted",new{reason="classified",eventId=streamFailureEventId??connection.FirstFailureEventId});
     throw;
    }catch(Exception error) {
     trace?.Fail(error);
     throw;
    }
    finally{
     // Deletes the temporary file only if this attempt created it, the rename did not happen and
     // the client is still connected. A failed delete is only logged, so the original exception
     // keeps propagating.
     if(ownsTemporaryFile&&!committed&&client.IsConnected){
      try{client.DeleteFile(temporaryPath);trace?.Event("file.cleanup",new{status="removed",eventId=streamFailureEventId});}
      catch(Exception cleanup){trace?.Event("file.cleanup",new{status="failed",eventId=streamFailureEventId,exception=OperationTrace.ExceptionDetails(cleanup)});}
     }else if(ownsTemporaryFile&&!committed)
      trace?.Event("file.cleanup",new{status="unavailable",reason="channel-closed",eventId=streamFailureEventId});
    }
   }
   trace?.Stage("upload.prepare");
   // Makes the path absolute before its name is taken and before the recursive walk starts.
   localPath=Path.GetFullPath(localPath);
   // Trailing separators are trimmed so that a directory given as dir followed by a separator
   // still yields dir as the remote folder name.
   await uploadEntryAsync(localPath,SftpPaths.Join(remoteDirectory,Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar))),0);
   return new SftpTransferResult(completed,skipped,completedBytes);
  },token),token);

 /// <summary>
 /// Uploads one regular file through a resumable session. Across generations, an initialized
 /// session supplies the overwrite decision and must keep the same target path.
 /// </summary>
 public Task<SftpTransferResult> UploadWithResumeResultAsync(
  string localPath,
  string remoteDirectory,
  SftpUploadResumeSession session,
  int resumeGeneration,
  Func<string,Task<bool>> confirmOverwrite,
  IProgress<SftpTransferProgress>? progress,
  CancellationToken token,
  Action<SftpUploadResumePhase>? phase=null)=>
  localAccess.RunAsync(()=>connection.UseTransferAsync(async (client,ct)=>{
   ArgumentNullException.ThrowIfNull(session);
   trace?.Stage("upload.resume.prepare");
   localPath=Path.GetFullPath(localPath);
   CheckLocalPath(localPath);
   // Only one existing regular file qualifies; a directory or a missing path throws
   // SftpResumeCapabilityException.
   if(!File.Exists(localPath)||Directory.Exists(localPath))
    throw new SftpResumeCapabilityException("Upload resume is available only for one regular file.");
   var target=SftpPaths.Join(remoteDirectory,Path.GetFileName(localPath));
   // A fresh session starts with false; an initialized session keeps the decision from its first
   // generation, and the user is not asked again.
   var overwrite=session.IsInitialized&&session.Overwrite;
   SftpFileAttributes? existingTarget=null;
   if(!session.IsInitialized){
    try{
     // The attribute probe detects whether the target exists: success sets overwrite, and
     // SftpPathNotFoundException leaves it false.
     existingTarget=await client.GetAttributesAsync(target,ct).ConfigureAwait(false);
     overwrite=true;
    }catch(SftpPathNotFoundException){}
   }
   if(!session.IsInitialized&&overwrite){
    // existingTarget is non-null here because overwrite was only set after a successful probe;
    // anything other than a regular file aborts.
    if(existingTarget!.IsDirectory||existingTarget.IsSymbolicLink||!existingTarget.IsRegularFile)
     throw new IOException("Вместо файла назначения уже существует папка, ссылка или специальный объект.");
    if(!await confirmOverwrite(target).ConfigureAwait(false))
     return new SftpTransferResult(0,1);
   }
   // A later generation must aim at the same remote path as the first; a changed remote directory
   // or local file name throws.
   if(session.IsInitialized&&session.TargetPath!=target)
    throw new SftpSourceChangedException("Upload destination changed between physical generations.");
   string? streamFailureEventId=null;
   using var notices=new ProgressCoalescer(new DiagnosticProgress(progress,trace));
   // The session performs the transfer; this method only supplies the client, paths, overwrite
   // flag, generation, progress sink, and the failure and abort callbacks.
   var outcome=await session.TransferAsync(client,localPath,target,overwrite,resumeGeneration,notices,trace,ct,phase,
    (snapshot,error)=>{
     var socket=FindInner<SocketException>(error);
     var webSocket=FindInner<WebSocketException>(error);
     var failureClass=error is SshOperationTimeoutException?ResilienceFailureClass.OperationTimeout:ResilienceTelemetry.Classify(error);
     streamFailureEventId=trace?.CausalEvent(
      "upload.stream.failed",
      ResilienceTelemetry.ToWire(failureClass),
      new{
       processedBytes=snapshot.ProcessedBytes,
       acknowledgedBytes=snapshot.AcknowledgedBytesTotal,
       expectedBytes=new FileInfo(localPath).Length,
       outstandingRequests=snapshot.OutstandingRequests,
       remoteHandleOpened=snapshot.RemoteHandleOpened,
       progressStaleMs=snapshot.LastProgressAgeMs,
       ackAgeMs=snapshot.LastAckAgeMs,
       creditWaitTotalMs=snapshot.CreditWaitTotalMs,
       creditWaitMaxMs=snapshot.CreditWaitMaxMs,
       creditWaitCount=snapshot.CreditWaitCount,
       logicalVerifiedBytes=session.LogicalVerifiedBytes,
       retransmittedBytes=session.RetransmittedBytes,
       windowStallTimeoutMs=EngineerSftpConnection.OperationTimeout.TotalMilliseconds,
       reconnectIn=Math.Max(0,EngineerSftpConnection.OperationTimeout.TotalMilliseconds-snapshot.LastAckAgeMs),
       ackAgeEstimator="LAST_ACK_AGE_ESTIMATE",
       failurePhase="FAILURE_SNAPSHOT",
       remoteWindowState="REMOTE_WINDOW_UNAVAILABLE",
       failureClass=ResilienceTelemetry.ToWire(failureClass),
       exceptionType=error.GetType().FullName??error.GetType().Name,
       socketErrorCode=socket is null?null:(int?)socket.SocketErrorCode,
       webSocketErrorCode=webSocket is null?null:(int?)webSocket.WebSocketErrorCode,
       exception=OperationTrace.ExceptionDetails(error)});
     },
    error=>connection.AbortFailedUpload(error)).ConfigureAwait(false);
   // Logged only when the session returned without throwing; destinationVerified is written as a
   // constant true.
   trace?.Event("file.committed",new{direction="upload",logicalBytes=outcome.LogicalVerifiedBytes,resumeOffset=outcome.ResumeOffset,retransmittedBytes=outcome.RetransmittedBytes,destinationVerified=true,streamFailureEventId});
   // Reports one completed file; the byte total and the extra fields come from the session
   // outcome.
   return new SftpTransferResult(1,0,outcome.LogicalVerifiedBytes){
    LogicalVerifiedBytes=outcome.LogicalVerifiedBytes,
    RetransmittedBytes=outcome.RetransmittedBytes,
    ResumeOffset=outcome.ResumeOffset,
    FinalSha256=outcome.FinalSha256};
  },token),token);

 /// <summary>
 /// Asks the session to cancel its remote state for the given generation; this call goes straight
 /// to the connection, without localAccess.RunAsync.
 /// </summary>
 public Task CancelUploadResumeAsync(SftpUploadResumeSession session,int resumeGeneration,CancellationToken token)=>
  connection.UseTransferAsync(async (client,ct)=>{
   await session.CancelRemoteAsync(client,resumeGeneration,ct).ConfigureAwait(false);
   return true;
  },token);

 /// <summary>
 /// Returns false when at least one overwrite was declined; errors propagate as exceptions.
 /// </summary>
 public async Task<bool> DownloadAsync(SftpFileEntry remote,string localDirectory,Func<string,Task<bool>> confirmOverwrite,IProgress<SftpTransferProgress>? progress,CancellationToken token)
  =>(await DownloadWithResultAsync(remote,localDirectory,confirmOverwrite,progress,token)).SkippedFiles==0;
 /// <summary>
 /// Downloads a remote file or directory into localDirectory under the entry's name, following the
 /// same temporary-file-then-commit flow as the upload.
 /// </summary>
 public Task<SftpTransferResult> DownloadWithResultAsync(SftpFileEntry remote,string localDirectory,Func<string,Task<bool>> confirmOverwrite,IProgress<SftpTransferProgress>? progress,CancellationToken token)=>
  localAccess.RunAsync(()=>connection.UseTransferAsync(async (client,ct)=>{
   var count=0;var completed=0;var skipped=0;long completedBytes=0;
   using var notices=new ProgressCoalescer(new DiagnosticProgress(progress,trace));
   async Task downloadEntryAsync(string source,string target,int depth){
    ct.ThrowIfCancellationRequested();
    if(depth>MaxDepth||++count>MaxEntries)throw new IOException("Слишком большой или глубокий каталог для одной передачи.");
    // The local target is checked before any remote call, so a rejected local name or a reparse
    // point aborts early.
    CheckLocalPath(target);
    trace?.Stage("download.source-stat");
    var status=client.GetAttributes(source);
    // A remote entry reported as a symbolic link aborts the whole download, whether it sits at the
    // top level or deep in the tree.
    if(status.IsSymbolicLink)throw new IOException("Переход по ссылкам не поддерживается.");
    if(status.IsDirectory){
     // An existing local file in a directory's place aborts; an existing directory is merged into.
     if(File.Exists(target))throw new IOException("Вместо папки назначения уже существует файл.");
     Directory.CreateDirectory(target);
     await foreach(var item in client.ListDirectoryAsync(source,ct)){
      // Skips the . and .. entries, which would otherwise loop back into the same or the parent
      // directory.
      var name=item.Name;if(name=="."||name=="..")continue;
      // LocalChild validates the remote name before it becomes part of a local path.
      await downloadEntryAsync(SftpPaths.Join(source,item.Name),LocalChild(target,item.Name),depth+1);
     }
     return;
    }
    // Device, socket and other non-regular remote entries are refused.
    if(!status.IsRegularFile)throw new IOException("Передача этого типа файла не поддерживается.");
    trace?.BeginFile(source,target,"download",_fileOrdinal+1);
    // Unlike the upload, the ordinal is incremented before the overwrite prompt, so a skipped
    // download still uses up an ordinal.
    trace?.Event("file.started",new{ordinal=++_fileOrdinal,direction="download",expectedBytes=status.Size});
    if(Directory.Exists(target))throw new IOException("Вместо файла назначения уже существует папка.");
    var exists=File.Exists(target);
    if(exists&&!await confirmOverwrite(target)){trace?.Event("file.skipped",new{reason="overwrite-declined"});skipped++;return;}
    // The temporary file is created in the target's own directory, so File.Move at commit stays on
    // one volume.
    var temporary=LocalChild(Path.GetDirectoryName(target)!,SftpPaths.NewUploadName());
    var commitPublished=false;
    var temporaryCreated=false;
    try{
     trace?.Stage("download.create-temp");
     // CreateNew fails if the temporary name already exists, so no unrelated file is overwritten;
     // temporaryCreated is set only once the open succeeded.
     await using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous)){
      temporaryCreated=true;
      var fileName=Path.GetFileName(target);
      // Opening report at zero bytes with the size taken from the initial stat.
      notices.Report(new SftpTransferProgress(fileName,0,status.Size));
      trace?.Stage("download.stream");
      // DownloadProgress throws as soon as the server reports more bytes than the initial stat,
      // which stops the stream early.
      await client.DownloadFileAsync(source,output,new DownloadProgress(fileName,status.Size,notices,trace),ct);
      trace?.Stage("download.verify-size");
      trace?.Event("file.bytes-received",new{ordinal=_fileOrdinal,bytes=output.Length,expectedBytes=status.Size});
      // Catches a remote file that shrank, or any other short stream; the finally block then
      // deletes the temporary file.
      if(output.Length!=status.Size)throw new IOException("Файл передан не полностью или изменил размер.");
      trace?.Stage("download.flush");
      await output.FlushAsync(ct);
     }
     ct.ThrowIfCancellationRequested();
     trace?.Stage("download.verify-source");
     var final=client.GetAttributes(source);
     // Re-reads the remote attributes after the output is closed; a different size or write time
     // means the bytes may mix two versions.
     if(final.Size!=status.Size||final.LastWriteTimeUtc!=status.LastWriteTimeUtc)throw new IOException("Файл клиента изменился во время передачи. Повторите скачивание.");
     // Checked again just before the move, because the local path may have changed while the
     // download ran.
     CheckLocalPath(target);
     trace?.Stage("download.commit");
     // File.Move overwrites only when the target existed and the user agreed; commitPublished is
     // set immediately so finally leaves the moved file alone.
     File.Move(temporary,target,exists);commitPublished=true;completed++;completedBytes+=status.Size;trace?.Succeeded("download.commit");
     trace?.Event("file.committed",new{ordinal=_fileOrdinal,bytes=status.Size,direction="download"});
     notices.Report(new SftpTransferProgress(Path.GetFileName(target),status.Size,status.Size));
    }catch(OperationCanceledException canceled){
     trace?.Cancelled(
      canceled,
      connection.CurrentFailureClass,
      new CancellationSignal("USER_WINDOW",token,false),
      new CancellationSignal(
       "PHYSICAL_CHANNEL_LIFETIME",
       connection.LifetimeToken,
       false));
     // Download failures record no stream-failure event of their own, so only the connection's
     // first failure event is referenced.
     trace?.Event("file.interrupted",new{reason="classified",eventId=connection.FirstFailureEventId});
     throw;
    }
    catch(Exception error) {
     trace?.Fail(error);
     throw;
    }
    finally{
     // Unlike the upload, local cleanup does not depend on the connection state.
     if(temporaryCreated&&!commitPublished)
      try{File.Delete(temporary);trace?.Event("file.cleanup",new{status="removed"});}catch(Exception cleanup){trace?.Event("file.cleanup",new{status="failed",exception=OperationTrace.ExceptionDetails(cleanup)});}
    }
   }
   trace?.Stage("download.prepare");
   // The destination directory itself must pass the path checks before the tree walk starts.
   localDirectory=Path.GetFullPath(localDirectory);CheckLocalPath(localDirectory);
   await downloadEntryAsync(remote.FullPath,LocalChild(localDirectory,remote.Name),0);
   return new SftpTransferResult(completed,skipped,completedBytes);
  },token),token);

 /// <summary>
 /// Resumable download of one regular file. When the failure looks like a lost channel, the
 /// session's partial data is left in place; any other failure deletes it through
 /// DeleteOwnedPartialAsync.
 /// </summary>
 public async Task<SftpTransferResult> DownloadWithResumeResultAsync(
  SftpFileEntry remote,
  string localDirectory,
  SftpDownloadResumeSession resume,
  Func<string,Task<bool>> confirmOverwrite,
  IProgress<SftpTransferProgress>? progress,
  CancellationToken token,
  Action<SftpDownloadResumePhase>? phase=null){
  ArgumentNullException.ThrowIfNull(resume);
  // Directories are rejected before the connection is used.
  if(remote.IsDirectory)throw new SftpResumeCapabilityException("Продолжение скачивания папок ещё не поддерживается.");
  try{
   return await localAccess.RunAsync(()=>connection.UseTransferAsync(async (client,ct)=>{
    localDirectory=Path.GetFullPath(localDirectory);CheckLocalPath(localDirectory);
    var target=LocalChild(localDirectory,remote.Name);
    trace?.Stage("download.resume.source-stat");
    var identity=ReadIdentity(client,remote.FullPath);
    // A negative reported size is refused before any local file is touched.
    if(identity.Size<0)throw new IOException("Клиент сообщил некорректный размер файла.");
    if(Directory.Exists(target))throw new SftpDestinationConflictException("Вместо файла назначения уже существует папка.");
    var replaceExisting=false;
    // Only a fresh session asks about overwriting; an initialized session is always told to
    // replace, and a fresh one without an existing target gets false.
    if(!resume.IsInitialized&&File.Exists(target)){
     replaceExisting=await confirmOverwrite(target).ConfigureAwait(false);
     // A declined overwrite returns normally, so neither catch block runs and no partial file is
     // deleted.
     if(!replaceExisting)return new SftpTransferResult(0,1);
    }else if(resume.IsInitialized)
     replaceExisting=true;
    trace?.BeginFile(
      remote.FullPath,
      target,
      "download",
      _fileOrdinal+1);
    trace?.Event(
      "file.started",
      new{
        ordinal=++_fileOrdinal,
        direction="download",
        expectedBytes=identity.Size,
        operationId=resume.TransferOperationId,
        chunkSize=resume.ChunkSize});
    trace?.Stage("download.resume.stream");
    var outcome=await resume.TransferAsync(
     _=>Task.FromResult(ReadIdentity(client,remote.FullPath)),
     (offset,_)=>{
      // Opens a remote read stream positioned at offset; if it cannot seek or lands elsewhere, it
      // is disposed and a capability exception is thrown, so no misplaced stream is returned.
      var stream=client.OpenRead(remote.FullPath);
      try{
       if(!stream.CanSeek||stream.Seek(offset,SeekOrigin.Begin)!=offset)
        throw new SftpResumeCapabilityException("SSH.NET SFTP stream did not accept the verified offset.");
       return Task.FromResult<Stream>(stream);
      }catch{stream.Dispose();throw;}
     },
     target,
     replaceExisting,
     new DiagnosticProgress(progress,trace),
     trace,
     ct,
     phase,
     (output,downloadToken)=>client.DownloadFileAsync(remote.FullPath,output,downloadToken)).ConfigureAwait(false);
    trace?.Succeeded("download.commit");
    trace?.Event("file.committed",new{ordinal=_fileOrdinal,bytes=outcome.LogicalVerifiedBytes,direction="download",resumed=outcome.ResumeOffset>0,resumeOffset=outcome.ResumeOffset,retransmittedBytes=outcome.RetransmittedBytes,destinationVerified=true,cleanupCompleted=true});
    return new SftpTransferResult(1,0,outcome.LogicalVerifiedBytes){
     LogicalVerifiedBytes=outcome.LogicalVerifiedBytes,
     RetransmittedBytes=outcome.RetransmittedBytes,
     ResumeOffset=outcome.ResumeOffset,
     FinalSha256=outcome.FinalSha256};
   },token),token).ConfigureAwait(false);
  }catch(Exception error) when (IsPhysicalChannelFailure(error)){
   // The exception filter picks out physical channel failures, which only log the partial file's
   // state and leave it in place for a later resume.
   trace?.Event("download.partial.preserved",new{operationId=resume.TransferOperationId,logicalBytes=resume.LogicalVerifiedBytes,checkpointCount=resume.CheckpointCount,reason="PHYSICAL_CHANNEL_FAILURE"});
   throw;
  }catch{
   // Any other failure, including a plain cancellation or a validation error, is treated as
   // terminal and the owned partial file is removed.
   await DeleteOwnedPartialAsync(resume).ConfigureAwait(false);
   throw;
  }
 }

 /// <summary>
 /// Runs under localAccess with CancellationToken.None so that cleanup still happens after the
 /// caller cancelled; a failure is only logged, so the caller's original exception keeps
 /// propagating.
 /// </summary>
 private async Task DeleteOwnedPartialAsync(SftpDownloadResumeSession resume){
  try{
   await localAccess.RunAsync(()=>{
    resume.DeleteOwnedPartial();
    return Task.FromResult(true);
   },CancellationToken.None).ConfigureAwait(false);
   trace?.Event("download.partial.cleanup",new{operationId=resume.TransferOperationId,status="removed",reason="LOGICAL_TERMINAL"});
  }catch(Exception error){
   trace?.Event("download.partial.cleanup",new{operationId=resume.TransferOperationId,status="failed",reason="LOGICAL_TERMINAL",exception=OperationTrace.ExceptionDetails(error)});
  }
 }
 /// <summary>
 /// Builds the identity used by resume from the normalized path, size and last-write time; links
 /// and non-regular entries throw.
 /// </summary>
 private static SftpRemoteSourceIdentity ReadIdentity(SftpClient client,string source){
  var attributes=client.GetAttributes(source);
  if(attributes.IsSymbolicLink||!attributes.IsRegularFile)throw new IOException("Продолжение доступно только для обычного файла.");
  return new(SftpPaths.Normalize(source),attributes.Size,attributes.LastWriteTimeUtc);
 }
 /// <summary>
 /// Walks the whole inner-exception chain, so a socket or SSH error wrapped in another exception
 /// still counts as a channel failure.
 /// </summary>
 private static bool IsPhysicalChannelFailure(Exception error){
  for(Exception? current=error;current is not null;current=current.InnerException)
   if(current is SftpChannelLifetimeException or SshConnectionException or SshOperationTimeoutException or SocketException or WebSocketException)
    return true;
  return false;
 }

 /// <summary>
 /// Plain upload path: no checkpoints, no retransmitted bytes, starting at offset 0.
 /// </summary>
 internal static Task UploadStreamAsync(SftpClient client,Stream input,string temporaryPath,string name,long length,IProgress<SftpTransferProgress> progress,CancellationToken token,Action? created=null,Action<Exception>? failedOpenHandle=null, Action<SftpUploadPipelineSnapshot,Exception>? failed=null)
  => UploadStreamCoreAsync(client,input,temporaryPath,name,length,progress,token,created,failedOpenHandle,failed,0,0);

 /// <summary>
 /// Resume upload starting at offset 0, with a checkpoint size and an optional diagnostic snapshot
 /// callback.
 /// </summary>
 internal static Task UploadResumeStreamAsync(SftpClient client,Stream input,string temporaryPath,string name,long length,IProgress<SftpTransferProgress> progress,CancellationToken token,int checkpointSize,long retransmittedBytes=0,Action? created=null,Action<Exception>? failedOpenHandle=null,Action<SftpUploadPipelineSnapshot,Exception>? failed=null,Action<SftpUploadPipelineSnapshot>? diagnostic=null)
  => UploadStreamCoreAsync(client,input,temporaryPath,name,length,progress,token,created,failedOpenHandle,failed,checkpointSize,retransmittedBytes,0,diagnostic);

 internal static Task UploadResumeStreamAtOffsetAsync(SftpClient client,Stream input,string temporaryPath,string name,long length,long initialOffset,IProgress<SftpTransferProgress> progress,CancellationToken token,int checkpointSize,long retransmittedBytes=0,Action? created=null,Action<Exception>? failedOpenHandle=null,Action<SftpUploadPipelineSnapshot,Exception>? failed=null,Action<SftpUploadPipelineSnapshot>? diagnostic=null){
  // The offset must lie in 1..length, because 0 belongs to UploadResumeStreamAsync: with length
  // 1000, an offset of 1000 is accepted and 1001 throws.
  if(initialOffset<=0||initialOffset>length)throw new ArgumentOutOfRangeException(nameof(initialOffset));
  return UploadStreamCoreAsync(client,input,temporaryPath,name,length,progress,token,created,failedOpenHandle,failed,checkpointSize,retransmittedBytes,initialOffset,diagnostic);
 }
 private static async Task UploadStreamCoreAsync(SftpClient client,Stream input,string temporaryPath,string name,long length,IProgress<SftpTransferProgress> progress,CancellationToken token,Action? created,Action<Exception>? failedOpenHandle,Action<SftpUploadPipelineSnapshot,Exception>? failed,int checkpointSize,long retransmittedBytes,long initialOffset=0,Action<SftpUploadPipelineSnapshot>? diagnostic=null){
  token.ThrowIfCancellationRequested();
  // The opening report starts at initialOffset, so a resumed upload shows the bytes already
  // present straight away.
  progress.Report(new SftpTransferProgress(name,initialOffset,length,initialOffset==0?null:initialOffset,0L,retransmittedBytes,null,null,null,null,null,null,initialOffset));
  using var pipeline=new SftpUploadPipeline(input,name,length,progress,token,created,checkpointSize,retransmittedBytes,initialOffset,diagnostic);
  var uploadCallCompleted=false;
  try{
   // The pipeline serves as both the source stream and the upload callback; the library call gets
   // CancellationToken.None, and the caller's token only goes to the pipeline constructor.
   await client.UploadFileAsync(pipeline,temporaryPath,false,pipeline,CancellationToken.None);
   uploadCallCompleted=true;
   // Runs only after UploadFileAsync returned; if it throws, the catch still logs the failure but
   // skips failedOpenHandle, because uploadCallCompleted is already true.
   pipeline.EnsureComplete();
  }catch(Exception error){
   failed?.Invoke(pipeline.Snapshot(),error);
   // The abort callback fires only when the library call itself failed after the remote handle was
   // opened.
   if(!uploadCallCompleted&&pipeline.RemoteHandleOpened)failedOpenHandle?.Invoke(error);
   throw;
  }
 }
 /// <summary>
 /// Returns the outermost exception of type T in the inner-exception chain, or null when none is
 /// found.
 /// </summary>
 private static T? FindInner<T>(Exception error) where T:Exception{
  for(Exception? current=error;current is not null;current=current.InnerException)
   if(current is T match)return match;
  return null;
 }
 /// <summary>
 /// The name is checked by SftpPaths.ValidateName before it is combined with the absolute form of
 /// directory.
 /// </summary>
 public static string LocalChild(string directory,string name){
  SftpPaths.ValidateName(name);
  return Path.Combine(Path.GetFullPath(directory),name);
 }
 /// <summary>
 /// Rejects local paths that are UNC network paths, that contain a component ValidateName refuses,
 /// or that have a reparse point on any existing component up to the root.
 /// </summary>
 public static void CheckLocalPath(string path){
  path=Path.GetFullPath(path);
  if(path.StartsWith(@"\\",StringComparison.Ordinal))throw new IOException("Сетевые пути в этой версии не поддерживаются.");
  var root=Path.GetPathRoot(path)!;
  // Every component after the root is validated; empty segments from doubled separators are
  // dropped.
  foreach(var part in path.Substring(root.Length).Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries))
   SftpPaths.ValidateName(part);
  // Walks from the full path up to its root and checks each existing component for a reparse
  // point; missing components are skipped so a not-yet-created target passes. For C:\a\b\c it
  // checks c, b, a and C:\ and then stops.
  for(var current=path;current.Length>=root.Length&&current.Length>0;current=Path.GetDirectoryName(current)??""){
   try{
    if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
     throw new IOException("Передача через ссылки и точки перенаправления не поддерживается.");
   }catch(FileNotFoundException){}
   catch(DirectoryNotFoundException){}
   if(current==root)break;
  }
 }
 /// <summary>
 /// Copies input to output in 64 KiB reads, reporting progress at most every 100 ms and requiring
 /// exactly expected bytes.
 /// </summary>
 internal static async Task CopyStreamAsync(Stream input,Stream output,string name,long expected,IProgress<SftpTransferProgress> progress,CancellationToken token){
  var buffer=new byte[65536];
  long transferred=0;
  var clock=Stopwatch.StartNew();
  progress.Report(new SftpTransferProgress(name,0,expected,null,0L,0,null,null,null,null,null,null,0L));
  while(true){
   var read=await input.ReadAsync(buffer,token);
   if(read==0)break;
   await output.WriteAsync(buffer.AsMemory(0,read),token);
   transferred+=read;
   // Checked after every write, so a source that grows fails as soon as it passes expected.
   if(transferred>expected)throw new IOException("Размер файла изменился во время передачи.");
   if(clock.ElapsedMilliseconds>=100){
    progress.Report(new SftpTransferProgress(name,transferred,expected,null,transferred,0,null,null,null,null,null,null,transferred));
    clock.Restart();
   }
  }
  // A source that ended early fails before the flush and before the final report.
  if(transferred!=expected)throw new IOException("Файл передан не полностью.");
  await output.FlushAsync(token);
  progress.Report(new SftpTransferProgress(name,transferred,expected,null,transferred,0,null,null,null,null,null,null,transferred));
  // Cancellation is checked once more after the flush and the final report.
  token.ThrowIfCancellationRequested();
 }
 /// <summary>
 /// Adapts SSH.NET download callbacks to SftpTransferProgress and enforces the size from the
 /// initial stat.
 /// </summary>
 private sealed class DownloadProgress:IProgress<DownloadFileProgressReport>{
  private readonly string name;private readonly long expected;private readonly IProgress<SftpTransferProgress> progress; private readonly OperationTrace? trace;
  public DownloadProgress(string name,long expected,IProgress<SftpTransferProgress> progress,OperationTrace? trace=null){this.name=name;this.expected=expected;this.progress=progress;this.trace=trace;}
  public void Report(DownloadFileProgressReport value){
   if(value.TotalBytesDownloaded>(ulong)expected){trace?.Event("download.size-exceeded",new{reported=value.TotalBytesDownloaded,expected});throw new IOException("Размер файла изменился во время передачи.");}
   // Caps the streamed count at expected-1, so the stream phase never shows completion and the
   // full report comes only after commit: with 500 expected, 500 downloaded reports 499, and an
   // expected size of 0 caps at 0.
   var reported=(long)Math.Min(value.TotalBytesDownloaded,(ulong)Math.Max(0,expected-1));
   progress.Report(new SftpTransferProgress(name,reported,expected,null,reported,0,null,null,null,null,null,null,reported));
  }
 }
 /// <summary>
 /// Forwards every report to the inner sink, and writes a file.progress trace event for the first
 /// report and then at most once every five seconds.
 /// </summary>
 private sealed class DiagnosticProgress:IProgress<SftpTransferProgress>{
  private readonly IProgress<SftpTransferProgress>? inner;
  private readonly OperationTrace? trace;
  private long _last=Stopwatch.GetTimestamp();
  private bool _started;
  public DiagnosticProgress(IProgress<SftpTransferProgress>? inner,OperationTrace? trace)
  { this.inner=inner; this.trace=trace; }
  public void Report(SftpTransferProgress value)
  {
   if(!_started || Stopwatch.GetElapsedTime(_last).TotalSeconds>=5)
   {
    _started=true;
    _last=Stopwatch.GetTimestamp();
    trace?.Event("file.progress",new{
     transferred=value.Transferred,
     total=value.Total,
     logicalVerifiedBytes=value.LogicalVerifiedBytes,
     attemptProcessedBytes=value.AttemptProcessedBytes,
     attemptAcknowledgedBytes=value.AttemptAcknowledgedBytes,
     outstandingRequests=value.OutstandingRequests,
     creditWaitTotalMs=value.CreditWaitTotalMs,
     creditWaitMaxMs=value.CreditWaitMaxMs,
     progressStaleMs=value.LastProgressAgeMs,
     ackAgeMs=value.LastAckAgeMs,
     retransmittedBytes=value.RetransmittedBytes,
     windowStallTimeoutMs=EngineerSftpConnection.OperationTimeout.TotalMilliseconds,
     reconnectIn=value.LastAckAgeMs is { } ackAge ? (double?)Math.Max(0d,EngineerSftpConnection.OperationTimeout.TotalMilliseconds-ackAge) : null,
     ackAgeEstimator="LAST_ACK_AGE_ESTIMATE",
     phase="ACK_PROGRESS",
     remoteWindowState="REMOTE_WINDOW_UNAVAILABLE"});
   }
   inner?.Report(value);
  }
 }
 /// <summary>
 /// Throttles progress to the target while keeping the newest value; Dispose publishes whatever is
 /// still held back.
 /// </summary>
 internal sealed class ProgressCoalescer:IProgress<SftpTransferProgress>,IDisposable{
  private readonly IProgress<SftpTransferProgress> target;
  private readonly object _sync=new();
  private readonly Stopwatch _clock=Stopwatch.StartNew();
  private SftpTransferProgress? _latest;
  private SftpTransferProgress? _reported;
  private bool _hasTransferredNotice;
  public ProgressCoalescer(IProgress<SftpTransferProgress> target)=>this.target=target;
  public void Report(SftpTransferProgress value){
   lock(_sync){
    _latest=value;
    // Publishes on the first report, on a change between the two delete-stage labels, on the first
    // nonzero count after zero, on the first nonzero count ever, or once 100 ms have passed; any
    // other value waits in _latest.
    if(_reported is null||IsDeleteStage(value.Name)&&!string.Equals(value.Name,_reported.Name,StringComparison.Ordinal)||
       (_reported.Transferred==0&&value.Transferred>0)||(value.Transferred>0&&!_hasTransferredNotice)||_clock.ElapsedMilliseconds>=100)
     Publish();
   }
  }
  private static bool IsDeleteStage(string name)=>name is "Сканирование объектов…" or "Удаление объектов…";
  /// <summary>
  /// Publishes the held-back value when it differs from the last one sent, so the final count is
  /// not lost.
  /// </summary>
  public void Dispose(){lock(_sync){if(_latest is not null&&_latest!=_reported)Publish();}}
  private void Publish(){
   if(_latest is null)return;
   // Records whether a nonzero transfer has ever been published and restarts the 100 ms window.
   target.Report(_latest);_reported=_latest;_hasTransferredNotice|=_latest.Transferred>0;_clock.Restart();
  }
 }
}
