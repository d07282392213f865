/*
 * Checks that one H.264 access unit fits a narrow Baseline stream shape. Validate splits the
 * payload at start codes and dispatches each NAL unit by its type. SPS, PPS and slice bodies go
 * through Unescape and are then read by Bits. The _sps and _pps flags persist across calls, so
 * parameter sets from an earlier payload satisfy slices in later ones. Every violation throws the
 * InvalidDataException built by Bad.
 */
using System.IO;

namespace PelroTro.Transport.Screen;

/// <summary>
/// Resource-bounded structural gate for a single same-size H.264 Access Unit. It validates NAL boundaries, Baseline
/// SPS/PPS before the first slice, header-only SEI, delimiters, and non-zero slice metadata; it never trusts the blob
/// and never needs hardware or an entropy decoder session.
/// </summary>
public sealed class ScreenH264Validator(int width,int height){
    int _width=width,_height=height;
    bool _sps,_pps;
    public void Validate(ReadOnlySpan<byte> payload){
        if(payload.Length is<4 or>4*1024*1024)throw Bad();
        int offset=0,count=0;
        while(offset<payload.Length){
            int start=Prefix(payload[offset..]);
            // The payload must begin with a 3- or 4-byte start code, and a 129th NAL unit throws.
            if(start==0||++count>128)throw Bad();
            offset+=start;int next=offset;while(next<payload.Length&&Prefix(payload[next..])==0)next++;
            ReadOnlySpan<byte> nal=payload[offset..next];
            // The forbidden_zero_bit must be clear.
            if(nal.IsEmpty||(nal[0]&0x80)!=0)throw Bad();
            int type=nal[0]&31;
            switch(type){
                case 12:break;
                case 7:ValidateSps(nal);_sps=true;break;
                // A PPS is accepted only after an SPS. Both ids must be zero, CAVLC entropy coding
                // is required, and only one slice group is allowed.
                case 8:if(!_sps)throw Bad();Bits p=new(Unescape(nal,1024));if(p.Ue()!=0||p.Ue()!=0||p.Read(1)!=0)throw Bad();p.Read(1);if(p.Ue()!=0)throw Bad();_pps=true;break;
                // The first macroblock index must be below the macroblock count, the slice type at
                // most 9, and the PPS id zero. For example, 1280x720 gives 3600, so index 3600
                // throws.
                case 1:case 5:if(!_sps||!_pps)throw Bad();Bits s=new(Unescape(nal,4*1024*1024));if(s.Ue()>=_width*_height/256||s.Ue()>9||s.Ue()!=0)throw Bad();break;
                case 6:if(nal.Length>64*1024)throw Bad();break;
                case 9:if(nal.Length>8)throw Bad();break;
                default:throw Bad();
            }
            offset=next;
        }
    }
    void ValidateSps(ReadOnlySpan<byte> nal){
        // Profile must be 66 (Baseline), level at most 42 and SPS id zero; the constraint-flag
        // byte is skipped.
        Bits b=new(Unescape(nal,1024));if(b.Read(8)!=66)throw Bad();b.Read(8);if(b.Read(8)>42||b.Ue()!=0||b.Ue()>12)throw Bad();
        // Picture order count type 0 carries one more bounded field; only type 2 is accepted
        // besides it.
        uint order=b.Ue();if(order==0){if(b.Ue()>12)throw Bad();}else if(order!=2)throw Bad();
        uint refs=b.Ue();if(refs>4){throw Bad();}b.Read(1);
        // The size in macroblocks minus one must match the configured size, so a width of 1920
        // requires 119. Sizes under 16 wrap to a uint that Ue can never return, so they always
        // fail.
        uint wm=b.Ue(),hm=b.Ue();if(wm!=unchecked(_width/16-1u)||hm!=unchecked(_height/16-1u)||b.Read(1)!=1){throw Bad();}b.Read(1);
        // Frame cropping, if present, must have all four offsets zero.
        if(b.Read(1)!=0&&(b.Ue()!=0||b.Ue()!=0||b.Ue()!=0||b.Ue()!=0))throw Bad();
        if(b.Read(1)!=0)ValidateVui(b,refs);
    }
    static void ValidateVui(Bits bits,uint references){
        if(bits.Read(1)!=0&&bits.Read(8)==255){bits.Read(16);bits.Read(16);}
        if(bits.Read(1)!=0)bits.Read(1);
        if(bits.Read(1)!=0){bits.Read(3);bits.Read(1);if(bits.Read(1)!=0)bits.Read(24);}
        if(bits.Read(1)!=0&&(bits.Ue()>5||bits.Ue()>5))throw Bad();
        if(bits.Read(1)!=0){bits.Read(32);bits.Read(32);bits.Read(1);}
        bool hrd=bits.Read(1)!=0;if(hrd)ValidateHrd(bits);
        bool vclHrd=bits.Read(1)!=0;if(vclHrd)ValidateHrd(bits);
        if(hrd||vclHrd)bits.Read(1);
        // The last bitstream-restriction value must lie between the SPS reference count and 4.
        bits.Read(1);if(bits.Read(1)!=0){bits.Read(1);if(bits.Ue()>16||bits.Ue()>16||bits.Ue()>16||bits.Ue()>16||bits.Ue()>4)throw Bad();uint reorder=bits.Ue();if(reorder<references||reorder>4)throw Bad();}
    }
    static void ValidateHrd(Bits bits){
        uint count=bits.Ue();if(count>31)throw Bad();bits.Read(4);bits.Read(4);
        // The loop runs count+1 times, and the 20 bits after it are four 5-bit fields.
        for(int i=0;i<=count;i++){bits.Ue();bits.Ue();bits.Read(1);}
        bits.Read(20);
    }
    static int Prefix(ReadOnlySpan<byte> bytes)=>bytes.Length>=3&&bytes[0]==0&&bytes[1]==0&&bytes[2]==1?3:bytes.Length>=4&&bytes[0]==0&&bytes[1]==0&&bytes[2]==0&&bytes[3]==1?4:0;
    static byte[] Unescape(ReadOnlySpan<byte> nal,int limit){
        if(nal.Length<2||nal.Length>limit)throw Bad();
        byte[] raw=new byte[nal.Length-1];int n=0,zeros=0;
        // The header byte is dropped, along with each 0x03 after two zeros. For example, 00 00 03
        // 01 becomes 00 00 01. An escape byte must not be last and must be followed by a byte of
        // at most 3.
        for(int i=1;i<nal.Length;i++){byte v=nal[i];if(zeros>=2&&v==3){if(i+1==nal.Length||nal[i+1]>3)throw Bad();zeros=0;continue;}raw[n++]=v;zeros=v==0?zeros+1:0;}
        return raw[..n];
    }
    static InvalidDataException Bad()=>new("Поток H.264 не соответствует согласованному безопасному формату.");
    sealed class Bits(byte[] data){
        int _position;
        public uint Read(int count){if(count is<0 or>32||_position+count>data.Length*8)throw Bad();uint r=0;while(count-->0){r=(r<<1)|(uint)((data[_position/8]>>(7-_position%8))&1);_position++;}return r;}
        /// <summary>
        /// This is Exp-Golomb decoding: z leading zeros, then z bits. The bits 00111 give z=2 and
        /// 3+3=6. More than 20 zeros throws.
        /// </summary>
        public uint Ue(){int z=0;while(Read(1)==0){if(++z>20)throw Bad();}return (uint)((1<<z)-1)+Read(z);}
    }
}
