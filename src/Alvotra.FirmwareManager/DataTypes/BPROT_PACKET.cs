/*
 * Plain data structs for a packet protocol: BPROT keeps a device id, receive and send members, a
 * repeat count and a timeout, and BPROT_PACKET pairs a header (addresses, message type, data
 * length) with request and response bodies.
 */
using Alvotra.FirmwareManager;
using System;

namespace Alvotra.FirmwareManager
{
    public struct BPROT
    {
        public byte devId;
        public p1.P1_receive recv;
        public p1.P1_send send;
        public UInt32 packet_repeat;
        public UInt16 tmo;
    }

    public struct BPROT_HEADER
    {
        public UInt32 srcAddr;      /* источник сообщения    */
        public UInt32 dstAddr;      /* адресат               */
        public BProtocolCommandType msg;/* Тип сообщения         */
        public UInt16 datalen;      /* Длина данных пакета   */
    };

    public struct BPROT_PACKET
    {
        public BPROT_HEADER hdr;

        public BPROT_REQUEST request;

        public BPROT_RESPONSE response;
    }
}
