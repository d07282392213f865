/*
 * Synchronizes clipboard text in both directions with a single remote peer while keeping each side
 * from echoing what it just received. TryCreate turns a local clipboard reading into an outgoing
 * message with a rising revision. It skips readings that have not changed, text over the UTF-8
 * byte limit, and text equal to the last remote text applied. TryAccept validates an incoming
 * message, binds to the first remote origin it accepts and takes only strictly higher revisions.
 * It records the applied text so that TryCreate can suppress it. All state is read and written
 * under one lock.
 */
using System.Text;

namespace PelroTro.Transport.Screen;

public sealed class ScreenClipboardSynchronizer
{
    private readonly object _gate = new();
    private string? _remoteOriginId;
    private long _remoteRevision;
    private string? _lastObservedLocal;
    private uint? _lastClipboardChange;
    private string? _lastAppliedRemote;
    private long _revision;
    public const string UnicodeText = "text/plain;charset=utf-8";
    public const int MaxOriginIdLength = 128;

    /// <summary>
    /// The origin must be non-blank and at most 128 characters; the text limit must lie in
    /// 1,024..1,048,576 bytes, with a default of 262,144.
    /// </summary>
    public ScreenClipboardSynchronizer(string originId, int maxTextBytes = 262_144)
    {
        OriginId = string.IsNullOrWhiteSpace(originId) || originId.Length > MaxOriginIdLength
            ? throw new ArgumentException("Origin is required and must be bounded.", nameof(originId))
            : originId;
        if (maxTextBytes is < 1024 or > 1_048_576) throw new ArgumentOutOfRangeException(nameof(maxTextBytes));
        MaxTextBytes = maxTextBytes;
    }

    public string OriginId { get; }
    public int MaxTextBytes { get; }

    internal void CancelRemoteWrite()
    {
        lock (_gate) _lastAppliedRemote = null;
    }

    /// <summary>
    /// Seeds the baseline so that content already on the clipboard is not sent: a later TryCreate
    /// with the same change id, or with the same text and no id, returns false.
    /// </summary>
    internal void ObserveInitialText(ScreenClipboardSnapshot clipboard)
    {
        lock (_gate)
        {
            _lastObservedLocal = clipboard.Text;
            _lastClipboardChange = clipboard.ChangeId;
            _lastAppliedRemote = null;
        }
    }

    public bool TryCreate(string? text, ScreenChannelIdentity identity, long sequence, out ScreenClipboardMessage? message,
        uint? clipboardChange = null, bool explicitPaste = false)
    {
        lock (_gate)
        {
            message = null;
            // With a change id, the text comparison is skipped, so identical text under a new id
            // is sent; a repeated id is refused unless explicitPaste.
            if (clipboardChange is { } change && (text is null || (!explicitPaste && change == _lastClipboardChange)))
                return false;
            if (clipboardChange is { } acceptedChange) _lastClipboardChange = acceptedChange;
            else if (!explicitPaste && string.Equals(text, _lastObservedLocal, StringComparison.Ordinal)) return false;
            _lastObservedLocal = text;
            if (text is null) return false;
            // Echo suppression is one-shot: the marker is cleared, so copying the same text again
            // later is sent.
            if (!explicitPaste && string.Equals(text, _lastAppliedRemote, StringComparison.Ordinal))
            {
                _lastAppliedRemote = null;
                return false;
            }
            // The limit counts UTF-8 bytes, so 100,000 three-byte characters (300,000 bytes)
            // exceed the 262,144 default. The reading is still stored as observed, so the same
            // oversized text is not retried.
            var byteLength = Encoding.UTF8.GetByteCount(text);
            if (byteLength > MaxTextBytes) return false;
            message = new ScreenClipboardMessage(identity.SessionId, identity.ChannelId, identity.Epoch, sequence,
                OriginId, ++_revision, UnicodeText, byteLength, text);
            return true;
        }
    }

    public bool TryAccept(ScreenClipboardMessage message, out string? text)
    {
        lock (_gate)
        {
            text = null;
            if (message.ContentType != UnicodeText || message.Revision <= 0 || message.ByteLength < 0
                || message.ByteLength > MaxTextBytes || Encoding.UTF8.GetByteCount(message.Text) != message.ByteLength
                || string.IsNullOrWhiteSpace(message.OriginId) || message.OriginId.Length > MaxOriginIdLength
                || string.Equals(message.OriginId, OriginId, StringComparison.Ordinal)) return false;
            // The first accepted origin is pinned, and nothing in this class clears it, so later
            // messages from any other origin are refused.
            if (_remoteOriginId is not null
                && !string.Equals(_remoteOriginId, message.OriginId, StringComparison.Ordinal)) return false;
            // Revisions must strictly increase but may skip: after 5, revisions 5 and 3 are
            // refused and 7 is taken.
            if (message.Revision <= _remoteRevision) return false;
            _remoteOriginId ??= message.OriginId;
            _remoteRevision = message.Revision;
            _lastAppliedRemote = message.Text;
            text = message.Text;
            return true;
        }
    }
}
