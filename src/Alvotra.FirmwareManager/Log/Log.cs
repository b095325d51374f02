/*
 * Appends timestamped, level-tagged lines to one log file under Engine.LogPath, and reads, copies
 * or deletes that file. Every file operation is serialized on one shared lock.
 */
using System;
using System.IO;

namespace Alvotra.FirmwareManager
{
    public static class Log
    {
        /// <summary>
        /// Each line opens the file in append mode, which creates the file on first use and closes
        /// it again after the write. A line holds the local time to the millisecond, then the level
        /// padded to five characters, then the message.
        /// </summary>
        public static void Write(MsgType msgType, string message)
        {
            var dt = DateTime.Now;
            var msg = string.Format("{0:yyyy-MM-dd HH:mm:ss,fff} {1} {2}", dt, MsgTypeToStr(msgType).PadRight(5), message);

            lock (sync)
            {
                using (var sw = new StreamWriter(Path.Combine(Engine.LogPath, "AlvotraFirmwareManager.log"), true))
                {
                    sw.WriteLine(msg);
                }
            }
        }

        public static string GetLogAsText()
        {
            lock(sync)
            {
                // The second constructor argument makes the reader detect the encoding from byte
                // order marks; it does not append anything.
                using (var sr = new StreamReader(Path.Combine(Engine.LogPath, "AlvotraFirmwareManager.log"), true))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static byte[] GetLogAsBytes()
        {
            lock (sync)
            {
                return File.ReadAllBytes(Path.Combine(Engine.LogPath, "AlvotraFirmwareManager.log"));
            }
        }

        public static void CloneToSend()
        {
            lock (sync)
            {
                // The copy overwrites any earlier copy of the same name, so it mirrors the log at
                // the moment of the call.
                File.Copy(Path.Combine(Engine.LogPath, "AlvotraFirmwareManager.log"),
                          Path.Combine(Engine.LogPath, "AlvotraFirmwareManagerToSend.log"),
                          true);
            }
        }

        public static void DeleteToSend()
        {
            lock (sync)
            {
                File.Delete(Path.Combine(Engine.LogPath, "AlvotraFirmwareManagerToSend.log"));
            }
        }

        static string MsgTypeToStr(MsgType msgType)
        {
            switch (msgType)
            {
                case MsgType.Debug:
                    return "DEBUG";
                case MsgType.Info:
                    return "INFO";
                case MsgType.Warning:
                    return "WARNING";
                case MsgType.Error:
                    return "ERROR";
                case MsgType.Fatal:
                    return "FATAL";
            }

            // A value outside the five mapped levels yields an empty tag, which PadRight in Write
            // turns into five spaces.
            return "";
        }

        static object sync = new object();
    }
}
