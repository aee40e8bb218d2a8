/*
 * Records each played track into a per-month JSON file under the app's persistent data folder and
 * uploads that file to a server. A lazily created singleton component holds the folder, the
 * current file path, the device id and the version. IncrementPlayCount and SendLogToServer do
 * their file work on thread-pool tasks and share _fileLock, so appends and the trim after an
 * upload never interleave. Awake must have run Initialize before either is called, since it sets
 * the path they use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public class PlayLogManager : MonoBehaviour
{
    /// <summary>
    /// When Unity reports no identifier, this returns a fresh random GUID that differs on every
    /// call, so only the value cached in _deviceId stays fixed for a session.
    /// </summary>
    public static string GetDeviceId()
    {
        string deviceId = SystemInfo.deviceUniqueIdentifier;
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = Guid.NewGuid().ToString();
        }
        return deviceId;
    }

    /// <summary>
    /// Guards the log file, which is shared by the recording and upload tasks that run off the main
    /// thread.
    /// </summary>
    private readonly object _fileLock = new object();
    private static PlayLogManager _instance;
    public static PlayLogManager Instance
    {
        get
        {
            // AddComponent runs Awake at once, which registers this instance and calls Initialize
            // before the getter returns it.
            if (_instance == null)
            {
                var go = new GameObject("PlayLogManager");
                _instance = go.AddComponent<PlayLogManager>();
                DontDestroyOnLoad(go);
            }
            return _instance;
        }
    }

    private string _logsFolder;
    private string _currentLogPath;
    private string _deviceId;
    private string _appVersion;

    private void Awake()
    {
        // A second copy destroys itself, so only one component owns the log file.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);

        Initialize();
    }

    private void Initialize()
    {
        _logsFolder = Path.Combine(Application.persistentDataPath, "PlayLogs");
        _deviceId = GetDeviceId();
        _appVersion = ApplicationData.CurrentVersion;

        Directory.CreateDirectory(_logsFolder);
        UpdateCurrentLogPath();
    }

    private void UpdateCurrentLogPath()
    {
        // Uses month precision, so each calendar month gets its own file named
        // playlog_yyyy-MM.json.
        string month = System.DateTime.Now.ToString("yyyy-MM");
        _currentLogPath = Path.Combine(_logsFolder, $"playlog_{month}.json");
    }

    private void CheckForNewMonth()
    {
        string currentMonth = System.DateTime.Now.ToString("yyyy-MM");
        // Gets the month back from the file name by stripping the prefix, and switches paths once
        // the clock is in another month. This runs under the lock, so both tasks see the same
        // path.
        string lastMonthInPath = Path.GetFileNameWithoutExtension(_currentLogPath).Replace("playlog_", "");

        if (currentMonth != lastMonthInPath)
        {
            UpdateCurrentLogPath();
        }
    }

    public void IncrementPlayCount(string trackName, string trackPath)
    {
        // Empty input is rejected on the caller's thread, before any task is queued.
        if(String.IsNullOrEmpty(trackName) || string.IsNullOrEmpty(trackPath))
        {
            Debug.LogWarning("Track name or path is null or empty!");
            return;
        }
        Task.Run(() =>
        {
            try
            {
                // Load, append and save must act as one step. Without the lock, an upload trim or
                // another append could overwrite this write.
                lock (_fileLock)
                {
                    CheckForNewMonth();

                    PlayLog log = LoadOrCreateLog();
                    log.AddTrack(trackName, trackPath);
                    SaveLog(log);
                    Debug.Log($"Updated add track {trackName} - " + trackPath);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Error in IncrementPlayCount: {ex}");
            }
        });
    }



    private PlayLog LoadOrCreateLog()
    {
        // An existing file keeps the device id, version and date it was created with.
        if (File.Exists(_currentLogPath))
        {
            PlayLog loadedLog = JsonUtility.FromJson<PlayLog>(File.ReadAllText(_currentLogPath));
            // Makes sure there is a list for AddTrack and RemoveRange even if the JSON held none.
            if (loadedLog.tracks == null)
            {
                loadedLog.tracks = new List<TrackInfo>();
            }
            return loadedLog;
        }

        // logDate has day precision and records the day this month's file was created.
        return new PlayLog
        {
            deviceId = _deviceId,
            appVersion = _appVersion,
            logDate = System.DateTime.Now.ToString("yyyy-MM-dd"),
            tracks = new List<TrackInfo>()
        };
    }

    private void SaveLog(PlayLog log)
    {
        // Failures are logged and not rethrown, so callers carry on as if the save had succeeded.
        try
        {
            string json = JsonUtility.ToJson(log, true);
            File.WriteAllText(_currentLogPath, json);
            Debug.Log($"Successfully saved log to {_currentLogPath}");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Failed to save log: {ex}");
        }
    }

    public void SendLogToServer()
    {
        // This check runs without the lock; nothing is sent while the current month's file is
        // missing.
        if (!File.Exists(_currentLogPath))
            return;

        Task.Run(async () =>
        {
            try
            {
                string jsonData;
                // Only the snapshot read is locked; the upload runs outside the lock, so recording
                // is not blocked while waiting on the network.
                lock (_fileLock)
                {
                    jsonData = File.ReadAllText(_currentLogPath);
                }
                using var httpClient = new HttpClient();
                var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                using var response = await httpClient.PostAsync("https://logs.example/Vocalize/upload_logs.php", content);

                if (response.IsSuccessStatusCode)
                {
                    string responseText = await response.Content.ReadAsStringAsync();
                    Debug.Log("Server response: " + responseText);
                    lock (_fileLock)
                    {
                        // треки, записанные во время отправки, остаются в журнале
                        PlayLog log = LoadOrCreateLog();
                        // AddTrack only appends, so the uploaded tracks are the first N. For
                        // example, if 5 tracks are sent and 2 are recorded meanwhile, the file
                        // holds 7, the first 5 are removed and 2 are saved.
                        log.tracks.RemoveRange(0, JsonUtility.FromJson<PlayLog>(jsonData).tracks.Count);
                        // An emptied log deletes the file, so later sends do nothing until a track
                        // is recorded.
                        if (log.tracks.Count == 0)
                            File.Delete(_currentLogPath);
                        else
                            SaveLog(log);
                    }
                }
                else
                {
                    // On an error status or an exception the file is left unchanged, so its tracks
                    // go out with the next send.
                    Debug.LogWarning($"Server returned error: {response.StatusCode}");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("Failed to send log: " + ex.Message);
            }
        });
    }
}

/// <summary>
/// Defines the shape of the JSON file; JsonUtility writes its public fields, with tracks in the
/// order they were added.
/// </summary>
[System.Serializable]
public class PlayLog
{
    public string deviceId;
    public string appVersion;
    public string logDate;

    public void AddTrack(string _trackName, string _trackPath)
    {
        TrackInfo trackInfo = new TrackInfo();
        trackInfo.trackName = _trackName;
        trackInfo.trackPath = _trackPath;
        tracks.Add(trackInfo);
    }
    public List<TrackInfo> tracks = new List<TrackInfo>();
}

[System.Serializable]
public class TrackInfo
{
    public string trackName;
    public string trackPath;
}
