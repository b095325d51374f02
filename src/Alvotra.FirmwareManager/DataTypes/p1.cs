/*
 * Defines the P1 framing layer. A packet is a 6-byte label (two magic bytes and a 4-byte FCS), a
 * 6-byte header (data length, version, category, message) and up to 256 data bytes. Marshal
 * overloads convert the label and header to and from bytes with BitConverter in host byte order.
 * The packet overload concatenates label, header and data. The send and receive structs pair a
 * write or read delegate with a state enum, buffers and counters.
 */
using System;

namespace Alvotra.FirmwareManager
{
public static class p1
{

/// <summary>
/// Marshalled as magic1 at 0, magic2 at 1 and FCS at 2-5, giving sizeof_P1_LABEL (6).
/// </summary>
public struct P1_LABEL
{
    public byte magic1;
    public byte magic2;
    public uint FCS;
}

/// <summary>
/// Marshalled as datalen 0-1, ver 2, cat 3 and msg 4-5, giving sizeof_P1_HEADER (6).
/// </summary>
public struct P1_HEADER
{
    public ushort datalen;
    public byte ver;
    public byte cat;
    public ushort msg;
}

public static readonly byte P1_VERSION = 1;
public static readonly byte P1_MAGIC1 = 0xaa;
public static readonly byte P1_MAGIC2 = 0xaa;

public static readonly ushort P1_DATA_SIZE = 256;

public static readonly ushort sizeof_P1_LABEL = 6;

public static readonly ushort sizeof_P1_HEADER = 6;

/// <summary>
/// A single static array shared by every user of this class, sized to the 256-byte data limit.
/// </summary>
public static byte[] P1_DATA = new byte[P1_DATA_SIZE];

public struct P1_PACKET
{
    public P1_LABEL lbl;
    public P1_HEADER hdr;
    public byte[] data;
}

private static ushort sizeof_P1_PACKET(ushort __datalen)
{
    // For example, datalen 256 gives 6 + 6 + 256 = 268.
    return (ushort)(sizeof_P1_LABEL + sizeof_P1_HEADER + __datalen);
}

public static ushort P1_PACKET_SIZE(ushort __datalen)
{ 
    return (ushort)(sizeof_P1_LABEL + sizeof_P1_HEADER + __datalen);

}


private static ushort P1_PACKET_CHECKED_SIZE(ushort __datalen)
{
    return (ushort)(sizeof_P1_HEADER - __datalen);
}

private static ushort P1_MAXDATASIZE()
{
    // 268 - 6 - 6 = 256, so this equals P1_DATA_SIZE.
    return (ushort)(
        sizeof_P1_PACKET(P1_DATA_SIZE) -
        sizeof_P1_HEADER -
        sizeof_P1_LABEL);
}

public delegate int P1_READ(ref byte[] buf, ushort bufsize);

public enum P1_receive_state
{
    P1_receive_idle = 0,
    P1_receive_init,
    P1_receive_magic1,
    P1_receive_magic2,
    P1_receive_label,
    P1_receive_header,
    P1_receive_data,
}

public struct P1_receive
{
    public P1_READ read;
    public P1_receive_state state;
    public int len;
    public P1_PACKET pkt;
    public byte[] ppkt;
    public bool received;

    // Debuging
    public uint sync_err;
    public uint data_err;
    public uint bytes_recvd;
    public uint packet_recvd;
}

public static byte[] Marshal(P1_HEADER hdr)
{
	byte[] buf = new byte[sizeof_P1_HEADER];
	byte[] arr = BitConverter.GetBytes(hdr.datalen);
	buf[0] = arr[0];
	buf[1] = arr[1];
	buf[2] = hdr.ver;
	buf[3] = hdr.cat;
	arr = BitConverter.GetBytes(hdr.msg);
	buf[4] = arr[0];
	buf[5] = arr[1];
	return buf;
}

public static void Marshal(byte[] buf, out P1_HEADER hdr)
{
    hdr = new P1_HEADER();
	hdr.datalen = BitConverter.ToUInt16(buf, 0);
	hdr.ver = buf[2];
	hdr.cat = buf[3];
	hdr.msg = BitConverter.ToUInt16(buf, 4);
}

public static byte[] Marshal(P1_LABEL lbl)
{
	byte[] buf = new byte[sizeof_P1_LABEL];
	buf[0] = lbl.magic1;
	buf[1] = lbl.magic2;
	byte[] arr = BitConverter.GetBytes(lbl.FCS);
	buf[2] = arr[0];
	buf[3] = arr[1];
	buf[4] = arr[2];
	buf[5] = arr[3];
	return buf;
}

public static void Marshal(byte[] buf, out P1_LABEL lbl)
{
    lbl = new P1_LABEL();
	lbl.magic1 = buf[0];
	lbl.magic2 = buf[1];
	lbl.FCS = BitConverter.ToUInt32(buf, 2);
}

/// <summary>
/// The header's datalen is written as stored, not derived from data. A null data yields just the 12
/// label and header bytes.
/// </summary>
public static byte[] Marshal(P1_PACKET pkt)
{
	byte[] lbl_buf = Marshal(pkt.lbl);
	byte[] hdr_buf = Marshal(pkt.hdr);

	if (pkt.data == null)
	{
		return Utils.Combine(lbl_buf, hdr_buf);
	}
	else
	{
		return Utils.Combine(lbl_buf, hdr_buf, pkt.data);
	}
}

public delegate int P1_WRITE(ref byte[] buf, ushort count);

public enum P1_send_state
{
    P1_send_idle = 0,
    P1_send_init,
    P1_send_resend,
    P1_send_data,
}

public struct P1_send
{
    public P1_WRITE write;
    public P1_send_state state;
    public int len;
    public P1_PACKET pkt;
    public byte[] ppkt;
    public bool sent;

    // Debuging
    public uint bytes_sent;
    public uint packet_sent;
}

}
}
