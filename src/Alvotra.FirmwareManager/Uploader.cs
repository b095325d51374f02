/*
 * Talks to a device over a serial port using framed request and reply messages. It can open the
 * port, query device status, detect base units and handsets, erase flash, write and read firmware
 * and license pages, and start the firmware. Every request passes through SendData, which wraps
 * the payload in a P1 label, a P1 header and a bprot header that carries the routed destination.
 * ReceiveData reads the same three layers back and checks the checksum, and SendReceiveData
 * repeats the pair while the reply reports a checksum error. The route in _mDstAddr, set by
 * EnableRouting and cleared by DisableRouting, applies to every later request. OpenPort must
 * succeed before the transfer methods run, because they use _serialPort without a null check.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    public class Uploader
    {
        /// <summary>
        /// Port shared by every transfer method. OpenPort replaces it and ClosePort disposes it;
        /// after a normal close the field still refers to the disposed object, and it is set to
        /// null only when closing throws.
        /// </summary>
        SerialPort _serialPort;

        /// <summary>
        /// TimeSpan ticks are 100 ns, so ten ticks make one microsecond; Sleep uses this to turn
        /// DelayType.us values into a TimeSpan.
        /// </summary>
        private readonly long _ticksPerMicro = 10;

        /// <summary>
        /// Destination placed in every outgoing bprot header. Zero means no routing; otherwise each
        /// hop takes one 4-bit nibble, built by EnableRouting.
        /// </summary>
        uint _mDstAddr;

        /// <summary>
        /// Counts IncDelays calls. After the fifth call, later calls only raise the count and leave
        /// the delays unchanged; only the constructor resets it to zero.
        /// </summary>
        public int IncDelaysCount = 0;

        /// <summary>
        /// Set in every route nibble so that a hop to port 0 still gives a non-zero nibble: port 0
        /// becomes 0x8 and port 1 becomes 0x9.
        /// </summary>
        private const byte RouteValidBit = (0x1 << 3);
        /// <summary>
        /// Eight hops of 4 bits each fill the 32-bit destination address.
        /// </summary>
        private const byte MaxRoutes = 8;
        /// <summary>
        /// Highest port number per hop; 7 keeps the port in the low three bits, below
        /// RouteValidBit.
        /// </summary>
        private const byte MaxRouteDevid = 7;

        /// <summary>
        /// Counts replies that were missing or failed the checksum since the last reset; each
        /// public transfer method sets it to zero, and WriteFirmware logs it when done.
        /// </summary>
        int _resentPackets;

        /// <summary>
        /// Unit of the pause after each chunk in the chunked send mode of SendData; IncDelays adds
        /// FdDelayInc to FdDelayValue.
        /// </summary>
        public DelayType FdDelayType { get; set; }

        public int FdDelayValue { get; set; }

        public int FdDelayInc { get; set; }

        /// <summary>
        /// Unit of the single pause after a whole frame in the chunked send mode; IncDelays raises
        /// FdDelayPageValue by FdDelayPageInc.
        /// </summary>
        public DelayType FdDelayPageType { get; set; }

        public int FdDelayPageValue { get; set; }

        public int FdDelayPageInc { get; set; }

        /// <summary>
        /// Chunk size in bytes for the chunked send mode of SendData.
        /// </summary>
        public int SendFreedomDataBy { get; set; }

        /// <summary>
        /// Set by OpenPort only after the port has opened without error.
        /// </summary>
        public string LastUsedPortName { get; set; }

        /// <summary>
        /// Read only when OpenPort creates the port, so changing it has no effect on a port that is
        /// already open.
        /// </summary>
        public int BaudRate { get; set; }

	    /// <summary>
	    /// Starts with no pauses. Because FdDelayPageInc is zero, IncDelays lengthens only the
	    /// per-chunk pause, by 500 us each time; chunks are 8 bytes at 115200 baud.
	    /// </summary>
	    public Uploader()
	    {
	        FdDelayType = DelayType.us;
	        FdDelayValue = 0;
            FdDelayInc = 500;
            FdDelayPageType = DelayType.ms;
            FdDelayPageValue = 0;
            FdDelayPageInc = 0;
	        IncDelaysCount = 0;
	        SendFreedomDataBy = 8;
	        BaudRate = 115200;
	    }

        /// <summary>
        /// Zero or negative values return at once. ticks values are TimeSpan ticks of 100 ns; us
        /// values are scaled, so 500 us becomes 5000 ticks. A DelayType with no case here causes no
        /// pause.
        /// </summary>
        private void Sleep(DelayType type, int value)
        {
            if (value <= 0)
                return;

            switch (type)
            {
                case DelayType.ms:
                    System.Threading.Thread.Sleep(value);
                    break;
                case DelayType.ticks:
                    System.Threading.Thread.Sleep(new TimeSpan(value));
                    break;
                case DelayType.us:
                    System.Threading.Thread.Sleep(new TimeSpan(_ticksPerMicro * value));
                    break;
            }
        }

        /// <summary>
        /// With the defaults, the first five calls raise FdDelayValue from 0 to 500, 1000, 1500,
        /// 2000 and 2500 us.
        /// </summary>
        public void IncDelays()
        {
            IncDelaysCount++;
            if (IncDelaysCount > 5)
                return;
            FdDelayValue += FdDelayInc;
            FdDelayPageValue += FdDelayPageInc;
        }

        /// <summary>
        /// Closes any previous port first. Returns false and logs the error if the port cannot be
        /// created or opened. The 2000 ms ReadTimeout bounds WaitForData and the reads, and
        /// WriteTimeout also sets the resend window of SendReceiveData.
        /// </summary>
        public bool OpenPort(string portName)
        {
            ClosePort();
            try
            {
                _serialPort = new SerialPort(portName)
                {
                    BaudRate = this.BaudRate,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    DtrEnable = false,
                    RtsEnable = false,
                    ReadTimeout = 2000,
                    WriteTimeout = 2000,
                };

                // A newly created SerialPort starts closed, so Open runs here; any failure lands
                // in the catch.
                if (_serialPort.IsOpen == false)
                    _serialPort.Open();
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                return false;
            }
            LastUsedPortName = portName;

            return true;
        }

        /// <summary>
        /// Returns true when no port exists or it is already closed. The finally block disposes the
        /// port on the success path; on the error path the field is set to null first, so nothing
        /// is disposed.
        /// </summary>
        public bool ClosePort()
        {
            try
            {
                if (_serialPort != null)
                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                _serialPort = null;
                return false;
            }
            finally
            {
                _serialPort?.Dispose();
            }
        }

        /// <summary>
        /// Does nothing when no port has been created; the value bounds later reads, including
        /// WaitForData.
        /// </summary>
        public void SetSerialPortReadTimeout(int timeout)
        {
            if (_serialPort != null)
                _serialPort.ReadTimeout = timeout;
        }

        public void SetSerialPortWriteTimeout(int timeout)
        {
            if (_serialPort != null)
                _serialPort.WriteTimeout = timeout;
        }

        /// <summary>
        /// Tries license decryption once for each LicenseType, in enum order, and returns the first
        /// license that decrypts. Returns null for a null buffer or when no type matches.
        /// </summary>
        public License DecodeLicense(byte[] buffer)
        {
            if (buffer == null)
                return null;

            foreach (LicenseType ltype in Enum.GetValues(typeof(LicenseType)))
                if (Decrypt.tryDecryptLicense(buffer, out License linfo, ltype))
                    return linfo;

            return null;
        }

        /// <summary>
        /// Reads the whole file and decodes it. Returns null for a null or empty name, or after
        /// logging a read error.
        /// </summary>
        public License DecodeLicense(string filename)
        {
            if (String.IsNullOrEmpty(filename))
                return null;

            try
            {
                byte[] bytes = File.ReadAllBytes(filename);
                return this.DecodeLicense(bytes);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                return null;
            }
        }

        /// <summary>
        /// Tries header decryption for each DeviceType, in enum order, on the first header-sized
        /// bytes. The first decrypted byte selects the layout: 1 for t_firmware_hdr, 2 for
        /// t_firmware_hdr_2. With any other value the loop moves on to the next type, but devtype
        /// keeps the type that decrypted. Returns false when no type yields a known layout.
        /// </summary>
        private bool DecryptFirmwareHeader(
            byte[] buffer,
            out FirmwareHeaderInfo firmwareInfo,
            out DeviceType devtype
        )
        {
            // Out values are set first, so a false return where no type decrypted leaves null and
            // UNDEFINED.
            firmwareInfo = null; devtype = DeviceType.UNDEFINED;

            foreach (DeviceType item in Enum.GetValues(typeof(DeviceType)))
            {
                if (Decrypt.try_decrypt_firmware_header(
                    Utils.SubArray(buffer, 0, t_firmware_hdr.t_firmware_hdr_sizeof),
                    t_firmware_hdr.t_firmware_hdr_sizeof, out byte[] header, item))
                {
                    devtype = item;
                    if (header[0] == 1)
                    {
                        t_firmware_hdr hdr = new t_firmware_hdr(header);
                        // BitConverter follows the machine byte order; on a little-endian host,
                        // 0x0203 gives Major 2 and Minor 3.
                        var vers = BitConverter.GetBytes(hdr.fw_version);
                        // Released counts seconds from a fixed epoch parsed from a string; a
                        // timestamp of zero means no release date.
                        firmwareInfo = new FirmwareHeaderInfo()
                        {
                            Major = vers[1],
                            Minor = vers[0],
                            Build = hdr.fw_build,
                            Size = hdr.fw_length,
                            Released = hdr.fw_timestamp > 0
                                ? DateTime.Parse("2000-01-01 00:00:00.000").AddSeconds(hdr.fw_timestamp)
                                : (DateTime?) null,
                            Compressed = false,
                        };
                        // Layout 1 is valid only if check_firmware accepts the whole buffer, given
                        // the header size and the header's IV, key, length and digest.
                        return Decrypt.check_firmware(buffer, t_firmware_hdr.t_firmware_hdr_sizeof, hdr.gost_iv,
                            hdr.gost_key, hdr.fw_length, hdr.fw_check.digest);
                    }
                    else if (header[0] == 2)
                    {
                        t_firmware_hdr_2 hdr = new t_firmware_hdr_2(header);
                        firmwareInfo = new FirmwareHeaderInfo()
                        {
                            Major = hdr.fw_version.fw_major,
                            Minor = hdr.fw_version.fw_minor,
                            Build = hdr.fw_version.fw_build,
                            Size = hdr.fw_length,
                            Released = null,
                            Compressed = (int) hdr.compression > 0,
                        };
                        // LZS-compressed images skip check_firmware. Only the file length is
                        // tested: it must equal ciphered_length plus the layout-2 header size.
                        // Size then reports ciphered_length instead of fw_length.
                        if (hdr.compression == firmware_compression.FW_COMPRESSION_LZS)
                        {
                            firmwareInfo.Size = hdr.ciphered_length;
                            if (buffer.Length != hdr.ciphered_length + t_firmware_hdr_2.t_firmware_hdr_2_sizeof)
                            {
                                Logger.ErrorFormat("Invalid length of the firmware file");
                                return false;
                            }

                            return true;
                        }

                        // Uncompressed layout-2 images are checked against the decoded header.
                        return Decrypt.check_firmware(buffer, hdr);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the whole file and validates it; the detected device type is discarded. Returns
        /// false for a null or empty name, or after logging a read error.
        /// </summary>
        public bool DecodeFirmware(string filename, out FirmwareHeaderInfo firmwareInfo)
        {
            firmwareInfo = null; if (String.IsNullOrEmpty(filename)) return false;

            try
            {
                byte[] bytes = File.ReadAllBytes(filename);

                return this.DecryptFirmwareHeader(
                    bytes,
                    out firmwareInfo,
                    out var devtype
                );
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the exchange returns a negative count, the state is not success, or
        /// the payload is missing or shorter than BPROT_STATUSINFO. Any exception is logged and
        /// closes the port.
        /// </summary>
        public bool GetStatusInfo(out BPROT_STATUSINFO statusInfo)
        {
            statusInfo = null; _resentPackets = 0;

            try
            {
                // With no port object, the null-conditional makes this test false. SendReceiveData
                // then throws, which reaches the same catch.
                if (_serialPort?.IsOpen == false)
                    throw new Exception("Could not open port");

                if (SendReceiveData(BProtocolCommandType.BPROT_MSG_STATUSINFO, null, 
                        out var infoBytes, out var state) < 0 ||
                    state != BProtocolState.BPROT_MSG_SUCCESS || infoBytes == null ||
                    infoBytes.Length < bprot.sizeof_BPROT_STATUSINFO)
                    return false;

                bprot.Marshal(infoBytes, out statusInfo);
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                ClosePort();
                return false;
            }
        }

        /// <summary>
        /// The port argument appears only in log messages; the port must already be open. Status is
        /// queried with routing off. After a failure it retries up to five times with longer
        /// delays, but it stops at the first failure when no product is selected or the product is
        /// CCR. A base unit then needs a handset behind route 0.
        /// </summary>
        public bool CheckPort(string port, out DeviceType deviceType)
        {
            deviceType = DeviceType.UNDEFINED;

            DisableRouting();
            Logger.DebugFormat("BaudRate={0}, FdDelay = {1} {2}, FdPageDelay = {3} {4}, SendDataBy={5}B",
                BaudRate, FdDelayValue, FdDelayType, FdDelayPageValue, FdDelayPageType, SendFreedomDataBy);
            int timeoutCounter = 0;
            bool readOk = GetStatusInfo(out var statusInfo);

            // When every attempt fails, GetStatusInfo runs six times in all and IncDelays runs
            // five times, with a 100 ms pause before each retry.
            while (!readOk && timeoutCounter < 5)
            {
                Logger.ErrorFormat("{0}: An error occured while loading device information", port);
                if (Engine.SelectedProduct == null || Engine.SelectedProduct.ProductType == ProductType.CCR)
                    break;
                IncDelays();
                Logger.DebugFormat("FdDelay = {0} {1}, FdPageDelay = {2} {3}", FdDelayValue, FdDelayType, FdDelayPageValue, FdDelayPageType);
                Thread.Sleep(100);
                readOk = GetStatusInfo(out statusInfo);
                timeoutCounter++;
            }

            if (!readOk)
            {
                ClosePort();
                return false;
            }

            deviceType = statusInfo.devtype;

            Logger.InfoFormat("Founded device: {0}", deviceType);

            if (Engine.SelectedProduct == null || Engine.SelectedProduct.ProductType == ProductType.CCR)
            {
                //Liberty
                if (deviceType == DeviceType.CCR_CU ||
                    deviceType == DeviceType.CCR_CU15)
                {
                    // Route "0" sets _mDstAddr to 0x8, addressing whatever sits on port 0 of the
                    // base unit.
                    EnableRouting("0");
                    if (!GetStatusInfo(out var statusInfoHs))
                    {
                        Logger.ErrorFormat("{0}: An error occured while loading device information", port);
                        ClosePort();
                        return false;
                    }

                    if (statusInfoHs.devtype != DeviceType.CCR_HS &&
                        statusInfoHs.devtype != DeviceType.CCR_HS3 &&
                        statusInfoHs.devtype != DeviceType.CCR_HS3T)
                    {
                        Logger.ErrorFormat("Could not find handset. Invalid device type found {0}", statusInfoHs.devtype);
                        ClosePort();
                        return false;
                    }

                    Logger.InfoFormat("Founded handset: {0}", statusInfoHs.devtype);
                    // Routing is cleared before the second side is probed, because that probe sets
                    // its own route.
                    DisableRouting();
                        Engine.LibertyDeviceInfo = new LibertyDeviceInfo(statusInfo, statusInfoHs, null, null);

                    // Sets Engine.LibertyMultipleUpload from what answers on route "1" and route
                    // "1.0".
                    CheckLibertyMultipleLoad();
                }
            }

            return true;
        }

        public void CheckLibertyMultipleLoad()
        {
            Logger.Info("Check multiple upload");
            PingLibertySecondSide();
        }

        /// <summary>
        /// Repeats the detection without CheckPort's retries. Cu and Hs are stored into the
        /// existing Engine.LibertyDeviceInfo, so that object must already be set. A missing device
        /// or a wrong device type sets multiple upload to Off.
        /// </summary>
        public void PingLiberty()
        {
            DisableRouting();
            if(!GetStatusInfo(out var statusInfo))
            {
                DisableRouting();
                Engine.LibertyMultipleUpload = LibertyMultipleUploadType.Off;
                Logger.Info("Device not found (routing -)");
                return;
            }

            var deviceType = statusInfo.devtype;

            switch (deviceType)
            {
                case DeviceType.CCR_CU:
                case DeviceType.CCR_CU15:
                    Engine.LibertyDeviceInfo.Cu = new DeviceInfo(statusInfo);
                    DisableRouting();
                    EnableRouting("0");
                    if (!GetStatusInfo(out statusInfo))
                    {
                        DisableRouting();
                        Engine.LibertyMultipleUpload = LibertyMultipleUploadType.Off;
                        Logger.Info("Device not found (routing 0)");
                        return;
                    }

                    deviceType = statusInfo.devtype;
                    if (statusInfo.devtype != DeviceType.CCR_HS &&
                        statusInfo.devtype != DeviceType.CCR_HS3 &&
                        statusInfo.devtype != DeviceType.CCR_HS3T)
                    {
                        Engine.LibertyMultipleUpload = LibertyMultipleUploadType.Off;
                        Logger.InfoFormat("Invalid device type {0} (routing 0)", deviceType);
                        return;
                    }

                    Engine.LibertyDeviceInfo.Hs = new DeviceInfo(statusInfo);
                    DisableRouting();
                    PingLibertySecondSide();
                    break;
                default:
                    Engine.LibertyMultipleUpload = LibertyMultipleUploadType.Off;
                    Logger.InfoFormat("Invalid device type {0} (routing -)", deviceType);
                    break;
            }
        }

        /// <summary>
        /// Route "1" must reach a second base unit and route "1.0" its handset. The result is Off
        /// when no second base unit answers or the type is wrong, OneHandset when only the base
        /// unit is valid, and All when both are. On the wrong-type paths the last route stays in
        /// _mDstAddr.
        /// </summary>
        void PingLibertySecondSide()
        {
            EnableRouting("1");

            if (!GetStatusInfo(out var statusInfo))
            {
                DisableRouting();
                Engine.LibertyMultipleUpload = LibertyMultipleUploadType.Off;
                Logger.Info("Device not found (routing 1)");
                return;
            }

            var deviceType = statusInfo.devtype;

            switch (deviceType)
            {
                case DeviceType.CCR_CU:
                case DeviceType.CCR_CU15:
                    Engine.LibertyDeviceInfo.Cu2 = new DeviceInfo(statusInfo);
                    DisableRouting();
                    EnableRouting("1.0");
                    if (!GetStatusInfo(out statusInfo))
                    {
                        DisableRouting();
                        Engine.LibertyMultipleUpload = LibertyMultipleUploadType.OneHandset;
                        Logger.Info("Device not found (routing 1.0)");
                        return;
                    }

                    deviceType = statusInfo.devtype;
                    if (statusInfo.devtype != DeviceType.CCR_HS &&
                        statusInfo.devtype != DeviceType.CCR_HS3 &&
                        statusInfo.devtype != DeviceType.CCR_HS3T)
                    {
                        Engine.LibertyMultipleUpload = LibertyMultipleUploadType.OneHandset;
                        Logger.InfoFormat("Invalid device type {0} (routing 1.0)", deviceType);
                        return;
                    }

                    Engine.LibertyDeviceInfo.Hs2 = new DeviceInfo(statusInfo);
                    DisableRouting();
                    Engine.LibertyMultipleUpload = LibertyMultipleUploadType.All;
                    Logger.Info("Multiple upload enabled");
                    break;
                default:
                    Engine.LibertyMultipleUpload = LibertyMultipleUploadType.Off;
                    Logger.InfoFormat("Invalid device type {0} (routing 1)", deviceType);
                    break;
            }
        }

        /// <summary>
        /// Succeeds only when the RUNFW reply state is success; the returned byte count is ignored.
        /// For no action, WriteLicence or ReadLicense, the port is disposed afterwards, so OpenPort
        /// is needed before further use.
        /// </summary>
        public bool RunFirmware()
        {
            _resentPackets = 0;
            try
            {
                if (!_serialPort.IsOpen)
                    throw new Exception("Could not open port");

                SendReceiveData(BProtocolCommandType.BPROT_MSG_RUNFW, null, out var infoBytes, out var state);

                if (Engine.SelectedAction == default(Engine.Action) || 
                    Engine.SelectedAction == Engine.Action.WriteLicence || Engine.SelectedAction == Engine.Action.ReadLicense)
                    _serialPort.Dispose();

                return state == BProtocolState.BPROT_MSG_SUCCESS;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                ClosePort();
                return false;
            }
        }

        /// <summary>
        /// Calls SendData and ReceiveData directly, so unlike SendReceiveData there is no resend: a
        /// checksum error or a missing reply fails the erase. Progress is reported as the given
        /// value on success and as 0 on failure.
        /// </summary>
        public bool EraseFlash(BackgroundWorker worker, int progress)
        {
            _resentPackets = 0;
            try
            {
                if (!_serialPort.IsOpen)
                    throw new Exception("Could not open port");

                if (SendData(BProtocolCommandType.BPROT_MSG_ERASE_FLASH, null, bprot.BPROT_ERASEFLASH_TMO) < 0)
                    throw new Exception("BPROT_MSG_ERASE_FLASH - send packet failed");
                ReceiveData(out var infoBytes, out var state);
                if (state != BProtocolState.BPROT_MSG_SUCCESS)
                    throw new Exception("BPROT_MSG_ERASE_FLASH - send packet failed");

                worker?.ReportProgress(progress);

                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
                worker?.ReportProgress(0);
                ClosePort();
                return false;
            }
        }

        /// <summary>
        /// Errors are thrown to the caller instead of being caught. The file is sent as pages
        /// numbered from 0, and a CRC16 is chained over all page data.
        /// </summary>
        public void WriteLicense(string filename, WriteBackgroundWorker worker)
        {
            _resentPackets = 0;
            if (!_serialPort.IsOpen)
                throw new Exception("Could not open port");

            byte[] bytes = File.ReadAllBytes(filename);
            int writtenSize = 0;
            ushort crc = 0;
            ushort pageNum = 0;

            for (int i = 0; i < bytes.Length; i += bprot.RWFLASH_BLOCK_SIZE)
            {
                // The last page may be short; with a 256-byte block, a 600-byte file would go out
                // as 256, 256 and 88 bytes.
                int bytesToWrite = Math.Min(bprot.RWFLASH_BLOCK_SIZE, bytes.Length - writtenSize);

                if (bytesToWrite > 0)
                {
                    bprot._BPROT_WRITE_PAGE_REQ req = new bprot._BPROT_WRITE_PAGE_REQ()
                    {
                        pageAddr = pageNum++,
                        data = Utils.SubArray(bytes, i, bytesToWrite)
                    };

                    crc = Crc16.Compute(crc, req.data, bytesToWrite);

                    if (SendReceiveData(BProtocolCommandType.BPROT_MSG_WRITE_LICENSE, bprot.Marshal(req), out var infoBytes, out var state) < 0)
                        throw new Exception("BPROT_MSG_WRITE_LICENSE error");
                    if (state != BProtocolState.BPROT_MSG_SUCCESS)
                        throw new Exception("BPROT_MSG_WRITE_LICENSE error");

                    writtenSize += bytesToWrite;
                    // Capped at 99 so that 100 is reported only after the finish request succeeds.
                    int percentage = Math.Min(99, (int)Math.Round(writtenSize * 100.0 / bytes.Length, 0));

                    worker?.Report(percentage, bytes.Length, writtenSize);
                }

                bprot._BPROT_WRITE_FINISH_REQ finishReq = new bprot._BPROT_WRITE_FINISH_REQ()
                {
                    flen = (uint)writtenSize,
                    fcrc = crc,
                    floadtime = 0
                };

                if (SendReceiveData(BProtocolCommandType.BPROT_MSG_LICENSE_FINISH, bprot.Marshal(finishReq), out var infoBytes2, out var state2) < 0)
                    throw new Exception("BPROT_MSG_LICENSE_FINISH error");
                if (state2 != BProtocolState.BPROT_MSG_SUCCESS)
                    throw new Exception("Write flash license error");

                worker?.Report(100, bytes.Length, writtenSize);
            }
        }

        /// <summary>
        /// The file is created or truncated before reading starts, so a failed read leaves it
        /// empty; the exception propagates after the stream is disposed.
        /// </summary>
        public void ReadLicense(string filename, ReadLicenseBackgroundWorker worker)
        {
            _resentPackets = 0;

            using var stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

            ReadLicense(worker, out var fileBuf);

            stream.Write(fileBuf, 0, fileBuf.Length);

            stream.Flush();
            stream.Close();
        }

        /// <summary>
        /// Reads LICENSE_SIZE bytes page by page, starting at page 0. Errors are thrown to the
        /// caller.
        /// </summary>
        public void ReadLicense(ReadLicenseBackgroundWorker worker, out byte[] data)
        {
            data = null;

            _resentPackets = 0;
            if (!_serialPort.IsOpen)
                throw new Exception("Could not open port");

            var fileContent = new byte[bprot.LICENSE_SIZE];
            int size = bprot.LICENSE_SIZE;
            int readSize = 0;
            ushort pageNum = 0;
            while (size > readSize)
            {
                bprot._BPROT_READ_PAGE_REQ req = new bprot._BPROT_READ_PAGE_REQ() { pageAddr = pageNum++ };

                if (SendReceiveData(BProtocolCommandType.BPROT_MSG_READ_LICENSE, bprot.Marshal(req), out var bytes, out var state) < 0)
                    throw new Exception("BPROT_MSG_READ_LICENSE error");
                if (state != BProtocolState.BPROT_MSG_SUCCESS)
                    throw new Exception("BPROT_MSG_READ_LICENSE error");

                int writtenSize = Math.Min(bprot.RWFLASH_BLOCK_SIZE, size - readSize);

                // The first two bytes of each reply payload are skipped, and page data starts at
                // offset 2; a shorter reply makes Array.Copy throw.
                Array.Copy(bytes, 2, fileContent, readSize, writtenSize);

                readSize += writtenSize;
                int percentage = Math.Min(99, (int)Math.Round(readSize * 100.0 / size, 0));

                worker?.Report(percentage, size, readSize);
            }
            worker?.Report(100, size, readSize);

            data = fileContent;
        }

        /// <summary>
        /// The file must pass DecodeFirmware first. Then WRITE_START, one WRITE_PAGE_ENC per block
        /// and WRITE_FINISH are sent in that order, and every step must return success. A header
        /// CRC error on start gets its own message. Errors are thrown to the caller.
        /// </summary>
        public void WriteFirmware(string filename, WriteBackgroundWorker worker)
        {
            _resentPackets = 0;
            if (!_serialPort.IsOpen)
                throw new Exception("Could not open port");

            if (!DecodeFirmware(filename, out var info))
                throw new Exception($"Could not decode firmware file {filename}");

            byte[] bytes = File.ReadAllBytes(filename);
            byte[] buffer_hdr = Utils.SubArray(bytes, t_firmware_hdr.t_firmware_hdr_sizeof);
            int writtenSize = 0;
            ushort crc = 0;
            ushort blockNum = 0;

            if (SendReceiveData(BProtocolCommandType.BPROT_MSG_WRITE_START, buffer_hdr, out var infoBytes, out var state) < 0)
                throw new Exception("BPROT_MSG_WRITE_START error");
            if (state == BProtocolState.BPROT_MSG_HDRCRCERROR)
                throw new Exception("Nekompatibilni firmware nebo do jineho zarizeni");
            if (state != BProtocolState.BPROT_MSG_SUCCESS)
                throw new Exception("BPROT_MSG_WRITE_START error");

            // Payload length excludes the t_firmware_hdr-sized header at the start of the file.
            int fileSize = bytes.Length - t_firmware_hdr.t_firmware_hdr_sizeof;

            Logger.InfoFormat("Firmware {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B ({6} B)",
                              new FileInfo(filename).Name,
                              info.Major,
                              info.Minor,
                              info.Build,
                              Utils.GetFwDateTime(info.Released),
                              info.Size.ToString("N0"),
                              fileSize.ToString("N0"));
            worker?.Report(0, fileSize, 0);

            var fw_buffer = Utils.SubArray(bytes, t_firmware_hdr.t_firmware_hdr_sizeof, fileSize);

            for (int i = 0; i < fileSize; i += bprot.RWFLASH_BLOCK_SIZE)
            {
                int bytesToWrite = Math.Min(bprot.RWFLASH_BLOCK_SIZE, fileSize - writtenSize);

                if (bytesToWrite > 0)
                {
                    // Blocks are numbered from 0, and the number advances only after the device
                    // accepts the block.
                    bprot._BPROT_WRITE_PAGE_REQ req = new bprot._BPROT_WRITE_PAGE_REQ()
                    {
                        pageAddr = blockNum,
                        data = Utils.SubArray(fw_buffer, i, bytesToWrite)
                    };

                    var req_bytes = bprot.Marshal(req);
                    crc = Crc16.Compute(crc, req.data, bytesToWrite);
                    if (SendReceiveData(BProtocolCommandType.BPROT_MSG_WRITE_PAGE_ENC, req_bytes, out var infoBytes_1, out var state_1) < 0)
                        throw new Exception("BPROT_MSG_WRITE_PAGE_ENC error");
                    if (state_1 != BProtocolState.BPROT_MSG_SUCCESS)
                        throw new Exception("BPROT_MSG_WRITE_PAGE_ENC error");
                    blockNum++;
                    writtenSize += bytesToWrite;

                    if (worker != null)
                    {
                        int percentage = Math.Min(99, (int) Math.Round(writtenSize*100.0/fileSize, 0));
                        // Progress is reported only when the total written is a multiple of 512
                        // bytes; the final 100 is reported after the finish request.
                        if (writtenSize%512 == 0)
                            worker.Report(percentage, fileSize, writtenSize);
                    }
                }
            }

            // floadtime is Unix-epoch seconds taken from the local clock; flen and fcrc cover
            // every page sent.
            bprot._BPROT_WRITE_FINISH_REQ finishReq = new bprot._BPROT_WRITE_FINISH_REQ()
            {
                fver = 0x10,
                flen = (uint) writtenSize,
                fcrc = crc,
                floadtime = (int)(DateTime.Now - DateTime.Parse("1970-01-01 00:00:00")).TotalSeconds
            };

            if (SendReceiveData(BProtocolCommandType.BPROT_MSG_WRITE_FINISH, bprot.Marshal(finishReq), out var infoBytes2, out var state2) < 0)
                throw new Exception("BPROT_WRITE_FINISH_REQ error");
            if (state2 != BProtocolState.BPROT_MSG_SUCCESS)
                throw new Exception("Write flash firmware error");

            worker?.Report(100, fileSize, writtenSize);

            if (_resentPackets > 0)
                Logger.DebugFormat("Resent packets: {0}", _resentPackets);
        }

        /// <summary>
        /// A status query gives the size to read: flen when it is non-zero, otherwise the whole
        /// flash_size. Pages are read from 0 and written to the file from payload offset 2. The
        /// file is created or truncated before reading starts.
        /// </summary>
        public void ReadFirmware(string filename, ReadBackgroundWorker worker)
        {
            _resentPackets = 0;
            if (!_serialPort.IsOpen)
                throw new Exception("Could not open port");

            if (SendReceiveData(BProtocolCommandType.BPROT_MSG_STATUSINFO, null, out var infoBytes, out var state) < 0 || state != BProtocolState.BPROT_MSG_SUCCESS)
                throw new Exception($"Invalid state {state}");

            bprot.Marshal(infoBytes, out BPROT_STATUSINFO info);

            using var stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

            int size = (int)(info.flen > 0 ? info.flen : info.flash_size);
            worker?.Report(0, size, 0);
            int readSize = 0;
            ushort pageNum = 0;
            while (size > readSize)
            {
                bprot._BPROT_READ_PAGE_REQ req = new bprot._BPROT_READ_PAGE_REQ() { pageAddr = pageNum++ };

                if (SendReceiveData(BProtocolCommandType.BPROT_MSG_READ_PAGE, bprot.Marshal(req), out var bytes, out var state_1) < 0)
                    throw new Exception("BPROT_MSG_READ_PAGE error");
                if (state_1 != BProtocolState.BPROT_MSG_SUCCESS)
                    throw new Exception("BPROT_MSG_READ_PAGE error");

                int writtenSize = Math.Min(bprot.RWFLASH_BLOCK_SIZE, size - readSize);

                stream.Write(bytes, 2, writtenSize);

                readSize += writtenSize;

                if (worker != null)
                {
                    int percentage = Math.Min(99, (int)Math.Round(readSize * 100.0 / size, 0));

                    worker.Report(percentage, size, readSize);
                }
            }
            worker?.Report(100, size, readSize);

            stream.Flush();
            stream.Close();
        }

        /// <summary>
        /// Resends the whole request while ReceiveData reports CRCERROR, meaning no reply or a
        /// checksum mismatch. Resending stops once more than WriteTimeout ms, 2000 by default, have
        /// passed since the first send. Returns the count from the last ReceiveData; if the window
        /// runs out, state stays CRCERROR.
        /// </summary>
        public int SendReceiveData(BProtocolCommandType type, byte[] dataToSend, out byte[] receivedData, out BProtocolState state)
        {
            receivedData = null;
            state = BProtocolState.BPROT_MSG_ERROR;
            int bytesTransfered;

            DateTime start = DateTime.UtcNow;
            do
            {
                SendData(type, dataToSend, _serialPort.WriteTimeout);
                bytesTransfered = ReceiveData(out receivedData, out state);
                if (state != BProtocolState.BPROT_MSG_CRCERROR)
                    break;
                if ((DateTime.UtcNow - start).TotalMilliseconds > _serialPort.WriteTimeout)
                    break;
            } while (true);

            return bytesTransfered;
        }

        /// <summary>
        /// Busy-waits with no sleep, polling BytesToRead until at least one byte and at least
        /// dataLen bytes are buffered, or readTimeout ms pass. It returns either way, so callers
        /// check BytesToRead themselves.
        /// </summary>
        public void WaitForData(int readTimeout, int dataLen = 0)
        {
	        DateTime t1 = DateTime.UtcNow;
	        while (this._serialPort.BytesToRead <= 0 || this._serialPort.BytesToRead < dataLen)
	        {
		        if ((DateTime.UtcNow - t1).TotalMilliseconds > readTimeout)
			        break;
	        }
        }

        public void WaitForData()
        {
            WaitForData(_serialPort.ReadTimeout, 0);
        }

        /// <summary>
        /// The frame is the label (magic values and FCS), then the P1 header, the bprot header
        /// (source 0, destination _mDstAddr, payload length, command) and the payload. The FCS
        /// covers everything after the label. Liberty actions write the frame at once and Freedom
        /// actions write it in chunks; only actions listed in the switch put bytes on the line.
        /// </summary>
        public int SendData(BProtocolCommandType type, byte[] dataToSend, int timeout = 4000)
        {
            var bprotHeader = new BPROT_HEADER
            {
                srcAddr = 0, dstAddr = _mDstAddr,
                datalen = (UInt16) (dataToSend != null ? dataToSend.Length : 0),
                msg = type
            };
            var bprotHeaderData = bprot.Marshal(bprotHeader);

            // This length counts the bprot header plus payload, not the label or the P1 header.
            var p1Header = new p1.P1_HEADER{
                datalen = (UInt16)(dataToSend != null ? bprotHeaderData.Length + dataToSend.Length : bprotHeaderData.Length),
                ver = p1.P1_VERSION,
                cat = bprot.P1_BROT_CAT,
                msg = bprot.P1_BROT_MSG
            };
            var p1HeaderData = p1.Marshal(p1Header);
            byte[] bytesForCrc;
            if (dataToSend != null && dataToSend.Length > 0)
                bytesForCrc = Utils.Combine(p1HeaderData, bprotHeaderData, dataToSend);
            else
                bytesForCrc = Utils.Combine(p1HeaderData, bprotHeaderData);

            var p1Label = new p1.P1_LABEL{
                magic1 = p1.P1_MAGIC1, magic2 = p1.P1_MAGIC2,
                FCS = Fletcher.compute_FCS(bytesForCrc, (UInt16)bytesForCrc.Length)
            };
            var p1LabelData = p1.Marshal(p1Label);

            byte[] data;
            if(dataToSend != null && dataToSend.Length > 0)
                data = Utils.Combine(p1LabelData, p1HeaderData, bprotHeaderData, dataToSend);
            else
                data = Utils.Combine(p1LabelData, p1HeaderData, bprotHeaderData);

            switch (Engine.SelectedAction)
            {
                case Engine.Action.WriteFirmwareLibertyCu:
                case Engine.Action.WriteFirmwareLibertyHs:
                case Engine.Action.WriteBootloaderLibertyCu:
                case Engine.Action.WriteBootloaderLibertyHs:
                    _serialPort.Write(data, 0, data.Length);
                    break;
                case Engine.Action.WriteFirmwareFreedom:
                case Engine.Action.WriteLicence:
                case Engine.Action.ReadLicense:
                case Engine.Action.WriteBootloader:
                    // A 30-byte frame with 8-byte chunks goes out as 8, 8, 8 and 6 bytes, with the
                    // per-chunk pause after each and the page pause once at the end.
                    int writtenBytes = 0;
                    while (data.Length > writtenBytes)
                    {
                        byte[] buff = Utils.SubArray(data, writtenBytes,
                            Math.Min(SendFreedomDataBy, data.Length - writtenBytes));

                        _serialPort.Write(buff, 0, buff.Length);
                        writtenBytes += SendFreedomDataBy;
                        Sleep(FdDelayType, FdDelayValue);
                    }

                    Sleep(FdDelayPageType, FdDelayPageValue);
                    break;
            }
            
            return data.Length;
        }

        /// <summary>
        /// Reads the label, P1 header and bprot header, then as many payload bytes as the bprot
        /// header states. If nothing arrives within ReadTimeout, or the checksum fails, the state
        /// is CRCERROR so SendReceiveData resends. A zero-length read returns with state ERROR. On
        /// success it returns the last read count: the payload length, or the bprot header size
        /// when there is no payload.
        /// </summary>
        public int ReceiveData(out byte[] receivedData, out BProtocolState state)
        {
            receivedData = null;
            state = BProtocolState.BPROT_MSG_ERROR;
            WaitForData();
            if (_serialPort.BytesToRead <= 0)
            {
                state = BProtocolState.BPROT_MSG_CRCERROR;
                _resentPackets++;
                return 0;
            }

            var buffer = new byte[p1.sizeof_P1_LABEL];
            int bytesRead = ReadFully(buffer);
            if (bytesRead <= 0)
                return bytesRead;
            p1.Marshal(buffer, out p1.P1_LABEL p1Label);

            var p1HeaderData = new byte[p1.sizeof_P1_HEADER];
            bytesRead = ReadFully(p1HeaderData);
            if (bytesRead <= 0)
                return bytesRead;
            p1.Marshal(p1HeaderData, out p1.P1_HEADER p1Header);

            var bprotHeaderData = new byte[bprot.sizeof_BPROT_HEADER];
            bytesRead = ReadFully(bprotHeaderData);
            if (bytesRead <= 0)
                return bytesRead;
            bprot.Marshal(bprotHeaderData, out BPROT_HEADER bprotHeader);

            // Payload length comes from the reply's bprot header; zero gives an empty array, not
            // null.
            receivedData = new byte[bprotHeader.datalen];

            if (bprotHeader.datalen > 0)
            {
                bytesRead = ReadFully(receivedData);
                if (bytesRead <= 0)
                    return bytesRead;
            }

            byte[] bytesForCrc;
            if (receivedData != null && receivedData.Length > 0)
                bytesForCrc = Utils.Combine(p1HeaderData, bprotHeaderData, receivedData);
            else
                bytesForCrc = Utils.Combine(p1HeaderData, bprotHeaderData);

            uint calcFCS = Fletcher.compute_FCS(bytesForCrc, (UInt16)bytesForCrc.Length);
            if (p1Label.FCS != calcFCS)
            {
                state = BProtocolState.BPROT_MSG_CRCERROR;
                // The pause and both discards drop any rest of the bad frame, so the resend starts
                // on an empty line.
                Thread.Sleep(100);
                _serialPort.DiscardOutBuffer();
                _serialPort.DiscardInBuffer();
                _resentPackets++;
                return 0;
            }

            // The reply carries its result code in the msg field of the bprot header.
            state = (BProtocolState) bprotHeader.msg;

            return bytesRead;
        }

        // A serial line may deliver an answer in several pieces: reads on until the buffer is full or no more comes.
        private int ReadFully(byte[] buffer)
        {
            // The first read is outside the try, so a timeout here reaches the caller. Only
            // timeouts while filling the rest are swallowed, returning the partial count.
            int bytesRead = _serialPort.Read(buffer, 0, buffer.Length);
            try
            {
                while (bytesRead > 0 && bytesRead < buffer.Length)
                    bytesRead += _serialPort.Read(buffer, bytesRead, buffer.Length - bytesRead);
            }
            catch (TimeoutException)
            {
            }
            return bytesRead;
        }

        /// <summary>
        /// Parses a dotted path of port numbers, each 0 to 7, with at most eight hops. The address
        /// is built from the last hop back, so the first hop ends in the low nibble: "1.0" gives
        /// 0x8, then 0x80 | 0x9 = 0x89. Errors are logged, not thrown, leaving _mDstAddr as it was
        /// or partly built.
        /// </summary>
        public void EnableRouting(string routePath)
        {
            try
            {
                string[] dev_addr = routePath.Split('.');
                // An empty path splits into one empty element, which Convert.ToByte rejects, and
                // that error is logged.
                if (dev_addr.Length < 1)
                    throw new Exception("Route path is empty");
                if (dev_addr.Length > MaxRoutes)
                    throw new Exception($"Number of routed devices exceeded allowed number {MaxRoutes}");
                this._mDstAddr = 0;

                for (int i = dev_addr.Length - 1; i >= 0; i--)
                {
                    byte val = Convert.ToByte(dev_addr[i]);
                    if (val > MaxRouteDevid)
                        throw new Exception($"Route dev port value is greater then allowed max value {MaxRouteDevid}");
                    if (i != dev_addr.Length - 1)
                        this._mDstAddr <<= 4;
                    this._mDstAddr |= (uint)((val & 0x0F) | RouteValidBit);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("{0}", exp: ex);
            }
        }

        /// <summary>
        /// A zero destination addresses the directly attached device.
        /// </summary>
        public void DisableRouting()
        {
            this._mDstAddr = 0x00000000;
        }
    }
}
