/*
 * Extends BackgroundWorker with firmware-write progress state. Report stores the byte counts
 * before raising progress, so handlers can read them.
 */
using System.ComponentModel;

namespace Alvotra.FirmwareManager
{
public class WriteBackgroundWorker : BackgroundWorker
{
    public int BytesToSend { get; set; }
    public int BytesSent { get; set; }
    public DeviceType DeviceType { get; set; }
	public bool AllDoneFlag { get; set; }
    public bool Skiped { get; set; }
    
    public void Report(int percentage, int bytesToSend, int bytesSent)
    {
        BytesToSend = bytesToSend;
        BytesSent = bytesSent;
        ReportProgress(percentage);
    }
}
}
