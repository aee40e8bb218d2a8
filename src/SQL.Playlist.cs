/*
 * Models a playlist in memory, writes it to storage, or fills it from a web login. A Playlist
 * pairs a PlaylistInfo (name, type number, date string, url, login, password) with a list of
 * (name, path, created) tuples. The local constructors build that list from tuples, a name, or a
 * folder scan through ApplicationData.collectionController; the url constructors leave it null.
 * InitializePlaylistAsync checks the PlaylistsInfo table, then creates the track table through
 * PlaylistStatic, then adds the info row, in that order. LoginAndLoadDataAsync instead posts the
 * credentials and replaces the list with the server's tracks, or sets it to null when anything
 * fails.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using NKStudio.DragDrop.Runtime;
using NKStudio.DragDrop.Runtime.Collection;
using NKStudio.DragDrop.Runtime.UInterface;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using static SQL.PlaylistsInfo;

public static partial class SQL
{
    public class Playlist
    {
        public PlaylistInfo playlistInfo;
        /// <summary>
        /// created is null for every entry built from local tuples or paths and is filled only from
        /// server data or by callers. The list is null after the url constructors until a
        /// successful login, and AddTracks needs it non-null.
        /// </summary>
        public List<(string name, string path, string created)> list;

        /// <summary>
        /// Set true by the tuple and single-name constructors and by InitializePlaylistAsync. The
        /// folder, initialTracks and url constructors leave it false.
        /// </summary>
        public bool complete { get; private set; }

        public Playlist(PlaylistInfo _playlistInfo,
            List<(string name, string path)>          _list)
        {
            playlistInfo = _playlistInfo;
            // GetNewList copies the pairs into a new list with created null, so later changes to
            // _list do not show here.
            list         = PlaylistStatic.GetNewList(_list);

            complete = true;
        }

        public Playlist(PlaylistInfo _playlistInfo,
            List<(string name, string path, string created)> _list)
        {
            playlistInfo = _playlistInfo;
            // Unlike the two-field overload, this keeps the caller's list by reference, so changes
            // made through either reference are shared.
            list         = _list;
            complete     = true;
        }

        public Playlist(string _name)
        {
            playlistInfo = new PlaylistInfo(_name, 0);
            list         = PlaylistStatic.GetNewList(new List<(string name, string path)>());


            complete = true;
        }

        public Playlist(string _name, string path)
        {
            playlistInfo = new PlaylistInfo(_name, 0);
            list         = PlaylistStatic.GetNewList(new List<(string name, string path)>());

            // The empty list set above is replaced by the scan result. Each path that
            // FindAllKfnFiles returns becomes a track named by Path.GetFileName, with created
            // null.
            var paths = ApplicationData.collectionController.FindAllKfnFiles(path);

            list = PlaylistStatic.ToTrackList(paths);
        }

        /// <summary>
        /// The name check reads playlists.db through PlaylistsInfo.connectionString, while the
        /// track table goes to Database.db through PlaylistStatic, so the two writes share no
        /// transaction. Because the table is created first, an exception from CreateTable means no
        /// info row is written.
        /// </summary>
        public async UniTask InitializePlaylistAsync()
        {
            try
            {
                Debug.Log($"[InitPlaylist] Name='{playlistInfo.Name}', tracks={list?.Count ?? 0}");

                using var conn = new SqliteConnection(SQL.PlaylistsInfo.connectionString);
                await conn.OpenAsync();

                using (var checkCmd = conn.CreateCommand())
                {
                    checkCmd.CommandText =
                        "SELECT COUNT(*) FROM PlaylistsInfo WHERE NameTable = @name";
                    // ToDbValue binds an empty name as NULL, which matches no row, so the count is
                    // 0 for an empty name.
                    checkCmd.Parameters.Add("@name", System.Data.DbType.String).Value =
                        ToDbValue(playlistInfo.Name);

                    // An existing name returns with complete true and no writes, so a second call
                    // for the same name changes nothing.
                    if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                    {
                        Debug.LogWarning(
                            $"[InitPlaylist] Плейлист с именем '{playlistInfo.Name}' уже существует в базе данных.");
                        complete = true;
                        return;
                    }
                }

                await PlaylistStatic.CreateTable(playlistInfo.Name, list);

                await AddPlaylistInfo(playlistInfo);

                complete = true;
            }
            catch (Exception ex)
            {
                // Returns to Unity's main thread before logging, then rethrows so the caller still
                // sees the failure.
                await UniTask.SwitchToMainThread();
                Debug.LogError($"Ошибка инициализации плейлиста: {ex.Message}");
                throw;
            }
        }

        public Playlist(string _name, IEnumerable<(string name, string path)> initialTracks)
        {
            playlistInfo = new PlaylistInfo(_name, 0);
            // initialTracks is first copied into a List, so any IEnumerable works; a null argument
            // throws there.
            list = PlaylistStatic.GetNewList(new List<(string name, string path)>(initialTracks));
        }

        public Playlist(string _url, string _login, string _password, string _name)
        {
            playlistInfo = new PlaylistInfo(_name, 1, null, _url, _login, _password);
        }

        public Playlist(string _url, string _login, string _password, string _name, bool _sftp)
        {
            // Same as the overload above except that Type is 2. The value of _sftp is not read;
            // picking this overload is what sets the type.
            playlistInfo = new PlaylistInfo(_name, 2, null, _url, _login, _password);
        }

        /// <summary>
        /// On Success the JSON body is mapped onto AuthResponse, whose field names must match the
        /// keys respName, respDate and respList. A failed request, a null parse result, or any
        /// exception sets list to null and shows a message in ApplicationData.StringInfo. Nothing
        /// is rethrown, so list being null is how a caller sees failure.
        /// </summary>
        public async UniTask LoginAndLoadDataAsync()
        {
            try
            {
                Debug.Log(playlistInfo.Login);
                Debug.Log(playlistInfo.Url);
                var formData = new WWWForm();
                formData.AddField("username", playlistInfo.Login ?? "");
                formData.AddField("password", playlistInfo.Password ?? "");
                formData.AddField("device_id", SystemInfoHelper.GetDeviceUniqueID());
                formData.AddField("device_info", SystemInfoHelper.GetSystemSummary());

                using var www = UnityWebRequest.Post(playlistInfo.Url, formData);
                await www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    var jsonResponse = www.downloadHandler.text;
                    Debug.Log(jsonResponse);

                    var response = JsonUtility.FromJson<AuthResponse>(jsonResponse);

                    if (response != null)
                    {
                        // Date is replaced, but isOutDate keeps the value computed when this
                        // PlaylistInfo was constructed.
                        playlistInfo .Date         = response.respDate;
                        // The server's name is used only when the playlist has no non-blank name
                        // of its own.
                        if (string.IsNullOrWhiteSpace(playlistInfo.Name))
                            playlistInfo.Name = response.respName;

                        // Конвертируем TrackData обратно в кортежи
                        list = new List<(string name, string path, string created)>();
                        foreach (var t in response.respList)
                            list.Add((t.name, t.path, t.created));

                        Debug.Log("Авторизация успешна!");
                        ApplicationData.StringInfo.text = "Авторизация успешна!";
                    }
                    else
                    {
                        Debug.LogError("Ошибка десериализации ответа");
                        ApplicationData.StringInfo.text = "Ошибка обработки ответа сервера";
                        list                               = null;
                    }
                }
                else
                {
                    Debug.LogError($"Ошибка авторизации: {www.error}");
                    ApplicationData.StringInfo.text = $"Ошибка авторизации: {www.error}";
                    list                               = null;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Исключение при авторизации: {ex.Message}");
                ApplicationData.StringInfo.text = "Ошибка при авторизации";
                list                               = null;
            }
        }

        public void AddTracks(string path)
        {
            var paths = ApplicationData.collectionController.FindAllKfnFiles(path);

            list.AddRange(PlaylistStatic.ToTrackList(paths));
        }

        public void AddTracks(List<string> path)
        {
            list.AddRange(PlaylistStatic.ToTrackList(path));
        }

        public void AddTracks(List<(string name, string path)> values)
        {
            list.AddRange(PlaylistStatic.GetNewList(values));
        }


        /// <summary>
        /// TrackData and AuthResponse use public fields on [Serializable] classes because
        /// JsonUtility maps JSON keys onto such fields by name.
        /// </summary>
        [Serializable]
        public class TrackData
        {
    public string name;
    public string path;
    public string created;
}

[Serializable]
public class AuthResponse
         {
             public string             respName;
             public string             respDate;
             public List<TrackData>    respList;
         }
    }

    /// <summary>
    /// GetPlaylistInfo and GetAllPlaylistsInfo pass the PlaylistsInfo columns to the six-argument
    /// constructor in the order name, type, date, url, login, password.
    /// </summary>
    public class PlaylistInfo
    {
        public string Date;
        public string Name { get; set; }
        public int Type { get; private set; }
        public string Url { get; private set; }
        public string Login { get; private set; }
        public string Password { get; private set; }
        public bool isOutDate { get; private set; }

        public PlaylistInfo(string name, int type)
        {
            // A null name throws ArgumentNullException; empty or blank names are accepted.
            Name = name ?? throw new System.ArgumentNullException(nameof(name));
            Type = type;
        }

        public PlaylistInfo(string name, int type, string date, string url, string login, string password)
            : this(name, type)
        {
            Date = date;
            Url = url;
            Login = login;
            Password = password;
            // isOutDate is set only here, so the two-argument constructor leaves it false.
            isOutDate = IsDateOutdated(date);
        }

        /// <summary>
        /// Returns true only for a day.month.year string strictly before today. A date equal to
        /// today, an empty string, or a string matching neither format gives false.
        /// </summary>
        private static bool IsDateOutdated(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return false;

            // Определяем возможные форматы
            string[] formats = { "d.MM.yyyy", "dd.MM.yyyy" };

            // With exact formats the day may have one or two digits, but the month needs two and
            // the year four. For example, 5.03 with a four-digit year parses, while 5.3 does not.
            if (DateTime.TryParseExact(dateStr, formats, 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, 
                out DateTime parsedDate))
            {
                // Сравниваем с текущей датой (без времени)
                return parsedDate < DateTime.Today;
            }

            return false; // Если не получилось распарсить, возвращаем false
        }
    }
}
