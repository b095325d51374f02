/*
 * A thin front end over Log: each method picks a level, may format its arguments with
 * string.Format, and hands one finished line to Log.Write. Overloads that take a message id put
 * that id in front of the text, zero-padded to six digits; the rest write the text as it is. The
 * last four methods pass straight through to Log's file operations.
 */
using System;

using AppKit;

namespace Alvotra.FirmwareManager
{
    public static class Logger
    {
        public static void Debug(int messageId, object message)
        {
            // The "000000" pattern pads but never truncates: id 81006 becomes "081006" and 1234567
            // stays "1234567".
            Log.Write(MsgType.Debug, string.Format("{0} {1}", messageId.ToString("000000"), message));
        }

        /// <summary>
        /// A single string argument binds to this overload rather than the params one, but the
        /// result is the same as formatting with one argument.
        /// </summary>
        public static void DebugFormat(int messageId, string format, string arg)
        {
            Log.Write(MsgType.Debug, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, arg)));
        }

        public static void DebugFormat(int messageId, string format, params object[] args)
        {
            Log.Write(MsgType.Debug, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, args)));
        }

        public static void Info(int messageId, object message)
        {
            Log.Write(MsgType.Info, string.Format("{0} {1}", messageId.ToString("000000"), message));
        }

        public static void InfoFormat(int messageId, string format, string arg)
        {
            Log.Write(MsgType.Info, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, arg)));
        }

        public static void InfoFormat(int messageId, string format, params object[] args)
        {
            Log.Write(MsgType.Info, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, args)));
        }

        public static void Warn(int messageId, object message)
        {
            Log.Write(MsgType.Warning, string.Format("{0} {1}", messageId.ToString("000000"), message));
        }

        public static void WarnFormat(int messageId, string format, string arg)
        {
            Log.Write(MsgType.Warning, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, arg)));
        }

        public static void WarnFormat(int messageId, string format, params object[] args)
        {
            Log.Write(MsgType.Warning, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, args)));
        }

        public static void Error(int messageId, object message)
        {
            Log.Write(MsgType.Error, string.Format("{0} {1}", messageId.ToString("000000"), message));
        }

        /// <summary>
        /// Formatting an Exception into the line calls its ToString, so the type, the message and
        /// the stack trace all land in the log.
        /// </summary>
        public static void Error(int messageId, Exception ex)
        {
            Log.Write(MsgType.Error, string.Format("{0} {1}", messageId.ToString("000000"), ex));
        }

        /// <summary>
        /// Produces exactly the same line as Error(int, Exception) despite its name; there is no
        /// format string.
        /// </summary>
        public static void ErrorFormat(int messageId, Exception ex)
        {
            Log.Write(MsgType.Error, string.Format("{0} {1}", messageId.ToString("000000"), ex));
        }

        public static void ErrorFormat(int messageId, string format, params object[] args)
        {
            // If the format string has more placeholders than arguments, string.Format throws
            // FormatException before anything is written.
            Log.Write(MsgType.Error, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, args)));
        }

        public static void Fatal(int messageId, object message)
        {
            Log.Write(MsgType.Fatal, string.Format("{0} {1}", messageId.ToString("000000"), message));
        }

        public static void FatalFormat(int messageId, string format, params object[] args)
        {
            Log.Write(MsgType.Fatal, string.Format("{0} {1}", messageId.ToString("000000"), string.Format(format, args)));
        }

        /// <summary>
        /// The overloads from here on write the text without any id prefix.
        /// </summary>
        public static void Debug(string message) => Log.Write(MsgType.Debug, message);

        public static void DebugFormat(string format, params object[] args) => Log.Write(MsgType.Debug, string.Format(format, args));

        public static void Info(string message) => Log.Write(MsgType.Info, message);

        public static void InfoFormat(string format, params object[] args) => Log.Write(MsgType.Info, string.Format(format, args));

        public static void Warn(string message) => Log.Write(MsgType.Warning, message);

        public static void WarnFormat(string format, params object[] args) => Log.Write(MsgType.Warning, string.Format(format, args));

        /// <summary>
        /// ex.ToString() is called directly here, so a null exception throws
        /// NullReferenceException. In the id overloads, string.Format renders a null exception as
        /// empty text.
        /// </summary>
        public static void Error(Exception ex) => Log.Write(MsgType.Error, ex.ToString());

        public static void ErrorFormat(string format, params object[] args) => Log.Write(MsgType.Error, string.Format(format, args));

        /// <summary>
        /// The exception's ToString output is substituted for {0} in the format.
        /// </summary>
        public static void ErrorFormat(string format, Exception exp) => Log.Write(MsgType.Error, string.Format(format, exp));

        /// <summary>
        /// These four delegate unchanged to Log and share its lock.
        /// </summary>
        public static void CloneToSend()
        {
            Log.CloneToSend();
        }

        public static void DeleteToSend()
        {
            Log.DeleteToSend();
        }

        public static string GetLogAsText()
        {
            return Log.GetLogAsText();
        }

        public static byte[] GetLogAsBytes()
        {
            return Log.GetLogAsBytes();
        }
    }
}
