/*
 * Downloads a remote file over SFTP while reporting progress as a fraction: it first asks the
 * server for the file's size, then wraps the caller's callback in FractionProgress, which divides
 * the bytes received by that size, and reports 1 once the download completes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;

// Скачивание по SFTP с долей скачанного 0..1
public static class SftpClientExtensions
{
    private class FractionProgress : IProgress<DownloadFileProgressReport>
    {
        private readonly long _size;
        private readonly Action<float> _onProgress;

        public FractionProgress(long size, Action<float> onProgress)
        {
            _size = size;
            _onProgress = onProgress;
        }

        public void Report(DownloadFileProgressReport value)
        {
            // A size of 0 reports 1 at once instead of dividing by zero; Min caps the fraction
            // when more bytes arrive than stated, so 1200 of 1000 gives 1.
            _onProgress?.Invoke(_size > 0 ? Math.Min(1f, (float)value.TotalBytesDownloaded / _size) : 1f);
        }
    }

    public static async Task DownloadFileAsync(this SftpClient client, string path, Stream output, Action<float> onProgress, CancellationToken cancellationToken)
    {
        var attributes = await client.GetAttributesAsync(path, cancellationToken);
        await client.DownloadFileAsync(path, output, new FractionProgress(attributes.Size, onProgress), cancellationToken);
        onProgress?.Invoke(1f);
    }
}
