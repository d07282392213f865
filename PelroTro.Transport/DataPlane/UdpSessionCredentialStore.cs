/*
 * Stores per-session UDP data-plane credentials with expiry. It also maps each directional key to
 * shared security state: a send counter and anti-replay windows. Keys are decoded from Base64,
 * hashed with their key id into an identity, and then zeroed. Sessions using the same key id and
 * key share one SendState or ReceiveState through the registry, so re-setting a session with
 * unchanged keys keeps its sequence numbering and replay windows. Expired credentials are rejected
 * by Set and evicted lazily by TryGet. The registry has no removal, so its 4096-entry cap counts
 * every distinct key it has seen.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PelroTro.Protocol.DataPlane;
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.DataPlane;

public sealed record UdpSessionCredential(
    Guid SessionId,
    UdpEndpointRole Role,
    UdpDataPlaneCredentialsDto Value,
    UdpSessionSecurityState SecurityState);

public sealed class UdpSessionCredentialStore : IUdpSessionCredentialStore
{
    private readonly ConcurrentDictionary<Guid, UdpSessionCredential> _credentials = new();
    private readonly UdpSessionSecurityRegistry _security = new();
    private readonly TimeProvider _time;

    public UdpSessionCredentialStore(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    public void Set(Guid sessionId, UdpEndpointRole role, UdpDataPlaneCredentialsDto credentials)
    {
        // An expiry equal to the current time counts as expired, matching the strict comparison in
        // TryGet.
        if (credentials.ExpiresAtUtc <= _time.GetUtcNow())
            throw new InvalidOperationException($"stage=udp.credentials; session={sessionId}; credentials expired at {credentials.ExpiresAtUtc:O}");
        var send = Convert.FromBase64String(credentials.SendKey);
        // Starts empty so the finally block can zero it even if decoding the receive key throws.
        var receive = Array.Empty<byte>();
        try
        {
            receive = Convert.FromBase64String(credentials.ReceiveKey);
            // If Resolve throws for a bad key length or the cap, nothing is stored and any earlier
            // entry for the session remains. Otherwise the indexer replaces it.
            _credentials[sessionId] = new UdpSessionCredential(
                sessionId,
                role,
                credentials,
                _security.Resolve(credentials.KeyId, send, receive));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(send);
            CryptographicOperations.ZeroMemory(receive);
        }
    }

    public bool TryGet(Guid sessionId, out UdpSessionCredential credential)
    {
        if (!_credentials.TryGetValue(sessionId, out credential!))
            return false;
        if (credential.Value.ExpiresAtUtc > _time.GetUtcNow())
            return true;
        // The key-value overload removes the entry only if it is still this credential, so a
        // concurrent Set with fresh credentials is not dropped.
        _credentials.TryRemove(new KeyValuePair<Guid, UdpSessionCredential>(sessionId, credential));
        credential = null!;
        return false;
    }

    public void Remove(Guid sessionId) => _credentials.TryRemove(sessionId, out _);
}

public sealed class UdpSessionSecurityState
{
    private readonly string _sendIdentity;
    private readonly string _receiveIdentity;
    private readonly SendState _send;
    private readonly ReceiveState _receive;

    internal UdpSessionSecurityState(string sendIdentity, string receiveIdentity, SendState send, ReceiveState receive)
    {
        _sendIdentity = sendIdentity;
        _receiveIdentity = receiveIdentity;
        _send = send;
        _receive = receive;
    }

    /// <summary>
    /// Sequences start at 1 and are shared by every session resolved with the same send key.
    /// </summary>
    public ulong NextSendSequence() => _send.Next();

    /// <summary>
    /// Ping, Pong and Close are checked against the control window and every other type against the
    /// data window.
    /// </summary>
    public bool TryAcceptIncoming(UdpDataPlanePacketType type, ulong sequence) => _receive.TryAccept(type, sequence);

    /// <summary>
    /// Compares key identities only; counter and window state are not considered.
    /// </summary>
    internal bool HasSameKeys(UdpSessionSecurityState other)
        => _sendIdentity == other._sendIdentity && _receiveIdentity == other._receiveIdentity;

    internal void ValidateKeys(uint keyId, ReadOnlySpan<byte> sendKey, ReadOnlySpan<byte> receiveKey)
    {
        if (_sendIdentity != KeyIdentity(keyId, sendKey) || _receiveIdentity != KeyIdentity(keyId, receiveKey))
            throw new InvalidOperationException("UDP security state does not belong to these directional keys.");
    }

    /// <summary>
    /// Hashes the 4-byte big-endian key id followed by the 32-byte key with SHA-256 and returns 64
    /// upper-case hex characters. The same key under another key id therefore yields a different
    /// identity.
    /// </summary>
    internal static string KeyIdentity(uint keyId, ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
            throw new ArgumentException("UDP session keys must be 32 bytes.", nameof(key));
        Span<byte> material = stackalloc byte[sizeof(uint) + 32];
        BinaryPrimitives.WriteUInt32BigEndian(material, keyId);
        key.CopyTo(material[sizeof(uint)..]);
        try { return Convert.ToHexString(SHA256.HashData(material)); }
        finally { CryptographicOperations.ZeroMemory(material); }
    }

    internal sealed class SendState
    {
        private long _sequence;
        /// <summary>
        /// The checked cast throws OverflowException once the counter passes long.MaxValue and
        /// becomes negative, instead of reusing sequence numbers.
        /// </summary>
        public ulong Next() => checked((ulong)Interlocked.Increment(ref _sequence));
    }

    internal sealed class ReceiveState
    {
        /// <summary>
        /// Each window is constructed with 1024.
        /// </summary>
        private readonly AntiReplayWindow _data = new(1024), _control = new(1024);

        public bool TryAccept(UdpDataPlanePacketType type, ulong sequence)
            => (type is UdpDataPlanePacketType.Ping or UdpDataPlanePacketType.Pong or UdpDataPlanePacketType.Close
                    ? _control
                    : _data).TryAccept(sequence);
    }
}

internal sealed class UdpSessionSecurityRegistry
{
    /// <summary>
    /// Limits the combined number of send and receive entries.
    /// </summary>
    private const int MaximumDirectionalStates = 4096;
    private readonly object _gate = new();
    private readonly Dictionary<string, UdpSessionSecurityState.SendState> _send = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UdpSessionSecurityState.ReceiveState> _receive = new(StringComparer.Ordinal);

    public UdpSessionSecurityState Resolve(uint keyId, ReadOnlySpan<byte> sendKey, ReadOnlySpan<byte> receiveKey)
    {
        var sendIdentity = UdpSessionSecurityState.KeyIdentity(keyId, sendKey);
        var receiveIdentity = UdpSessionSecurityState.KeyIdentity(keyId, receiveKey);
        // Hashing happens before the lock, so only dictionary lookups and inserts are serialized.
        lock (_gate)
        {
            _send.TryGetValue(sendIdentity, out var send);
            _receive.TryGetValue(receiveIdentity, out var receive);
            // Counts only the entries this call would add. With 4095 stored, two new keys give
            // 4097 and throw, while one new key gives 4096 and is allowed.
            var addedStates = (send is null ? 1 : 0) + (receive is null ? 1 : 0);
            if (_send.Count + _receive.Count + addedStates > MaximumDirectionalStates)
                throw new InvalidOperationException("UDP key generation limit reached; restart the application before creating another network channel.");
            if (send is null)
                _send[sendIdentity] = send = new UdpSessionSecurityState.SendState();
            if (receive is null)
                _receive[receiveIdentity] = receive = new UdpSessionSecurityState.ReceiveState();
            // Each call returns a new wrapper, but its counter and windows are shared with every
            // earlier state built from the same keys.
            return new UdpSessionSecurityState(sendIdentity, receiveIdentity, send, receive);
        }
    }
}
