/*
 * Lists and downloads files over SFTP with SSH.NET and reports status through
 * ApplicationData.StringInfo. ScanAllFilesAsync walks a remote tree and returns each file's name
 * with a path string that also carries the user, password, host and port. DownloadFileAsync parses
 * that string to reconnect and saves the file in a temp folder under persistentDataPath. A shared
 * CancellationTokenSource tracks the latest download so CancelCurrentDownload can stop it. A
 * progress loop shows the transfer percentage once a second on the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Renci.SshNet;
using UnityEngine;

public static class SFTPHelper
{
    /// <summary>
    /// Set by each DownloadFileAsync call and cleared only by that same call when it ends, so a
    /// newer download's source is never cleared by an older one.
    /// </summary>
    private static CancellationTokenSource   _currentDownloadCts;
    private static string TempDownloadFolder => Path.Combine(Application.persistentDataPath, "TempSFTPDownloads");
    

    public static async Task<List<(string fileName, string sftpFullPath)>> ScanAllFilesAsync(string host, int port, string username, string password, string rootFolder = "/")
    {
        var result = new List<(string, string)>();

        using var client = new SftpClient(host, port, username, password);
        try
        {
            await client.ConnectAsync(CancellationToken.None);
            
            // Listing errors are caught per folder inside the recursion, so a failing subfolder is
            // skipped and the rest is still listed; errors outside it, such as a failed connect,
            // reach the catch below and return null.
            await ScanDirectoryRecursiveAsync(client, rootFolder, result, password);
            
            client.Disconnect();
        }
        catch (Exception ex)
        {
            Debug.LogError("SFTP Scan Error: " + ex.Message);
            ApplicationData.StringInfo.text = "Ошибка SFTP: " + ex.Message;
            return null;
        }

        return result;
    }

    private static async Task ScanDirectoryRecursiveAsync(SftpClient client, string currentDir, List<(string, string)> result, string password)
    {
        try
        {
            var files = client.ListDirectory(currentDir);

            foreach (var file in files)
            {
                // The . and .. entries are skipped so the walk does not loop back up the tree.
                if (file.Name == "." || file.Name == "..") continue;

                if (file.IsDirectory) await ScanDirectoryRecursiveAsync(client, file.FullName, result, password);
                else
                {
                    var fullSftpPath = $"sftp://{client.ConnectionInfo.Username}✪{password}@{client.ConnectionInfo.Host}✪{client.ConnectionInfo.Port}{file.FullName}";
                    result.Add((file.Name, fullSftpPath));
                }
            }
            
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Failed to scan {currentDir}: {ex.Message}");
        }
    }

    public static async Task<string> DownloadFileAsync(string fullSftpPath)
    {
        var cts = new CancellationTokenSource();
        // The new source replaces any earlier one in the shared field, so CancelCurrentDownload
        // now targets this call.
        Interlocked.Exchange(ref _currentDownloadCts, cts);
        
        try
        {
            var raw = fullSftpPath.Replace("sftp://", "");
            var host = raw.Split('✪')[1].Substring(raw.Split('✪')[1].LastIndexOf('@') + 1);
            var username = raw.Split('✪')[0];
            var password = raw.Split('✪')[1].Remove(raw.Split('✪')[1].LastIndexOf('@'));
            var port = int.Parse(raw.Split('✪')[2].Split('/')[0]);
            var remotePath = raw.Split($"✪{port}")[1];

            Directory.CreateDirectory(TempDownloadFolder);
            var fileName = Path.GetFileName(remotePath);
            // The file keeps its remote name, so a later download of a file with the same name
            // overwrites it through File.Create.
            var localPath = Path.Combine(TempDownloadFolder, fileName);

            using (var client = new SftpClient(host, port, username, password))
            {
                await client.ConnectAsync(cts.Token);

                float lastProgress = -1f;
                
                // Progress is read through a closure over lastProgress, which stays -1 until the
                // first callback, so no percentage is shown before then.
                var progressTask = UpdateProgressAsync(() => lastProgress, cts.Token);

                try
                {
                    using (var fileStream = File.Create(localPath))
                    {
                        await client.DownloadFileAsync(remotePath, fileStream, progress =>
                        {
                            lastProgress = progress;
                        }, cts.Token);
                    }
                }
                finally
                {
                    // Cancelling here stops the progress loop whether the transfer finished or
                    // threw; SuppressCancellationThrow then waits for the loop to exit.
                    cts.Cancel();
                    await progressTask.SuppressCancellationThrow();
                    
                    Interlocked.CompareExchange(ref _currentDownloadCts, null, cts);
                    cts.Dispose();
                }

                client.Disconnect();
            }
            
            // Returns to the main thread before touching the Unity text object.
            await UniTask.SwitchToMainThread();
            ApplicationData.StringInfo.text = "Скачивание завершено";
            Debug.Log($"File downloaded to: {localPath}");
            return localPath;
        }
        catch (OperationCanceledException)
        {
            await UniTask.SwitchToMainThread();
            
            ApplicationData.StringInfo.text = "Скачивание отменено";
            Debug.Log("Download canceled");
            
            // Cancellation is rethrown to the caller, while other errors are reported and turned
            // into a null result.
            throw;
        }
        catch (Exception ex)
        {
            await UniTask.SwitchToMainThread();
            
            ApplicationData.StringInfo.text = $"Ошибка в загрузке: {ex.Message}";
            Debug.LogError($"Download failed: {ex.Message}");
            return null;
        }
        finally
        {
            Interlocked.CompareExchange(ref _currentDownloadCts, null, cts);
            cts.Dispose();
        }
    }

    public static void CancelCurrentDownload()
    {
        // CompareExchange with null for both values only reads the field atomically and changes
        // nothing.
        var cts = Interlocked.CompareExchange(ref _currentDownloadCts, null, null);
        if (cts != null)
        {
            cts.Cancel();
            Debug.Log("Current download cancellation requested");
        }
    }

    private static async UniTask UpdateProgressAsync(Func<float> getProgress, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Each pass moves to the main thread, updates the text and waits one scaled-time
                // second; a progress value of 0.456 shows 46%.
                await UniTask.SwitchToMainThread(cancellationToken);

                float currentProgress = getProgress();
                if (currentProgress >= 0f)
                {
                    int percent = Mathf.RoundToInt(currentProgress * 100);
                    ApplicationData.StringInfo.text = $"Скачивание: {percent}%";
                }

                await UniTask.Delay(
                    TimeSpan.FromSeconds(1),
                    ignoreTimeScale: false,
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Задача завершена
        }
        catch (Exception ex)
        {
            await UniTask.SwitchToMainThread();
            Debug.LogError($"Progress update error: {ex.Message}");
        }
    }
    
    public static async Task ClearTempFolder()
    {
        try
        {
            if (Directory.Exists(TempDownloadFolder))
            {
                // Deletes the folder and everything in it; DownloadFileAsync creates it again on
                // its next call.
                Directory.Delete(TempDownloadFolder, true);
                Debug.Log("Temp download folder cleared");
            }

            // No asynchronous work happens here; this await only fits the async signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to clear temp folder: {ex.Message}");
        }
    }
}
