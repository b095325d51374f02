/*
 * Holds the bootloader protocol request and response classes and two 128-byte firmware image
 * header layouts. The constructors of t_firmware_hdr and t_firmware_hdr_2 read a byte buffer field
 * by field at fixed offsets. Their Marshal methods write the same fields back at the same offsets,
 * so parsing and then marshalling reproduces the layout. The second header embeds a 12-byte
 * version_info_data block. Multi-byte fields go through BitConverter, so they follow host byte
 * order.
 */
using System;
using System.Runtime.InteropServices;

namespace Alvotra.FirmwareManager
{
/// <summary>
/// Carries no fields; the request classes below derive from it so they share one base type.
/// </summary>
public class BPROT_REQUEST
{
    public BPROT_REQUEST()
    {
    }
}

public class BPROT_WRITE_FINISH_REQ : BPROT_REQUEST
{
    public byte fver;
    public uint flen;
    public ushort fcrc;
    public long floadtime;
}

public class BPROT_WRITE_PAGE_REQ : BPROT_REQUEST
{
    public ushort pageAddr;
    public byte[] data;
}

public class BPROT_READ_PAGE_REQ : BPROT_REQUEST
{
    public ushort pageAddr;
}

public class t_firmware_hdr : BPROT_REQUEST
{
    /// <summary>
    /// Byte size of the header, which Marshal allocates exactly; it is a mutable static, so
    /// changing it affects every later Marshal call.
    /// </summary>
    public static int t_firmware_hdr_sizeof = 128;

    public byte version;

    public byte spare0;

    public ushort fw_version;

    public uint fw_build;

    public uint fw_timestamp;

    public uint fw_length;

    public ushort fw_flags;

    public byte[] spare1;

    public sha1_digest fw_check;

    public byte[] gost_key;

    public byte[] gost_iv;

    public sha1_digest checksum;

    public byte[] padding;

    /// <summary>
    /// Reads the header from a buffer of at least 128 bytes, where the spans tile the whole buffer
    /// with no gaps: bytes 0 and 1 single, 2-3 version, 4-7 build, 8-11 timestamp, 12-15 length,
    /// 16-17 flags, 18-45 spare1, 46-65 fw_check, 66-97 gost_key, 98-105 gost_iv, 106-125 checksum
    /// and 126-127 padding. The BitConverter reads throw if the buffer is too short for their
    /// offset.
    /// </summary>
    public t_firmware_hdr(byte[] buffer)
    {
        version = buffer[0];
        spare0 = buffer[1];
        fw_version = BitConverter.ToUInt16(buffer, 2);
        fw_build = BitConverter.ToUInt32(buffer, 4);
        fw_timestamp = BitConverter.ToUInt32(buffer, 8);
        fw_length = BitConverter.ToUInt32(buffer, 12);
        fw_flags = BitConverter.ToUInt16(buffer, 16);
        spare1 = Utils.SubArray(buffer, 18, 28);
        // fw_check and checksum each take sha1_digest_size (20) bytes, which is why the following
        // fields start at 66 and 126.
        fw_check = new sha1_digest(Utils.SubArray(buffer, 46, sha1_digest.sha1_digest_size));
        gost_key = Utils.SubArray(buffer, 66, 32);
        gost_iv = Utils.SubArray(buffer, 98, 8);
        checksum = new sha1_digest(Utils.SubArray(buffer, 106, sha1_digest.sha1_digest_size));
        padding = Utils.SubArray(buffer, 126, 2);
    }

    /// <summary>
    /// Writes the fields into a fresh 128-byte array at the offsets the constructor read them from.
    /// The arrays are copied as they stand, so they must keep their parsed lengths for the layout
    /// to hold. fw_check and checksum must be non-null because their digest is dereferenced.
    /// </summary>
    public byte[] Marshal()
    {
        byte[] result = new byte[t_firmware_hdr_sizeof];

        result[0] = version;
        result[1] = spare0;
        Utils.ArrayCopy(BitConverter.GetBytes(fw_version), result, 2);
        Utils.ArrayCopy(BitConverter.GetBytes(fw_build), result, 4);
        Utils.ArrayCopy(BitConverter.GetBytes(fw_timestamp), result, 8);
        Utils.ArrayCopy(BitConverter.GetBytes(fw_length), result, 12);
        Utils.ArrayCopy(BitConverter.GetBytes(fw_flags), result, 16);
        Utils.ArrayCopy(spare1, result, 18);
        Utils.ArrayCopy(fw_check.digest, result, 46);
        Utils.ArrayCopy(gost_key, result, 66);
        Utils.ArrayCopy(gost_iv, result, 98);
        Utils.ArrayCopy(checksum.digest, result, 106);
        Utils.ArrayCopy(padding, result, 126);

        return result;
    }


}

public class version_info_data
{
    public byte fw_major;

    public byte fw_minor;

    public byte fw_patchlevel;

    public firmware_variant fw_variant;

    public uint fw_build;

    public ushort fw_flags;

    public ushort spare1;

