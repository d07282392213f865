namespace PelroTro.Transport.DataPlane;

/// <summary>
/// Скользящее окно защиты от повторов: принимает каждый номер последовательности не более
/// одного раза и отбрасывает номера, отставшие от наибольшего принятого больше чем на размер окна.
/// </summary>
public sealed class AntiReplayWindow
{
    private readonly ulong[] _bits;
    private readonly int _size;
    private readonly object _gate = new();
    private ulong _highest;
    private bool _hasHighest;

    public AntiReplayWindow(int size)
    {
        _size = Math.Max(64, size);
        _bits = new ulong[(_size + 63) / 64];
    }

    public bool TryAccept(ulong sequence)
    {
        lock (_gate)
        {
            if (!_hasHighest || sequence > _highest)
            {
                var shift = _hasHighest ? sequence - _highest : (ulong)_size;
                if (shift >= (ulong)_size)
                {
                    Array.Clear(_bits);
                }
                else
                {
                    for (var value = _highest + 1; value <= sequence; value++)
                    {
                        Clear(value);
                    }
                }

                _highest = sequence;
                _hasHighest = true;
                Set(sequence);
                return true;
            }

            if (_highest - sequence >= (ulong)_size || IsSet(sequence))
            {
                return false;
            }

            Set(sequence);
            return true;
        }
    }

    private int Slot(ulong sequence) => (int)(sequence % (ulong)(_bits.Length * 64));

    private bool IsSet(ulong sequence)
    {
        var slot = Slot(sequence);
        return (_bits[slot >> 6] & (1UL << (slot & 63))) != 0;
    }

    private void Set(ulong sequence)
    {
        var slot = Slot(sequence);
        _bits[slot >> 6] |= 1UL << (slot & 63);
    }

    private void Clear(ulong sequence)
    {
        var slot = Slot(sequence);
        _bits[slot >> 6] &= ~(1UL << (slot & 63));
    }
}
