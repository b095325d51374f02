/*
 * Extends BackgroundWorker so that progress reports carry byte counts: Report stores the counts on
 * the worker and then raises ProgressChanged, and the handler reads them from the sender. A
 * separate event-args type holds sent and total byte counts for uploads.
 */
using System.ComponentModel;

namespace Alvotra.FirmwareManager
{
    public class ReadBackgroundWorker : BackgroundWorker
    {
        public int BytesToRead {
            get;
            set;
        }
        public int BytesRead {
            get;
            set;
        }

        public void Report(int percentage, int bytesToRead, int bytesRead)
        {
            this.BytesToRead = bytesToRead;
            this.BytesRead = bytesRead;

            // This call must come after the assignments, because the handler reads the properties
            // when the event fires.
            base.ReportProgress(percentage);
        }
    }

    public class UploadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public UploadProgressChangedEventArgs(int progressPercentage, object userState) : base(progressPercentage, userState)
        {
        }

        public long BytesSent { get; set; }

        public long TotalBytesToSend { get; set; }
    }
}