    /// <summary>
    /// Parses 12 bytes: major, minor, patch level and variant as single bytes at 0-3, build at 4-7,
    /// flags at 8-9 and spare at 10-11.
    /// </summary>
    public version_info_data(byte[] buffer)
    {
        fw_major = buffer[0];
        fw_minor = buffer[1];
        fw_patchlevel = buffer[2];
        // The enum cast accepts any byte value, including ones with no named member.
        fw_variant = (firmware_variant)buffer[3];
        fw_build = BitConverter.ToUInt32(buffer, 4);
        fw_flags = BitConverter.ToUInt16(buffer, 8);
        spare1 = BitConverter.ToUInt16(buffer, 10);
    }

    /// <summary>
    /// Produces the same 12-byte layout the constructor reads, which t_firmware_hdr_2 places at
    /// offsets 4-15.
    /// </summary>
    public byte[] Marshall()
    {
        var result = new byte[12];
        result[0] = fw_major;
        result[1] = fw_minor;
        result[2] = fw_patchlevel;
        result[3] = (byte)fw_variant;
        Utils.ArrayCopy(
            BitConverter.GetBytes(fw_build),
            result,
            4);
        Utils.ArrayCopy(
            BitConverter.GetBytes(fw_flags),
            result,
            8);
        Utils.ArrayCopy(
            BitConverter.GetBytes(spare1),
            result,
            10);
        return result;
    }
}

public class t_firmware_hdr_2 : BPROT_REQUEST
{
    public static int t_firmware_hdr_2_sizeof = 128;

    public byte struct_version;

    public firmware_subsystem fw_subsystem;

    public firmware_compression compression;

    public firmware_format format;

    public version_info_data fw_version;

    public byte[] spare2;

    public uint start_address;

    public uint ciphered_length;

    public uint fw_length;

    public byte[] spare3;

    public sha1_digest fw_check;

    public byte[] gost_key;

    public byte[] gost_iv;

    public sha1_digest hdr_checksum;

    public byte[] padding;

    /// <summary>
    /// Same 128-byte size as t_firmware_hdr and the same offsets from 46 on. Bytes 0-45 differ:
    /// four single bytes, version block 4-15, spare2 16-31, start_address at 32, ciphered_length at
    /// 36, fw_length at 40 and spare3 44-45.
    /// </summary>
    public t_firmware_hdr_2(byte[] buffer)
    {
        struct_version = buffer[0];
        fw_subsystem = (firmware_subsystem)buffer[1];
        compression = (firmware_compression)buffer[2];
        format = (firmware_format)buffer[3];
        // Passes a 12-byte slice, the size version_info_data reads and Marshall writes back.
        fw_version = new version_info_data(Utils.SubArray(buffer, 4, 12));
        spare2 = Utils.SubArray(buffer, 16, 16);
        start_address = BitConverter.ToUInt32(buffer, 32);
        ciphered_length = BitConverter.ToUInt32(buffer, 36);
        fw_length = BitConverter.ToUInt32(buffer, 40);
        spare3 = Utils.SubArray(buffer, 44, 2);
        fw_check = new sha1_digest(Utils.SubArray(buffer, 46, sha1_digest.sha1_digest_size));
        gost_key = Utils.SubArray(buffer, 66, 32);
        gost_iv = Utils.SubArray(buffer, 98, 8);
        hdr_checksum = new sha1_digest(Utils.SubArray(buffer, 106, sha1_digest.sha1_digest_size));
        padding = Utils.SubArray(buffer, 126, 2);
    }

    /// <summary>
    /// Mirrors the constructor's offsets; fw_version must be non-null because its Marshall is
    /// called.
    /// </summary>
    public byte[] Marshal()
    {
        byte[] result = new byte[t_firmware_hdr_2_sizeof];

        result[0] = struct_version;
        result[1] = (byte)fw_subsystem;
        result[2] = (byte)compression;
        result[3] = (byte)format;
        Utils.ArrayCopy(fw_version.Marshall(), result, 4);
        Utils.ArrayCopy(spare2, result, 16);
        Utils.ArrayCopy(BitConverter.GetBytes(start_address), result, 32);
        Utils.ArrayCopy(BitConverter.GetBytes(ciphered_length), result, 36);
        Utils.ArrayCopy(BitConverter.GetBytes(fw_length), result, 40);
        Utils.ArrayCopy(spare3, result, 44);
        Utils.ArrayCopy(fw_check.digest, result, 46);
        Utils.ArrayCopy(gost_key, result, 66);
        Utils.ArrayCopy(gost_iv, result, 98);
        Utils.ArrayCopy(hdr_checksum.digest, result, 106);
        Utils.ArrayCopy(padding, result, 126);
        return result;
    }


}

public class BPROT_RESPONSE
{
    public BPROT_RESPONSE()
    {
    }
}

/// <summary>
/// Filled by bprot.Marshal from a 20-byte status block; floadtime is a long, but only 4 bytes are
/// read into it.
/// </summary>
public class BPROT_STATUSINFO : BPROT_RESPONSE
{
    public ushort bver;
    public ushort fver;
    public uint flen;
    public long floadtime;
    public uint flash_size;
    public ushort page_size;
    public DeviceType devtype;
    public byte scpu;
}

public class BPROT_READ_PAGE : BPROT_RESPONSE
{
    public ushort pageAddr;
}
}
