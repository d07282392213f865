using System.Runtime.InteropServices;

namespace PelroTro.Windows.Networking.WinDivert;

/// <summary>WINDIVERT_ADDRESS (80 bytes): timestamp, layer/event/flag bits and the network-layer interface indexes.</summary>
[StructLayout(LayoutKind.Explicit, Size = 80)]
public struct WinDivertAddress
{
    [FieldOffset(0)] public long Timestamp;
    [FieldOffset(8)] private uint _bits;
    [FieldOffset(12)] private uint _reserved;
    [FieldOffset(16)] public uint InterfaceIndex;
    [FieldOffset(20)] public uint SubInterfaceIndex;

    public byte Layer { readonly get => (byte)_bits; set => _bits = (_bits & ~0xFFu) | value; }
    public byte Event { readonly get => (byte)(_bits >> 8); set => _bits = (_bits & ~0xFF00u) | ((uint)value << 8); }
    public bool Sniffed { readonly get => Bit(16); set => SetBit(16, value); }
    public bool Outbound { readonly get => Bit(17); set => SetBit(17, value); }
    public bool Loopback { readonly get => Bit(18); set => SetBit(18, value); }
    public bool Impostor { readonly get => Bit(19); set => SetBit(19, value); }
    public bool IPv6 { readonly get => Bit(20); set => SetBit(20, value); }
    public bool IPChecksum { readonly get => Bit(21); set => SetBit(21, value); }
    public bool TCPChecksum { readonly get => Bit(22); set => SetBit(22, value); }
    public bool UDPChecksum { readonly get => Bit(23); set => SetBit(23, value); }

    private readonly bool Bit(int index) => (_bits & (1u << index)) != 0;

    private void SetBit(int index, bool value) => _bits = value ? _bits | (1u << index) : _bits & ~(1u << index);
}
