/*
 * Report stores the byte counts on the worker before calling ReportProgress, so ProgressChanged
 * handlers can read them alongside the percentage.
 */
using System.ComponentModel;

namespace Alvotra.FirmwareManager
{
    public class ReadLicenseBackgroundWorker : BackgroundWorker
    {
        public int BytesToRead { get; set; }
        public int BytesRead { get; set; }

        public void Report(int percentage, int bytesToRead, int bytesRead)
        {
            BytesToRead = bytesToRead;
            BytesRead = bytesRead;

            ReportProgress(percentage);
        }
    }
}
