/*
 * Runs an embedded HTTP server that lets a browser on the local network, reached through a QR
 * code, search tracks, edit the playlist, place orders and control playback and background media.
 * Start records host identifiers and loads the two HTML pages from Resources. StartServer then
 * binds an HttpListener on the first port that opens out of ten, starting at `port`, and starts a
 * background thread running Listen. Listen hands each accepted context to the thread pool, where
 * ProcessRequest routes it by method and path. Handlers that change application state enqueue
 * closures into mainThreadActions under actionQueueLock, and Update runs them each frame.
 * StopServer, called from OnDestroy and OnApplicationQuit, tears this down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FileServer : MonoBehaviour
{
    /// <summary>
    /// Base port only; the port actually bound is port + current, where current runs from 0 to 9,
    /// so with the default the server ends up on one of 8080 to 8089.
    /// </summary>
    public int port = 8080;

    /// <summary>
    /// Registers this instance in ApplicationData before anything else. The device id and machine
    /// name are read here on the main thread and kept as plain strings, so ProcessGetHostInfo can
    /// return them from a pool thread.
    /// </summary>
    void Start()
    {
        ApplicationData.WebServer = this;
        _deviceId = SystemInfo.deviceUniqueIdentifier;
        _machineName = Environment.MachineName;
        InitializeServer();
    }

    /// <summary>
    /// index is required: if it is missing, the method logs and returns before isRunning is set or
    /// a listener is created, so no server runs and RepaintQR does nothing. index_order is optional
    /// and falls back to the main page text.
    /// </summary>
    private void InitializeServer()
    {
        try
        {
            TextAsset htmlAsset = Resources.Load<TextAsset>("index");

            if (htmlAsset == null)
            {
                Debug.LogError("Failed to load HTML: index file not found in Resources");
                return;
            }

            htmlContent = htmlAsset.text;

            // загружаем страницу заказа (опционально)
            TextAsset htmlOrderAsset = Resources.Load<TextAsset>("index_order");
            htmlOrderContent = (htmlOrderAsset != null) ? htmlOrderAsset.text : htmlContent;

            // Must be set before StartServer, because the Listen thread checks isRunning on entry
            // and would exit at once if it were still false.
            isRunning = true;
            StartServer();
            Debug.Log($"Server initialized on port {port}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Initialization failed: {ex}");
        }
    }

    /// <summary>
    /// Picks the address for the QR codes. The IPv4 selected in the network dropdown is used when
    /// that dropdown is active; otherwise IPManager supplies one. With no address at all the QR
    /// images are left as they were. Returns early while no listener exists.
    /// </summary>
    public void RepaintQR()
    {
        if (listener == null)
        {
            return;
        }

        string ip = null;
        if (networkDropdownFiller != null && networkDropdownFiller.gameObject.activeInHierarchy)
        {
            ip = networkDropdownFiller.GetSelectedIPv4();
        }

        if (string.IsNullOrWhiteSpace(ip))
        {
            ip = IPManager.GetIP(ADDRESSFAM.IPv4);
        }

        if (string.IsNullOrWhiteSpace(ip))
        {
            Debug.LogWarning("No IPv4 address found for QR");
            return;
        }

        string qrString = $"http://{ip}:{port + current}/";
        rawImageQR.texture = QRTextureGenerator.GenerateQRCodeTexture(qrString);
        rawImageQROrder.texture = QRTextureGenerator.GenerateQRCodeTexture(qrString + "order");
        textUtl.text = qrString;
    }

    /// <summary>
    /// Tries up to ten consecutive ports, creating a fresh HttpListener on each attempt. The "*"
    /// host prefix accepts requests addressed to any local interface. current keeps the offset that
    /// succeeded, which RepaintQR and the QR text rely on.
    /// </summary>
    private void StartServer()
    {
        bool started = false;
        current = 0;

        while (!started && current < 10)
        {
            listener = new HttpListener();
            
            listener.Prefixes.Add($"http://*:{port + current}/");
            
            try
            {
                listener.Start();
                // Runs only after Start succeeds, so the QR shows the port that really bound.
                RepaintQR();
                serverThread = new Thread(Listen);
                // A background thread does not keep the process alive on exit.
                serverThread.IsBackground = true;
                serverThread.Start();
                started = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"Failed to start server: {ex}");
                
                // On the tenth failed attempt (current 9), the remote button is marked with the
                // "error" class and disabled; the loop then ends with current at 10.
                if (current == 9)
                {
                    InitUIToolkit.Instance.remoteBtn.AddToClassList("error");
                    InitUIToolkit.Instance.remoteBtn.SetEnabled(false);
                }
                
                current += 1;
                // Пробуем следующий порт
            }
        }
    }

    /// <summary>
    /// GetContext blocks until a request arrives. Each context is passed to the thread pool, so a
    /// slow handler, such as ProcessControlPlayer waiting for the main thread, does not stop new
    /// connections being accepted. Closing the listener makes GetContext throw
    /// HttpListenerException or ObjectDisposedException. Those are swallowed, and the loop
    /// condition then sees a closed or null listener and exits.
    /// </summary>
    private void Listen()
    {
        try
        {
            while (isRunning && listener != null && listener.IsListening)
            {
                try
                {
                    // context is declared inside the loop, so each queued closure captures its own
                    // request.
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem((o) => ProcessRequest(context));
                }
                catch (HttpListenerException)
                {
                    // Listener was closed - normal during cleanup
                }
                catch (ObjectDisposedException)
                {
                    // Listener or stream disposed - normal during cleanup
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged only while running, which keeps shutdown quiet.
                    if (isRunning)
                    {
                        Debug.LogError($"Listener error: {ex}");
                    }
                }
            }
        }
        finally
        {
            Debug.Log("Listener thread exiting");
        }
    }

    /// <summary>
    /// Runs on a pool thread. The context is recorded in activeContexts so StopServer can abort it
    /// mid-flight; the finally block removes it and closes the response whatever the route did.
    /// CORS headers are added before routing, so every reply carries them.
    /// </summary>
    private void ProcessRequest(HttpListenerContext context)
    {
        // Проверяем, не завершается ли приложение
        if (!isRunning) return;

        lock (activeContextsLock)
        {
            activeContexts.Add(context);
        }

        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        response.ContentEncoding = Encoding.UTF8;
        
        // Устанавливаем CORS headers для всех ответов
        response.AddHeader("Access-Control-Allow-Origin", "*");
        response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
        response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
        
        try
        {
            Debug.Log($"{request.HttpMethod} {request.Url}");
            // Запросы со страниц других сайтов не выполняются
            string origin = request.Headers["Origin"];
            if (origin != null && origin != "http://" + request.UserHostName)
            {
                SendTextResponse(response, 403, "Forbidden");
                return;
            }
            // Закрываем qr
            lock (actionQueueLock)
            {
                // Every request that passes the origin check, even one that ends in 404, hides the
                // QR overlay on the next frame, so the code disappears once a device connects.
                mainThreadActions.Enqueue(() =>
                {
                    try
                    {
                        DisableQRCanvas();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"Errortoggle off QR: {ex}");
                    }
                });
            }

            //// Маршруты
            if (request.HttpMethod == "GET")
            {
                // Paths are compared exactly, with no trailing slash or case folding, so "/Search"
                // or "/search/" fall through to 404.
                if (request.Url.AbsolutePath == "/")
                {
                    SendHtmlPage(response);
                }
                else if (request.Url.AbsolutePath == "/order")
                {
                    SendHtmlOrderPage(response);
                }
                else if (request.Url.AbsolutePath == "/getOrderDelay")
                {
                    ProcessGetOrderDelay(response);
                }
                else if (request.Url.AbsolutePath == "/searchAll")
                {
                    ProcessSearchAllRequest(request, response);
                }
                else if (request.Url.AbsolutePath == "/search")
                {
                    ProcessSearchRequest(request, response);
                }
                else if (request.Url.AbsolutePath == "/getPlaylist")
                {
                    ProcessGetPlaylistRequest(response);
                }
                else if (request.Url.AbsolutePath == "/getSettings")
                {
                }
                else if (request.Url.AbsolutePath == "/getCurrentTrack")
                {
                    ProcessGetCurrentTrack(response);
                }
                else if (request.Url.AbsolutePath == "/getCollections")
                {
                    ProcessGetCollections(response);
                }
                else if (request.Url.AbsolutePath == "/getMediaStatus")
                {
                    ProcessGetMediaStatus(response);
                }
                else if (request.Url.AbsolutePath == "/getHostInfo")
                {
                    ProcessGetHostInfo(response);
                }
                else
                {
                    SendNotFound(response);
                }
            }
            else if (request.HttpMethod == "POST")
            {
                if (request.Url.AbsolutePath == "/addToPlaylist")
                {
                    // Each POST handler reads its own body from request.InputStream; the stream
                    // can only be read once, so routing must not touch it.
                    ProcessAddToPlaylist(request, response);
                }
                else if (request.Url.AbsolutePath == "/addToOrder")
                {
                    ProcessAddToOrder(request, response);
                }
                else if (request.Url.AbsolutePath == "/playNow")
                {
                    ProcessPlayNow(request, response);
                }
                else if (request.Url.AbsolutePath == "/updateSettings")
                {
                }
                else if (request.Url.AbsolutePath == "/controlPlayer")
                {
                    ProcessControlPlayer(request, response);
                }
                else if (request.Url.AbsolutePath == "/removeFromPlaylist")
                {
                    ProcessRemoveFromPlaylist(request, response);
                }
                else if (request.Url.AbsolutePath == "/setCollection")
                {
                    ProcessSetCollection(request, response);
                }
                else if (request.Url.AbsolutePath == "/audioBgControl")
                {
                    ProcessAudioBgControl(request, response);
                }
                else if (request.Url.AbsolutePath == "/videoBgControl")
                {
                    ProcessVideoBgControl(request, response);
                }
                else if (request.Url.AbsolutePath == "/channelVolume")
                {
                    ProcessChannelVolume(request, response);
                }
                else if (request.Url.AbsolutePath == "/masterVolume")
                {
                    ProcessMasterVolume(request, response);
                }
                else if (request.Url.AbsolutePath == "/fullscreen")
                {
                    ProcessFullscreen(request, response);
                }
                else if (request.Url.AbsolutePath == "/addPlaylistWeb")
                {
                    // ProcessAddPlaylistWeb returns a UniTask that is not awaited here. Its own
                    // body has no await; the asynchronous part runs later inside a main-thread
                    // closure. So the method has finished writing its response before the finally
                    // block below closes it.
                    ProcessAddPlaylistWeb(request, response);
                }
                else
                {
                    SendNotFound(response);
                }
            }
            else
            {
                // Для OPTIONS запросов (preflight CORS)
                if (request.HttpMethod == "OPTIONS")
                {
                    response.AddHeader("Access-Control-Allow-Origin", "*");
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    response.AddHeader("Access-Control-Allow-Private-Network", "true");
                    // Preflight answers 204 with no body; the extra Allow-Private-Network header
                    // lets browsers that check private-network access send the follow-up request.
                    response.StatusCode = 204;
                    response.Close();
                }
                else
                {
                    SendMethodNotAllowed(response);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Request processing error: {ex}");
            // SendTextResponse catches its own write failures, so this call cannot throw out of
            // the catch block even when part of a response was already sent.
            SendInternalServerError(response, ex.Message);
        }
        finally
        {
            // The context is taken out of activeContexts before the response is closed, so
            // StopServer never aborts a response that is already being closed here.
            lock (activeContextsLock)
            {
                activeContexts.Remove(context);
            }
            response.Close();
        }
    }

    /// <summary>
    /// ContentLength64 must be set before the first write to OutputStream. It counts UTF-8 bytes,
    /// not characters, so Cyrillic text in the page takes two bytes per letter.
    /// </summary>
    private void SendHtmlPage(HttpListenerResponse response)
    {
        if (string.IsNullOrEmpty(htmlContent))
        {
            SendInternalServerError(response, "HTML content not loaded");
            return;
        }

        try
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(htmlContent);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentEncoding = System.Text.Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log("Sent HTML page");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send HTML: {ex}");
            SendInternalServerError(response, "Failed to send HTML");
        }
    }

    /// <summary>
    /// Same as SendHtmlPage, but for the order page. When index_order was missing, this holds the
    /// main page text.
    /// </summary>
    private void SendHtmlOrderPage(HttpListenerResponse response)
    {
        if (string.IsNullOrEmpty(htmlOrderContent))
        {
            SendInternalServerError(response, "Order HTML content not loaded");
            return;
        }

        try
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(htmlOrderContent);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentEncoding = System.Text.Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log("Sent ORDER HTML page");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send order HTML: {ex}");
            SendInternalServerError(response, "Failed to send order HTML");
        }
    }

    /// <summary>
    /// Converts ApplicationData.OrderDelay to a float with invariant culture, so a value held as
    /// text uses "." as the decimal separator whatever the system locale. Any conversion failure,
    /// null included, reports 0 seconds.
    /// </summary>
    private void ProcessGetOrderDelay(HttpListenerResponse response)
    {
        float seconds = 0f;
        try
        {
            seconds = Convert.ToSingle(ApplicationData.OrderDelay, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            seconds = 0f;
        }

        SendJsonResponse(response, new OrderDelayResponse { delaySeconds = seconds });
    }

    /// <summary>
    /// q defaults to empty, which returns everything. offset and limit fall back to 0 and 100 when
    /// missing or not integers. They are not clamped: a negative offset acts as 0 in Skip, and a
    /// negative limit gives an empty page from Take.
    /// </summary>
    private void ProcessSearchAllRequest(HttpListenerRequest request, HttpListenerResponse response)
    {
        string query = request.QueryString["q"] ?? "";

        int offset;
        offset = int.TryParse(request.QueryString["offset"], out int offsetVal) ? offsetVal : 0;

        int limit;
        limit = int.TryParse(request.QueryString["limit"], out int limitVal) ? limitVal : 100;

        List<(string Name, string Path, string Created)> results = SearchFilesAll(query, offset, limit);

        SendSearchResults(response, results);
    }

    /// <summary>
    /// Searches everything EnumerateAllTracksExceptFavourites returns. An empty or blank query
    /// returns the whole list, ignoring max; the paging overload trims it. Tokens are split on
    /// spaces only and folded to lower case; a track matches only if its name contains every token
    /// once diacritics are removed from both. Example: "beyoncé halo" keeps "Halo - Beyonce".
    /// Collection stops once max matches are found, which is offset + limit when called from the
    /// paging overload.
    /// </summary>
    private List<(string Name, string Path, string Created)> SearchFilesAll(string query, int max)
    {
        // весь список: текущая коллекция + все плейлисты, кроме "Избранных"
        List<(string Name, string Path, string Created)> all = EnumerateAllTracksExceptFavourites();

        if (string.IsNullOrWhiteSpace(query))
        {
            return all;
        }

        // токены запроса
        string[] queryWords = query
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim().ToLowerInvariant())
            .ToArray();

        // фильтр AND по всем токенам
        List<(string Name, string Path, string Created)> tracks = new();

        foreach ((string Name, string Path, string Created) item in all)
        {
            bool match = true;
            // A null Name is treated as an empty string, so it matches no non-empty token instead
            // of throwing.
            string lowerName = (item.Name ?? "").ToLowerInvariant();

            foreach (string token in queryWords)
            {
                // и здесь убираем диакритику токена
                if (!RemoveDiacritics(lowerName).ToLowerInvariant().Contains(RemoveDiacritics(token).ToLowerInvariant()))
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                tracks.Add(item);
                if (tracks.Count >= max) break;
            }
        }

        return tracks;
    }

    // Глобальный поиск: по всем трекам, кроме "Избранного", с пагинацией после фильтрации
    private List<(string Name, string Path, string Created)> SearchFilesAll(string query, int offset, int limit)
    {
        // получаем подходящие результаты до конца запрошенной страницы
        List<(string Name, string Path, string Created)> filtered = SearchFilesAll(query, offset + limit);
        // применяем offset и limit
        return filtered.Skip(offset).Take(limit).ToList();
    }
    /// <summary>
    /// Builds one flat list: the current collection first, then every global playlist except those
    /// named Favourites, Favourite or Избранное (case-insensitive). Duplicates are not removed, so
    /// a track in both the collection and a playlist appears twice. A playlist that throws while
    /// being read is skipped and the rest are still gathered.
    /// </summary>
    private List<(string Name, string Path, string Created)> EnumerateAllTracksExceptFavourites()
    {
        List<(string Name, string Path, string Created)> tracks = new();

        // 1. Текущая коллекция
        if (collectionController?._currentCollection.list != null)
        {
            // The ?. on collectionController makes the whole test false when the controller is
            // null, so the collection step is skipped instead of throwing.
            tracks.AddRange(collectionController._currentCollection.list);
        }

        // 2. Глобальные плейлисты, кроме тех что помечены как Избранные
        if (ApplicationData.globalKaraokeLists == null)
        {
            // With no global playlists, only the current collection is searched.
            return tracks;
        }

        foreach (SQL.Playlist pl in ApplicationData.globalKaraokeLists)
        {
            try
            {
                string plName = pl?.playlistInfo?.Name ?? "";
                if (plName.Equals("Favourites", StringComparison.OrdinalIgnoreCase) ||
                    plName.Equals("Favourite", StringComparison.OrdinalIgnoreCase) ||
                    plName.Equals("Избранное", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // пропускаем явные избранные
                }

                if (pl?.list == null)
                {
                    continue;
                }

                // list у SQL.Playlist — это кортежи (string Name, string Path, string Created)
                foreach ((string Name, string Path, string Created) item in pl.list)
                {
                    tracks.Add(item);
                }
            }
            catch
            {
                // на всякий — не валим всё из-за одного плейлиста
            }
        }

        return tracks;
    }

    /// <summary>
    /// Parses {"action": ...} using the request's declared encoding and runs the action on the main
    /// thread. The pool thread blocks on done until Update has run the closure, so unlike most POST
    /// routes the reply reflects the real outcome. The action is lowercased, so "PLAY" works. A
    /// null action throws inside the closure and is reported as "Failed to execute command". done
    /// is set in finally, so the wait is always released once the closure runs. The wait has no
    /// timeout, though, so the reply is only sent after a main-thread Update.
    /// </summary>
    private void ProcessControlPlayer(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                string requestBody = reader.ReadToEnd();
                PlayerControlCommand command = JsonUtility.FromJson<PlayerControlCommand>(requestBody);
                string error = null;
                ManualResetEventSlim done = new ManualResetEventSlim();

                // Execute the command on the main thread
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        try
                        {
                            switch (command.action.ToLower())
                            {
                                case "play":
                                    ApplicationData.playlistController.StartPlaylist();
                                    break;
                                case "pause":
                                    ApplicationData.KARAOKECONTROLLER.PlayPause(false);
                                    break;
                                case "stop":
                                    ApplicationData.KARAOKECONTROLLER.StopBtn(true, false);
                                    break;
                                case "stop_playlist":
                                    ApplicationData.playlistController.StopPlaylist(true);
                                    break;
                                case "next":
                                    ApplicationData.playlistController.NextTrack(true);
                                    break;
                                case "restart":
                                    ApplicationData.KARAOKECONTROLLER.RestartKFN();
                                    break;
                                default:
                                    // Unknown actions produce a JSON error with success false; the
                                    // HTTP status stays at its default of 200.
                                    error = "Unknown command: " + command.action;
                                    break;
                                  
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError($"Error executing player command: {ex}");
                            error = "Failed to execute command: " + ex.Message;
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                }

                // Send the response once the command has run
                done.Wait();
                if (error != null)
                {
                    SendErrorResponse(response, error);
                    return;
                }
                SendJsonResponse(response, new SimpleResponse { success = true });
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error processing player control: {ex}");
            SendErrorResponse(response, "Failed to execute command: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the karaoke controller directly on the pool thread, without the main-thread queue.
    /// When nothing is playing, a fixed title is returned instead of the label text.
    /// </summary>
    private void ProcessGetCurrentTrack(HttpListenerResponse response)
    {
        try
        {
            // Получаем информацию о текущем треке
            var currentTrack = new CurrentTrackResponse
            {
                trackName = ApplicationData.KARAOKECONTROLLER.isPlaying ? ApplicationData.KARAOKECONTROLLER.titleKaraoke.text : "Vocalize Karaoke",
                isPlaying = ApplicationData.KARAOKECONTROLLER.isPlaying
            };

            SendJsonResponse(response, currentTrack);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error getting current track: {ex}");
            SendErrorResponse(response, "Failed to get current track info");
        }
    }

    /// <summary>
    /// Same parameter handling as ProcessSearchAllRequest, but SearchFiles searches only the
    /// current collection.
    /// </summary>
    private void ProcessSearchRequest(HttpListenerRequest request, HttpListenerResponse response)
    {
        string query = request.QueryString["q"] ?? "";

        int offset;
        offset = int.TryParse(request.QueryString["offset"], out int offsetVal) ? offsetVal : 0;

        int limit;
        limit = int.TryParse(request.QueryString["limit"], out int limitVal) ? limitVal : 100;

        List<(string Name, string Path, string Created)> results = SearchFiles(query, offset, limit);

        SendSearchResults(response, results);
    }

    /// <summary>
    /// Only name and path of each playlist entry are sent; the tuple's third element is dropped.
    /// </summary>
    private void ProcessGetPlaylistRequest(HttpListenerResponse response)
    {
        try
        {
            List<TrackData> tracks = new();
            foreach ((string Name, string Path, string Teamname) in collectionController._allTracksPlaylist)
            {
                tracks.Add(new TrackData
                {
                    name = Name,
                    path = Path
                });
            }

            PlaylistResponse playlistResponse = new PlaylistResponse
            {
                success = true,
                playlist = tracks
            };

            SendJsonResponse(response, playlistResponse);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error processing playlist request: {ex}");
            SendErrorResponse(response, "Failed to get playlist");
        }
    }

    /// <summary>
    /// Matches on both name and path. The existence check runs here to choose the reply, but the
    /// removal itself is queued. The index is looked up again on the main thread because the list
    /// may have changed in between; if the entry is gone by then, RemoveAt(-1) throws and is
    /// ignored. Only the first matching entry is removed. Success is sent before the removal has
    /// happened.
    /// </summary>
    private void ProcessRemoveFromPlaylist(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                string requestBody = reader.ReadToEnd();
                TrackData data = JsonUtility.FromJson<TrackData>(requestBody);

                int index = collectionController._allTracksPlaylist.FindIndex(x => x.Name == data.name && x.Path == data.path);
                if (index >= 0)
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            try
                            {
                                collectionController._allTracksPlaylist.RemoveAt(collectionController._allTracksPlaylist.FindIndex(x => x.Name == data.name && x.Path == data.path));
                                collectionController._listViewPlaylist.Rebuild();
                            }
                            catch
                            {
                                // ignored
                            }

                        });
                    }

                    SendJsonResponse(response, new SimpleResponse { success = true });
                }
                else
                {
                    SendErrorResponse(response, "Item not found in playlist");
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error removing from playlist: {ex}");
            SendErrorResponse(response, "Failed to remove from playlist");
        }
    }

    /// <summary>
    /// No status code is set, so replies carry HttpListener's default 200, including
    /// SendErrorResponse's success-false bodies. JsonUtility serializes the public fields of
    /// [Serializable] classes, which is why every payload below is a small class.
    /// </summary>
    private void SendJsonResponse(HttpListenerResponse response, object data)
    {
        string json = JsonUtility.ToJson(data);
        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.ContentLength64 = buffer.Length;
        Stream output = response.OutputStream;
        output.Write(buffer, 0, buffer.Length);
    }

    private void SendErrorResponse(HttpListenerResponse response, string message)
    {
        SimpleResponse errorResponse = new SimpleResponse
        {
            success = false,
            error = message
        };
        SendJsonResponse(response, errorResponse);
    }

    /// <summary>
    /// Shared body shape for addToPlaylist, addToOrder and playNow, and the item type of search
    /// results. JSON keys must equal these field names because JsonUtility maps by name.
    /// </summary>
    [Serializable]
    private class FileData
    {
        public string name;
        public string path;
        public string created;
        public string teamName;
    }

    /// <summary>
    /// JsonUtility cannot serialize a bare list at the top level, so search results are wrapped in
    /// this object as "results".
    /// </summary>
    [Serializable]
    private class SearchResponse
    {
        public List<FileData> results;
    }

    [Serializable]
    public class OrderDelayResponse
    {
        public float delaySeconds;
    }
    /// <summary>
    /// Body of /controlPlayer, matched case-insensitively in ProcessControlPlayer.
    /// </summary>
    [Serializable]
    public class PlayerControlCommand
    {
        public string action; // "play", "pause", "stop", "next", "restart", "stop_playlist"
    }

    [Serializable]
    public class CurrentTrackResponse
    {
        public string trackName;

        public bool isPlaying;
    }

    /// <summary>
    /// Used both as the body of /removeFromPlaylist and as each item in the /getPlaylist reply.
    /// </summary>
    [Serializable]
    public class TrackData
    {
        public string name;
        public string path;
    }

    [Serializable]
    public class PlaylistResponse
    {
        public bool success;
        public List<TrackData> playlist;
    }

    /// <summary>
    /// Generic reply: success true on the normal path; on failure, success false with error holding
    /// the message.
    /// </summary>
    [Serializable]
    public class SimpleResponse
    {
        public bool success;
        public string error;
    }
    
    // ---------------------- DTO для новых эндпоинтов ----------------------

    [Serializable]
    public class SetCollectionRequest
    {
        public string name; // имя коллекции (например: "Tracks", "Favourites", имя из globalKaraokeLists)
        public string url;  // резерв, если появится логика по ссылке
    }

    /// <summary>
    /// Reply of /getCollections; the names are the values /setCollection accepts.
    /// </summary>
    [Serializable]
    public class CollectionListResponse
    {
        public bool success;
        public List<string> collections; // имена коллекций
    }

    /// <summary>
    /// Body of /audioBgControl, /videoBgControl and /masterVolume. value is always text and is
    /// parsed by each handler.
    /// </summary>
    [Serializable]
    public class ControlCommand
    {
        public string action; // для аудио/видео фоновых контролов: "stop","next","mute","mode","volume"
        public string value;  // для "mode" — int как строка; для "volume" — 0..100
    }

    /// <summary>
    /// Body of /channelVolume; both fields are integers, so the JSON must send numbers.
    /// </summary>
    [Serializable]
    public class ChannelVolumeCommand
    {
        public int channel; // 1..3
        public int value;   // 0..100
    }

    /// <summary>
    /// Reply of /getMediaStatus. Volumes are percentages truncated to int; a channel volume stays 0
    /// when that channel has no audio object.
    /// </summary>
    [Serializable]
    public class MediaStatusResponse
    {
        // Фоновые плееры
        public int  audioBgMode;   // AudioPhonePlayingMode
        public int  audioBgVolume; // 0..100
        public bool audioBgMute;
        public int  videoBgMode;   // VideoPhonePlayingMode
        public bool videoBgMute;

        // Ключевые каналы
        public int ch1Volume; // 0..100
        public int ch2Volume; // 0..100
        public int ch3Volume; // 0..100
    }

    /// <summary>
    /// Reply of /getHostInfo, filled from values captured in Start.
    /// </summary>
    [Serializable]
    public class HostInfoResponse
    {
        public string deviceId;
        public string machineName;
    }
    
    /// <summary>
    /// Targets that RepaintQR fills: the main-page QR, the order-page QR and the URL text.
    /// </summary>
    [SerializeField] private RawImage rawImageQR;
    [SerializeField] private RawImage rawImageQROrder;
    [SerializeField] private TextMeshProUGUI textUtl;

    /// <summary>
    /// Hidden by DisableQRCanvas on any accepted request or on Escape.
    /// </summary>
    [SerializeField] private Canvas QRCanvas;
    
    /// <summary>
    /// The only consumer of mainThreadActions. The whole queue is drained under the lock, so pool
    /// threads that want to enqueue wait until the batch finishes. Each action has its own
    /// try/catch, so one failing closure does not stop the rest. The lock is reentrant, so an
    /// action that enqueues another adds it to this same drain.
    /// </summary>
    private void Update()
    {
        // Process any queued actions on the main thread
        lock (actionQueueLock)
        {
            while (mainThreadActions.Count > 0)
            {
                Action action = mainThreadActions.Dequeue();
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error executing main thread action: {ex}");
                }
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            DisableQRCanvas();
        }
    }

    private void DisableQRCanvas()
    {
        if (QRCanvas != null)
        {
            QRCanvas.enabled = false;
        }
    }

    /// <summary>
    /// Replies "OK" before the add is even queued, so the client only learns the request was
    /// accepted. Failures in collectionController.AddToPlaylist are only logged.
    /// </summary>
    private void ProcessAddToPlaylist(HttpListenerRequest request, HttpListenerResponse response)
    {
        FileData data = ReadPostData<FileData>(request);
        Debug.Log("Adding to playlist: " + data.name);
        SendOk(response);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    collectionController.AddToPlaylist(data.name, data.path,data.created);
                    Debug.Log("Successfully added to playlist: " + data.name);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error adding to playlist: {ex}");
                }
            });
        }
    }
    [SerializeField] public Canvas QROrderCanvas;
    /// <summary>
    /// Same flow as ProcessAddToPlaylist, but passes teamName instead of created to AddToOrder.
    /// </summary>
    private void ProcessAddToOrder(HttpListenerRequest request, HttpListenerResponse response)
    {
        FileData data = ReadPostData<FileData>(request);

        Debug.Log("Adding to playlist: " + data.name);
        SendOk(response);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    collectionController.AddToOrder(data.name, data.path,data.teamName);
                    Debug.Log("Successfully added to playlist: " + data.name);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error adding to playlist: {ex}");
                }
            });
        }
    }

    /// <summary>
    /// Replies OK first, then starts playback of data.path on the next frame. The name is used only
    /// for logging.
    /// </summary>
    private void ProcessPlayNow(HttpListenerRequest request, HttpListenerResponse response)
    {
        FileData data = ReadPostData<FileData>(request);
        Debug.Log("Playing now: " + data.name);
        SendOk(response);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    ApplicationData.KARAOKECONTROLLER.StartKFN(data.path);
                    Debug.Log("Successfully started playing: " + data.name);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error starting playback: {ex}");
                }
            });
        }
    }
    /// <summary>
    /// Always decodes the body as UTF-8, whatever charset the request declares;
    /// ProcessControlPlayer and ProcessAddPlaylistWeb use request.ContentEncoding instead. Missing
    /// JSON fields keep their defaults.
    /// </summary>
    private T ReadPostData<T>(HttpListenerRequest request) where T : new()
    {
        using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            return JsonUtility.FromJson<T>(reader.ReadToEnd());
        }
    }

    /// <summary>
    /// Copies only name and path into each FileData, so created and teamName are absent from search
    /// replies. The reply is built in full before any header is set, which lets a serialization
    /// failure still become a clean 500.
    /// </summary>
    private void SendSearchResults(HttpListenerResponse response, List<(string Name, string Path, string Created)> results)
    {
        SearchResponse searchResponse = new SearchResponse { results = new List<FileData>() };

        foreach ((string Name, string Path, string Created) tuple in results)
        {
            searchResponse.results.Add(new FileData
            {
                name = tuple.Name,
                path = tuple.Path
            });
        }

        try
        {
            string json = JsonUtility.ToJson(searchResponse);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);

            response.ContentType = "application/json; charset=utf-8";
            response.ContentEncoding = System.Text.Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;

            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log($"Sent {results.Count} search results");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send search results: {ex}");
            SendInternalServerError(response, "Failed to send search results");
        }
    }

    /// <summary>
    /// Searches the current collection only. An empty query returns a copy of the whole list,
    /// ignoring max. Unlike SearchFilesAll, Name is not null-guarded here, so a null Name throws
    /// and the request ends as a 500 through ProcessRequest's catch.
    /// </summary>
    private List<(string Name, string Path, string Created)> SearchFiles(string query, int max)
    {
        // если нет запроса — отдаём всё
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<(string Name, string Path, string Created)>(collectionController._currentCollection.list);
        }

        // разбиваем запрос на отдельные слова
        // тут срезается нижний регистр
        string[] queryWords = query
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim().ToLower())
            .ToArray();

        List<(string Name, string Path, string Created)> tracks = new();

        foreach ((string Name, string Path, string Created) item in collectionController._currentCollection.list)
        {
            bool match = true;
            // ToLower uses the current culture; the invariant lowering after RemoveDiacritics
            // below is what the comparison actually relies on.
            string lowerName = item.Name.ToLower();

            foreach (string word in queryWords)
            {
                if (!RemoveDiacritics(lowerName).ToLowerInvariant().Contains(RemoveDiacritics(word.Trim()).ToLowerInvariant()))
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                tracks.Add(item);

                if (tracks.Count >= max)
                {
                    break;
                }
            }
        }

        return tracks;
    }

    // Поиск по текущей коллекции: токенизация по пробелам + пагинация (offset, limit)
    private List<(string Name, string Path, string Created)> SearchFiles(string query, int offset, int limit)
    {
        // получаем подходящие результаты до конца запрошенной страницы
        List<(string Name, string Path, string Created)> filtered = SearchFiles(query, offset + limit);
        // применяем offset и limit
        return filtered.Skip(offset).Take(limit).ToList();
    }
    /// <summary>
    /// Decomposes to FormD, drops combining marks (NonSpacingMark), then recomposes to FormC.
    /// Examples: "Beyoncé" becomes "Beyonce"; Cyrillic "ё" becomes "е" and "й" becomes "и", so a
    /// search for "ёлка" also finds "елка". Null or empty input is returned as is.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        string normalized = text.Normalize(NormalizationForm.FormD);
        StringBuilder sb = new StringBuilder();

        foreach (char c in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private void SendOk(HttpListenerResponse response)
    {
        SendTextResponse(response, 200, "OK");
    }

    private void SendNotFound(HttpListenerResponse response)
    {
        SendTextResponse(response, 404, "Not Found");
    }

    private void SendMethodNotAllowed(HttpListenerResponse response)
    {
        SendTextResponse(response, 405, "Method Not Allowed");
    }

    private void SendInternalServerError(HttpListenerResponse response, string message)
    {
        SendTextResponse(response, 500, "Internal Server Error: " + message);
    }

    /// <summary>
    /// Every plain-text reply goes through here. Write failures, such as a client that already
    /// disconnected or headers already sent, are logged and swallowed so callers never see them.
    /// ContentLength64 counts bytes: "Forbidden" is 9.
    /// </summary>
    private void SendTextResponse(HttpListenerResponse response, int statusCode, string text)
    {
        try
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentEncoding = System.Text.Encoding.UTF8; // Явное указание кодировки
            response.ContentLength64 = buffer.Length;
            response.StatusCode = statusCode;

            response.OutputStream.Write(buffer, 0, buffer.Length);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send error response: {ex}");
        }
    }

    /// <summary>
    /// StopServer tolerates repeated calls: after the first, isRunning is false, activeContexts is
    /// empty and listener and serverThread are null.
    /// </summary>
    private void OnDestroy()
    {
        StopServer();
    }

    private void OnApplicationQuit()
    {
        // Unity calls OnApplicationQuit before OnDestroy, so on exit shutdown starts here, and the
        // later StopServer call from OnDestroy finds nothing left to close.
        StopServer();

        if (listener != null)
        {
            try
            {
                listener.Close();
            }
            catch
            {
            }

            listener = null;
        }

        if (serverThread != null && serverThread.IsAlive)
        {
            try
            {
                serverThread.Abort();
            }
            catch
            {
            }

            serverThread = null;
        }
    }

    /// <summary>
    /// Replies success as soon as the switch is queued. The name is compared case-sensitively:
    /// "Tracks" loads the local collection, "Favourites" the favourite one, and any other string
    /// goes to UpdateViewFromExternalCollections. The closure has no try/catch of its own; Update's
    /// catch logs any failure.
    /// </summary>
    private void ProcessSetCollection(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            SetCollectionRequest data = ReadPostData<SetCollectionRequest>(request);
            string name = data.name;
            
            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    if (name == "Tracks")
                    {
                        ApplicationData.collectionController.LoadLocalCollection();
                    }
                    else if (name == "Favourites")
                    {
                        ApplicationData.collectionController.LoadFavouriteCollection();
                    }
                    else
                    {
                        ApplicationData.collectionController.UpdateViewFromExternalCollections(name);
                    }
                });
            }

            SendJsonResponse(response, new SimpleResponse { success = true });
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error setting collection: {ex}");
            SendErrorResponse(response, "Failed to switch collection");
        }
    }
    
    /// <summary>
    /// Always lists "Favourites" and "Tracks" first, then each global playlist name, matching the
    /// branches in ProcessSetCollection. Runs on the pool thread; if globalKaraokeLists is null,
    /// Select throws and the client gets the error reply.
    /// </summary>
    private void ProcessGetCollections(HttpListenerResponse response)
    {
        try
        {
            // Базовые: "Favourites" и "Tracks", плюс имена из globalKaraokeLists
            List<string> names = new List<string>();
            names.Add("Favourites");
            names.Add("Tracks");
            names.AddRange(ApplicationData.globalKaraokeLists.Select(c => c.playlistInfo.Name));

            CollectionListResponse resp = new CollectionListResponse
            {
                success = true,
                collections = names
            };

            SendJsonResponse(response, resp);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error getting collections: {ex}");
            SendErrorResponse(response, "Failed to get collections");
        }
    }

    /// <summary>
    /// Actions are compared case-sensitively; an unknown action is ignored but still answered with
    /// 200 OK, as are all the others, before they run. "mute" reads the mute button's "active"
    /// class on the main thread and sets the coffee toggle to match before calling the chooser.
    /// "volume" maps 0 to 100 onto 0 to 1, e.g. "75" gives 0.75 for both slider and source.
    /// Convert.ToInt32 returns 0 for a null value and throws for non-numeric text, which Update
    /// then logs.
    /// </summary>
    private void ProcessAudioBgControl(HttpListenerRequest request, HttpListenerResponse response)
    {
        ControlCommand data = ReadPostData<ControlCommand>(request);

        switch (data.action)
        {
            case "stop":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() => ApplicationData.audioSourceBackground.StopPlay());
                }
                break;

            case "next":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() => ApplicationData.audioSourceBackground.NextTrack());
                }
                break;

            case "mute":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        if (InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"))
                        {
                            ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = true;
                            ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
                        }
                        else
                        {
                            ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = false;
                            ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
                        }
                    });
                }
                break;

            case "mode":
                // The mode is parsed here on the pool thread; a non-numeric value means nothing is
                // queued.
                if (int.TryParse(data.value, out int mode))
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() => ApplicationData.audioSourceBackground.SetMode(mode));
                    }
                }
                break;

            case "volume":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        InitUIToolkit.Instance.audioPhoneSliderVolume.value = Convert.ToInt32(data.value) / 100f;
                        ApplicationData.audioSourceBackground.SetVolume(Convert.ToInt32(data.value) / 100f);
                    });
                }
                break;
        }

        SendOk(response);
    }

    /// <summary>
    /// Mirrors ProcessAudioBgControl for the background video. "mute" only sets the toggle, with no
    /// further call, and there is no "volume" case.
    /// </summary>
    private void ProcessVideoBgControl(HttpListenerRequest request, HttpListenerResponse response)
    {
        ControlCommand data = ReadPostData<ControlCommand>(request);

        switch (data.action)
        {
            case "stop":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() => ApplicationData.videoPlayerBackground.StopPlaylist());
                }
                break;

            case "next":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() => ApplicationData.videoPlayerBackground.PlayNext());
                }

                break;

            case "mute":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        if (InitUIToolkit.Instance.videophoneMuteBtn.ClassListContains("active"))
                        {
                            ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = true;
                        }
                        else
                        {
                            ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = false;
                        }
                    });
                }

                break;
            case "mode":
                if (int.TryParse(data.value, out int mode))
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() => ApplicationData.videoPlayerBackground.SetMode(mode));
                    }
                }

                break;
        }

        SendOk(response);
    }

    /// <summary>
    /// Replies OK before the volume change runs on the next frame.
    /// </summary>
    private void ProcessChannelVolume(HttpListenerRequest request, HttpListenerResponse response)
    {
        ChannelVolumeCommand data = ReadPostData<ChannelVolumeCommand>(request);
        SetChannelVolume(data.channel, data.value);
        SendOk(response);
    }

    /// <summary>
    /// value is text percent, e.g. "60" gives 0.6. The slider and ApplicationData.masterVolume are
    /// set first, then UpdateVolume, so the controller reads the new level. Non-numeric input
    /// changes nothing but still gets OK.
    /// </summary>
    private void ProcessMasterVolume(HttpListenerRequest request, HttpListenerResponse response)
    {
        ControlCommand data = ReadPostData<ControlCommand>(request);

        if (int.TryParse(data.value, out int value))
        {
            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    InitUIToolkit.Instance.MainVolume.value = value / 100f;
                    ApplicationData.masterVolume = value / 100f;
                    ApplicationData.KARAOKECONTROLLER.UpdateVolume();
                });
            }
        }

        SendOk(response);
    }

    /// <summary>
    /// channel is 1-based. Example: channel 2 with value 40 sets _allAudioObjects[1].volume and
    /// track2VolumeSlider to 0.4. A channel past the list's end only gets its slider updated, if it
    /// has one. Channel 0 gives index -1, which passes the count check; the indexer then throws,
    /// Update logs it, and the slider steps are skipped.
    /// </summary>
    private void SetChannelVolume(int channel, int value)
    {
        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > channel - 1)
                {
                    ApplicationData.KARAOKECONTROLLER._allAudioObjects[channel - 1].volume = value / 100f;
                }

                if (channel == 1)
                {
                    InitUIToolkit.Instance.track1VolumeSlider.value = value / 100f;
                }

                if (channel == 2)
                {
                    InitUIToolkit.Instance.track2VolumeSlider.value = value / 100f;
                }

                if (channel == 3)
                {
                    InitUIToolkit.Instance.track3VolumeSlider.value = value / 100f;
                }
            });
        }
    }

    /// <summary>
    /// Queues ApplicationData.secondScreen.ToggleSecondDisplay with the second-screen button and
    /// replies OK straight away.
    /// </summary>
    private void ProcessFullscreen(HttpListenerRequest request, HttpListenerResponse response)
    {
        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() => { SetAppFullscreen(); });
        }

        SendOk(response);
    }

    private async UniTask ProcessAddPlaylistWeb(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            string path = "";
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                string raw = reader.ReadToEnd(); // напр.: "url=https%3A%2F%2Fsheets.googleapis.com%2Fv4%2Fspreadsheets%2F..."
                Debug.Log("Получена ссылка для добавления коллекции (raw): " + raw);

                if (string.IsNullOrEmpty(raw))
                {
                    SendErrorResponse(response, "URL is empty");
                    return;
                }

                // поддерживаем form-urlencoded (url=...) и «голый» текст
                string urlEncoded = raw;
                // The prefix check ignores case, so "URL=" is stripped as well; any other form
                // field order is treated as part of the URL.
                if (urlEncoded.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                    urlEncoded = urlEncoded.Substring("url=".Length);

                // раскодируем, чтобы %3A %2F %3F %26 стали нормальными символами
                path = Uri.UnescapeDataString(urlEncoded);
            }

            Debug.Log("Добавление внешней коллекции по веб-ссылке: " + path);

            // отвечаем вебу сразу
            SendJsonResponse(response, new SimpleResponse { success = true });

            // весь Unity-код — на main thread
            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    // A local async function, so the awaits run on Unity's main thread; Forget
                    // starts it without awaiting.
                    async UniTaskVoid Run()
                    {
                        try
                        {
                            ApplicationData.StringInfo.text = "Загрузка веб-коллекции…";

                            karaokeList = new SQL.Playlist(path, "", "", "");
                            await karaokeList.LoginAndLoadDataAsync();

                            // An empty or null list stops here, before naming or registration, and
                            // leaves a message on screen.
                            if (karaokeList.list == null || karaokeList.list.Count == 0)
                            {
                                ApplicationData.StringInfo.text = "Не удалось загрузить список треков";
                                Debug.LogError("LoginAndLoadDataAsync вернул пустой список");
                                return;
                            }

                            // Имя плейлиста: если не пришло из логина — сделать из URL
                            if (string.IsNullOrWhiteSpace(karaokeList.playlistInfo.Name))
                            {
                                karaokeList.playlistInfo.Name = ExtractNameFromUrl(path);
                                Debug.Log("Имя плейлиста фолбэком из URL: '" + karaokeList.playlistInfo.Name + "'");
                            }
                            else
                            {
                                Debug.Log("Имя плейлиста после логина: '" + karaokeList.playlistInfo.Name + "'");
                            }

                            await karaokeList.InitializePlaylistAsync();
                            // The coroutine waits for the playlist's complete flag before
                            // registering it, because InitializePlaylistAsync returning does not
                            // by itself mean the flag is set.
                            StartCoroutine(WaitForLoading());
                        }
                        catch (Exception ex)
                        {
                            Debug.LogException(ex);
                            ApplicationData.StringInfo.text = "Ошибка при добавлении коллекции";
                        }
                    }

                    Run().Forget();
                });
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            try { SendErrorResponse(response, "Internal server error"); } catch { }
        }
    }

    // Для фолбэка
    private string ExtractNameFromUrl(string url)
    {
        try
        {
            Uri uri = new Uri(url);
            string lastSeg = uri.Segments.Last().Trim('/');
            if (string.IsNullOrWhiteSpace(lastSeg))
            {
                lastSeg = uri.Host;
            }

            string name = Path.GetFileNameWithoutExtension(lastSeg);
            return string.IsNullOrWhiteSpace(name) ? "WebPlaylist" : name;
        }
        catch
        {
            string name = Path.GetFileNameWithoutExtension(
                url.Replace('\\', '/').Split('/').LastOrDefault() ?? "");
            return string.IsNullOrWhiteSpace(name) ? "WebPlaylist" : name;
        }
    }

    /// <summary>
    /// Polls karaokeList.complete once per frame. A null list after completion is reported as a
    /// failure. A name already present in globalKaraokeLists (exact, case-sensitive) is rejected
    /// without adding. Otherwise the playlist is appended and the collection view refreshed, which
    /// also makes it visible to /getCollections and global search.
    /// </summary>
    private IEnumerator WaitForLoading()
    {
        while (!karaokeList.complete)
        {
            yield return null;
        }

        if (karaokeList.list == null)
        {
            ApplicationData.StringInfo.text = "Не удалось добавить коллекцию";
            Debug.Log("Не удалось добавить коллекцию");
            yield break;
        }

        Debug.Log("Подписка : " + karaokeList.playlistInfo.isOutDate);
        Debug.Log("Название коллекции: " + karaokeList.playlistInfo.Name);
        foreach (SQL.Playlist item in ApplicationData.globalKaraokeLists)
        {
            if (item.playlistInfo.Name == karaokeList.playlistInfo.Name)
            {
                ApplicationData.StringInfo.text = "База с названием " + karaokeList.playlistInfo.Name +" уже существует";
                yield break;
            }
        }

        ApplicationData.globalKaraokeLists.Add(karaokeList);
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
        ApplicationData.StringInfo.text = "Загрузка коллекции завершена!";
    }

    private void SetAppFullscreen()
    {
        ApplicationData.secondScreen.ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }
    
    //media status

    private void ProcessGetMediaStatus(HttpListenerResponse response)
    {
        // Reads player and UI state directly on the pool thread, with no try/catch, so any
        // exception surfaces as a 500 from ProcessRequest. Values are truncated, not rounded: a
        // volume of 0.755 is reported as 75.
        var resp = new MediaStatusResponse();
        
        // Фоновое аудио
        resp.audioBgMode   = ApplicationData.audioSourceBackground.GetAudioPhoneModePlaying();
        resp.audioBgVolume = (int)(ApplicationData.audioSourceBackground.GetVolume() * 100f);
        resp.audioBgMute   = InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active");

        // Фоновое видео
        resp.videoBgMode   = ApplicationData.videoPlayerBackground.GetVideoPhoneModePlaying();
        resp.videoBgMute   = InitUIToolkit.Instance.videophoneMuteBtn.ClassListContains("active");

        // Ключевые каналы
        if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0)
        {
            resp.ch1Volume = (int)(InitUIToolkit.Instance.track1VolumeSlider.value * 100f);
        }

        if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 1)
        {
            resp.ch2Volume = (int)(InitUIToolkit.Instance.track2VolumeSlider.value * 100f);
        }
        if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 2)
        {
            resp.ch3Volume = (int)(InitUIToolkit.Instance.track3VolumeSlider.value * 100f);
        }

        SendJsonResponse(response, resp);
    }

    private void ProcessGetHostInfo(HttpListenerResponse response)
    {
        // An empty device id gives 503 "Initializing" instead of a reply with missing fields.
        if (string.IsNullOrEmpty(_deviceId))
        {
            SendTextResponse(response, 503, "Initializing");
            return;
        }

        HostInfoResponse resp = new HostInfoResponse
        {
            deviceId = _deviceId,
            machineName = _machineName
        };
        SendJsonResponse(response, resp);
    }

    // === Общее состояние ===
    private HttpListener listener;
    /// <summary>
    /// The thread running Listen; StopServer joins it, then aborts it if needed.
    /// </summary>
    private Thread serverThread;
    private string htmlContent;
    private string htmlOrderContent;
    /// <summary>
    /// Read by the Listen and pool threads and written by the main thread. Cleared first in
    /// StopServer so both loops and new requests stop early.
    /// </summary>
    private bool isRunning;
    /// <summary>
    /// In-flight contexts, so StopServer can abort them. Every access goes through
    /// activeContextsLock.
    /// </summary>
    private readonly List<HttpListenerContext> activeContexts = new List<HttpListenerContext>();
    private readonly object activeContextsLock = new object();
    [SerializeField] private CollectionController collectionController;
    /// <summary>
    /// Work for the main thread, filled by pool threads and drained by Update. Every access goes
    /// through actionQueueLock.
    /// </summary>
    private Queue<Action> mainThreadActions = new Queue<Action>();

    private string _deviceId;
    private string _machineName;

    private object actionQueueLock = new object();
    
    [SerializeField]private NetworkDropdownFiller networkDropdownFiller; // выбран в верхнем Dropdown
    
    /// <summary>
    /// Offset of the bound port from `port`, set by StartServer and used by RepaintQR.
    /// </summary>
    public int current = 0;
    /// <summary>
    /// Order matters. Clearing isRunning makes new requests return at once. Aborting active
    /// responses drops their connections. Closing the listener unblocks GetContext so Listen can
    /// leave its loop. The thread then gets 500 ms to exit before Abort. listener and serverThread
    /// are nulled in finally blocks even if closing fails, so a second call skips them.
    /// </summary>
    private void StopServer()
    {
        isRunning = false;

        lock (activeContextsLock)
        {
            foreach (HttpListenerContext context in activeContexts)
            {
                try
                {
                    context.Response.Abort();
                }
                catch
                {
                    // Игнорируем ошибки закрытия
                }
            }

            activeContexts.Clear();
        }

        if (listener != null)
        {
            try
            {
                if (listener.IsListening)
                {
                    listener.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error stopping listener: {ex}");
            }
            finally
            {
                listener = null;
            }
        }

        if (serverThread != null && serverThread.IsAlive)
        {
            try
            {
                if (!serverThread.Join(500))
                {
                    serverThread.Abort();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error stopping server thread: {ex}");
            }
            finally
            {
                serverThread = null;
            }
        }

        Debug.Log("Server stopped");
    }
    /// <summary>
    /// Playlist being loaded by ProcessAddPlaylistWeb; WaitForLoading reads it until it is
    /// registered.
    /// </summary>
    private SQL.Playlist karaokeList;
}
