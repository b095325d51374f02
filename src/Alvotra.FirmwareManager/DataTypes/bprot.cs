/*
 * Gathers BPROT bootloader protocol constants, size calculations and byte layouts. The sizes build
 * on each other: the 256-byte P1 data size gives a 128-byte flash block, and the header, request
 * and status sizes add up to the packet size. Marshal overloads turn the 12-byte header, the
 * status block and the write-finish, write-page and read-page requests into or out of byte arrays
 * at fixed offsets. They use BitConverter's host byte order.
 */
using System;
using System.Runtime.InteropServices;

namespace Alvotra.FirmwareManager
{
public static class bprot
{

//============ Launch commands Types ============
public class _BPROT_WRITE_FINISH_REQ
{
    public byte fver;
    public uint flen;
    public ushort fcrc;
    public int floadtime;
}
/// <summary>
/// 1 byte fver plus 4 flen plus 2 fcrc plus 4 floadtime gives 11.
/// </summary>
public const int sizeof_BPROT_WRITE_FINISH_REQ = 11;
//============ Launch commands Types ============


//============ Write Flash Commands Types ============

public class _BPROT_WRITE_PAGE_REQ
{
    public ushort pageAddr;
    /// <summary>
    /// Preallocated to RWFLASH_BLOCK_SIZE (128) bytes, the page payload the write-page marshaller
    /// expects.
    /// </summary>
    public byte[] data = new byte[bprot.RWFLASH_BLOCK_SIZE];
}
public class _BPROT_READ_PAGE_REQ
{
    public ushort pageAddr;
}

public class _BPROT_READ_PAGE
{
    public ushort pageAddr;
    public byte[] data = new byte[bprot.RWFLASH_BLOCK_SIZE];
}
//============ Write Flash Commands Types ============

static ushort BPROT_PACKET_SZ(ushort __datalen)
{ 
    return (ushort)(sizeof_BPROT_HEADER + __datalen);

}

static ushort BPROT_MAXDATASZ()
{
    // With the sizes below, 160 minus the 12-byte header leaves 148 data bytes.
    return (ushort)(sizeof_BPROT_PACKET - sizeof_BPROT_HEADER );
}

public static readonly ushort P1_BROT_MSG = 1974;
public static readonly byte  P1_BROT_CAT = 74;

public static readonly int P1_DATA_SIZE = 256;


/// <summary>
/// 256 / 2 = 128 bytes per flash read or write block.
/// </summary>
public static readonly int RWFLASH_BLOCK_SIZE = P1_DATA_SIZE / 2;

public static readonly ushort BPROT_RWTMO = 1000;

public static readonly int BPROT_CHECK_TMO = 150;

public static readonly int BPROT_FLASHTMO = 4000;

public static readonly int BPROT_ERASEFLASH_TMO = 20000;

public static readonly int BPROT_SENDRECEIVE_TRYCNT = 2;

public static readonly int USBVIRTUAL_COM_PORT_DATA_SIZE = 64;

public static readonly int LICENSE_SIZE = 128;


public static ushort sizeof_BPROT_HEADER = 12;

public static ushort sizeof_BROT_REQUEST = 128;

public static ushort sizeof_BPROT_STATUSINFO = 20;

public static ushort sizeof_BPROT_RESPONSE = sizeof_BPROT_STATUSINFO;

/// <summary>
/// 12 + 128 + 20 = 160. Static initializers run in textual order, so every operand must be declared
/// above this line or it would still read zero.
/// </summary>
static ushort sizeof_BPROT_PACKET = (ushort)(
    sizeof_BPROT_HEADER +
    sizeof_BROT_REQUEST +
    sizeof_BPROT_RESPONSE
);

/// <summary>
/// 2-byte page address plus a 128-byte block gives 130.
/// </summary>
static int sizeof_BPROT_WRITE_PAGE_REQ = 2 + bprot.RWFLASH_BLOCK_SIZE;
static int sizeof_BPROT_READ_PAGE_REQ = 2;

/// <summary>
/// Header layout: srcAddr at 0-3, dstAddr at 4-7, msg narrowed to a ushort at 8-9, datalen at
/// 10-11.
/// </summary>
public static byte[] Marshal(BPROT_HEADER hdr)
{
	byte[] buf = new byte[sizeof_BPROT_HEADER];
	Utils.ArrayCopy(
		BitConverter.GetBytes(hdr.srcAddr),
		buf,
		0);
	Utils.ArrayCopy(
		BitConverter.GetBytes(hdr.dstAddr),
		buf,
		4);
	Utils.ArrayCopy(
		BitConverter.GetBytes((ushort) hdr.msg),
		buf,
		8);
	Utils.ArrayCopy(
		BitConverter.GetBytes(hdr.datalen),
		buf,
		10);
	return buf;
}

public static void Marshal(byte[] buffer, out BPROT_HEADER bProtHdr)
{
    bProtHdr = new BPROT_HEADER();
	bProtHdr.srcAddr = BitConverter.ToUInt32(buffer, 0);
	bProtHdr.dstAddr = BitConverter.ToUInt32(buffer, 4);
	// The enum cast keeps any 16-bit value, named or not.
	bProtHdr.msg = (BProtocolCommandType) BitConverter.ToUInt16(buffer, 8);
	bProtHdr.datalen =	BitConverter.ToUInt16(buffer, 10);
}

/// <summary>
/// Status layout: bver 0-1, fver 2-3, flen 4-7, floadtime 8-11 (read as 4 bytes and widened to
/// long), flash_size 12-15, page_size 16-17, device type byte 18, scpu byte 19.
/// </summary>
public static void Marshal(byte[] buffer, out BPROT_STATUSINFO bProtStatusInfo)
{
    bProtStatusInfo = new BPROT_STATUSINFO();

    bProtStatusInfo.bver = BitConverter.ToUInt16(buffer, 0);
	bProtStatusInfo.fver = BitConverter.ToUInt16(buffer, 2);
	bProtStatusInfo.flen = BitConverter.ToUInt32(buffer, 4);
	bProtStatusInfo.floadtime = BitConverter.ToUInt32(buffer, 8);
	bProtStatusInfo.flash_size = BitConverter.ToUInt32(buffer, 12);
	bProtStatusInfo.page_size = BitConverter.ToUInt16(buffer, 16);
	bProtStatusInfo.devtype = (DeviceType) buffer[18];
	bProtStatusInfo.scpu = buffer[19];
}

public static byte[] Marshal(_BPROT_WRITE_FINISH_REQ hdr)
{
    byte[] buf = new byte[bprot.sizeof_BPROT_WRITE_FINISH_REQ];
    Utils.ArrayCopy(
        BitConverter.GetBytes((short)hdr.fver),
        buf,
        0);
    Utils.ArrayCopy(
        BitConverter.GetBytes(hdr.flen),
        buf,
        1);
    Utils.ArrayCopy(
        BitConverter.GetBytes(hdr.fcrc),
        buf,
        5);
    Utils.ArrayCopy(
        BitConverter.GetBytes(hdr.floadtime),
        buf,
        7);
    return buf;
}

/// <summary>
/// The page address goes at 0-1 and req.data from offset 2, so data has to fit in the 128 bytes
/// that remain.
/// </summary>
public static byte[] Marshal(_BPROT_WRITE_PAGE_REQ req)
{
    var buffer = new byte[bprot.sizeof_BPROT_WRITE_PAGE_REQ];
    Utils.ArrayCopy(BitConverter.GetBytes(req.pageAddr), buffer, 0);
    Utils.ArrayCopy(req.data, buffer, 2);
    return buffer;
}

public static byte[] Marshal(_BPROT_READ_PAGE_REQ req)
{
    var buffer = new byte[bprot.sizeof_BPROT_READ_PAGE_REQ];
    Utils.ArrayCopy(BitConverter.GetBytes(req.pageAddr), buffer, 0);
    return buffer;
}

}
}
