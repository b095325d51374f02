// Stand-in for the bootloader of one Alvotra device (development only, not the vendor's code):
// status, firmware and licence writing, licence reading and running the firmware, as BPROT asks.
using System;
using System.IO;
using Alvotra.FirmwareManager;

namespace Alvotra.Stubs.Device
{
    internal class Node
    {
        const uint FlashSize = 0x80000;
        const byte Scpu = 1;

        public readonly DeviceType Type;
        public readonly Node[] Ports = new Node[8];

        ushort bver;
        ushort fver;
        uint flen;
        uint loadTime;
        bool running;
        DateTime restartedAt;
        byte[] header;
        ushort? newBootloader;
        readonly MemoryStream image = new MemoryStream();
        readonly byte[] licence = new byte[bprot.LICENSE_SIZE];
        readonly byte[] licenceWritten = new byte[bprot.LICENSE_SIZE];

        public Node(DeviceType type, ushort firmwareVersion, ushort bootloaderVersion)
        {
            Type = type;
            fver = firmwareVersion;
            bver = bootloaderVersion;
        }

        /// <summary>The bootloader answers unless the firmware runs or it is restarting.</summary>
        public bool Answers => !running && DateTime.UtcNow >= restartedAt;

        public byte[] Handle(BProtocolCommandType msg, byte[] data, out BProtocolState state)
        {
            var none = new byte[0];
            state = BProtocolState.BPROT_MSG_SUCCESS;
            switch (msg)
            {
                case BProtocolCommandType.BPROT_MSG_STATUSINFO:
                    return StatusInfo();

                case BProtocolCommandType.BPROT_MSG_WRITE_START:
                    image.SetLength(0);
                    if (!Decrypt.try_decrypt_firmware_header(data, t_firmware_hdr.t_firmware_hdr_sizeof, out header, Type))
                    {
                        header = null;
                        state = BProtocolState.BPROT_MSG_HDRCRCERROR;
                    }
                    return none;

                case BProtocolCommandType.BPROT_MSG_WRITE_PAGE:
                case BProtocolCommandType.BPROT_MSG_WRITE_PAGE_ENC:
                    if (header == null)
                    {
                        state = BProtocolState.BPROT_MSG_ERROR;
                        return none;
                    }
                    image.Position = BitConverter.ToUInt16(data, 0) * bprot.RWFLASH_BLOCK_SIZE;
                    image.Write(data, 2, data.Length - 2);
                    return none;

                case BProtocolCommandType.BPROT_MSG_WRITE_FINISH:
                    state = header == null ? BProtocolState.BPROT_MSG_ERROR : FinishFirmware(data);
                    header = null;
                    return none;

                case BProtocolCommandType.BPROT_MSG_WRITE_LICENSE:
                    int page = BitConverter.ToUInt16(data, 0) * bprot.RWFLASH_BLOCK_SIZE;
                    Array.Copy(data, 2, licenceWritten, page, Math.Min(data.Length - 2, licenceWritten.Length - page));
                    return none;

                case BProtocolCommandType.BPROT_MSG_LICENSE_FINISH:
                    uint length = BitConverter.ToUInt32(data, 1);
                    if (length > licence.Length || Crc16.Compute(0, licenceWritten, (int)length) != BitConverter.ToUInt16(data, 5))
                        state = BProtocolState.BPROT_MSG_FWCRCERROR;
                    else
                        Array.Copy(licenceWritten, licence, length);
                    return none;

                case BProtocolCommandType.BPROT_MSG_READ_LICENSE:
                    return Utils.Combine(Utils.SubArray(data, 2),
                        Utils.SubArray(licence, BitConverter.ToUInt16(data, 0) * bprot.RWFLASH_BLOCK_SIZE, bprot.RWFLASH_BLOCK_SIZE));

                case BProtocolCommandType.BPROT_MSG_RUNFW:
                    if (newBootloader.HasValue)
                    {
                        // The bootloader updater writes the new bootloader, which starts about 2 s later.
                        bver = newBootloader.Value;
                        newBootloader = null;
                        restartedAt = DateTime.UtcNow.AddSeconds(2);
                    }
                    else
                    {
                        running = true;
                    }
                    return none;

                default:
                    state = BProtocolState.BPROT_MSG_ERROR;
                    return none;
            }
        }

        byte[] StatusInfo()
        {
            var info = new byte[bprot.sizeof_BPROT_STATUSINFO];
            Utils.ArrayCopy(BitConverter.GetBytes(bver), info, 0);
            Utils.ArrayCopy(BitConverter.GetBytes(fver), info, 2);
            Utils.ArrayCopy(BitConverter.GetBytes(flen), info, 4);
            Utils.ArrayCopy(BitConverter.GetBytes(loadTime), info, 8);
            Utils.ArrayCopy(BitConverter.GetBytes(FlashSize), info, 12);
            Utils.ArrayCopy(BitConverter.GetBytes((ushort)bprot.RWFLASH_BLOCK_SIZE), info, 16);
            info[18] = (byte)Type;
            info[19] = Scpu;
            return info;
        }

        /// <summary>WRITE_FINISH: fver (1), flen (4), fcrc (2), floadtime (4) as bprot.Marshal writes them.</summary>
        BProtocolState FinishFirmware(byte[] data)
        {
            uint length = BitConverter.ToUInt32(data, 1);
            byte[] body = image.ToArray();
            if (length > body.Length || Crc16.Compute(0, body, (int)length) != BitConverter.ToUInt16(data, 5))
                return BProtocolState.BPROT_MSG_FWCRCERROR;

            // The bootloader decrypts the image and checks its digest as the header gives it.
            byte[] content = Utils.Combine(header, Utils.SubArray(body, (int)length));
            ushort version;
            uint fwLength;
            bool valid;
            if (header[0] == 1)
            {
                var hdr = new t_firmware_hdr(header);
                version = hdr.fw_version;
                fwLength = hdr.fw_length;
                valid = Decrypt.check_firmware(content, t_firmware_hdr.t_firmware_hdr_sizeof, hdr.gost_iv, hdr.gost_key,
                    hdr.fw_length, hdr.fw_check.digest);
            }
            else
            {
                var hdr = new t_firmware_hdr_2(header);
                version = (ushort)(hdr.fw_version.fw_major << 8 | hdr.fw_version.fw_minor);
                fwLength = hdr.fw_length;
                valid = Decrypt.check_firmware(content, hdr);
                if (valid && hdr.fw_subsystem == firmware_subsystem.SUBSYSTEM_BOOTUPDATER)
                {
                    newBootloader = version;
                    return BProtocolState.BPROT_MSG_SUCCESS;
                }
            }
            if (!valid)
                return BProtocolState.BPROT_MSG_FWCRCERROR;

            fver = version;
            flen = fwLength;
            loadTime = BitConverter.ToUInt32(data, 7);
            return BProtocolState.BPROT_MSG_SUCCESS;
        }
    }
}
