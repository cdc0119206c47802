/*
 * Event payload for download progress, holding bytes received, expected total and a percentage,
 * all set once in the constructor and read-only afterwards.
 */
using System;

namespace RemedyGate.Services
{
    /// <summary>
    /// 下载进度事件参数
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public long BytesDownloaded { get; }
        public long TotalBytes { get; }
        public double Percentage { get; }
        
        public DownloadProgressEventArgs(long bytesDownloaded, long totalBytes, double percentage)
        {
            BytesDownloaded = bytesDownloaded;
            TotalBytes = totalBytes;
            // Stored as given; it is not derived from the two byte counts.
            Percentage = percentage;
        }
    }
}
