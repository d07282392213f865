/*
 * Groups a user SID, session id, elevation flag and integrity RID into one immutable value.
 */
using System.Buffers.Binary;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace PelroTro.Windows.Sftp;

public sealed record SftpHostIdentity(
    string UserSid,
    int SessionId,
    bool IsElevated,
    int IntegrityRid);
