using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vocalise.Player;
using Xunit;

namespace Vocalise.Tests
{
    public class WebRemoteTests
    {
        private static readonly HttpClient Client = new HttpClient();
        private static FileServer Server => ApplicationData.WebServer;
        private static CollectionController Collections => ApplicationData.collectionController;

        /// <summary>
        /// This includes inactive children. Single throws unless exactly one component has that
        /// name.
        /// </summary>
        private static T Part<T>(Component owner, string name) where T : Component
            => owner.GetComponentsInChildren<T>(true).Single(c => c.name == name);

        // Запрос к веб-пульту на 127.0.0.1; кадры идут, пока ответ не придёт и пульт не выполнит действие.
        private static (int code, string body) Send(string route, object json = null, string method = null, string origin = null)
        {
            // The port is the base port plus the server's offset. When 8080 is busy, the offset is
            // 1, so requests go to 8081.
            var request = new HttpRequestMessage(new HttpMethod(method ?? (json == null ? "GET" : "POST")), $"http://127.0.0.1:{Server.port + Server.current}{route}");
            if (origin != null) request.Headers.Add("Origin", origin);
            // A string body is sent unchanged rather than serialized again, which lets a test send
            // a form-encoded or empty body. The content type stays application/json either way.
            if (json != null) request.Content = new StringContent(json as string ?? JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
            var task = Client.SendAsync(request);
            TestScene.Until(() => task.IsCompleted);
            TestScene.Frames(2);
            // Result is read only after the task has completed, so it does not block the frame
            // loop.
            return ((int)task.Result.StatusCode, task.Result.Content.ReadAsStringAsync().Result);
        }

        private static JsonElement Json(string route, object json = null) => JsonDocument.Parse(Send(route, json).body).RootElement;

        // Трек в локальной коллекции под уникальным названием.
        private static (string name, string path) DropTrack()
        {
            // Eight hex characters keep the track name unique across runs, so searches match only
            // this track.
            string name = "web" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), name + ".kfn"), 5f);
            TestScene.Seconds(0.3f);
            NKStudio.UDragAndDrop.Drop(new System.Collections.Generic.List<string> { path });
            // Returns the file name with its extension together with the full path on disk.
            return (name + ".kfn", path);
        }

        [Fact]
        public void PagesOptionsUnknownRoutesAndMethods()
        {
            using (TestScene.Start(firstStart: false))
            {
                var (code, page) = Send("/");
                Assert.Equal(200, code);
                Assert.Contains("/addToPlaylist", page);
                Assert.Equal(page, Send("/order").body);
                Assert.Equal(204, Send("/", method: "OPTIONS").code);
                Assert.Equal((404, "Not Found"), Send("/nothing"));
                Assert.Equal((405, "Method Not Allowed"), Send("/", method: "DELETE"));
                var host = Json("/getHostInfo");
                Assert.Equal(SystemInfo.deviceUniqueIdentifier, host.GetProperty("deviceId").GetString());
            }
        }

        [Fact]
        public void SearchFindsTheCurrentCollectionWithPagingAndAllCollections()
        {
            string dir = TestScene.TempDir();
            string token = "x" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The file exists before the scene starts and is only reachable after its folder is
            // added as a collection below.
            TestScene.Touch(Path.Combine(dir, $"{token} folder song.kfn"));
            using (var scene = TestScene.Start(firstStart: false))
            {
                var (name, path) = DropTrack();
                // The first 8 characters ("web" plus 5 hex digits) in upper case check that search
                // matches prefixes and ignores case.
                var found = Json($"/search?q={name.Substring(0, 8).ToUpper()}&offset=0&limit=5").GetProperty("results");
                Assert.Equal(path, found.EnumerateArray().Single().GetProperty("path").GetString());
                // With a single match, offset 1 skips it and the page is empty.
                Assert.Equal(0, Json($"/search?q={name}&offset=1&limit=5").GetProperty("results").GetArrayLength());

                var form = UnityEngine.Object.Instantiate(scene.Prefab("addCollectionPrefab"), scene.Get<CommandLine>().transform);
                form.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "urlTmpro").text = dir;
                form.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "nameTmpro").text = token;
                form.GetComponentsInChildren<Button>(true).Single(b => b.name == "SendBtn").onClick.Invoke();
                TestScene.Until(() => ApplicationData.globalKaraokeLists.Any(p => p.playlistInfo.Name == token));

                // The new collection is not current yet, so /search misses the file while
                // /searchAll finds it.
                Assert.Equal(0, Json($"/search?q={token}").GetProperty("results").GetArrayLength());
                Assert.Equal(1, Json($"/searchAll?q={token}").GetProperty("results").GetArrayLength());
                Assert.Contains(token, Json("/getCollections").GetProperty("collections").EnumerateArray().Select(c => c.GetString()));
                Assert.True(Json("/setCollection", new { name = token }).GetProperty("success").GetBoolean());
                Assert.Equal(1, Json($"/search?q={token}").GetProperty("results").GetArrayLength());
                // Switches back so the current collection ends on Favourites.
                Send("/setCollection", new { name = "Favourites" });
                Assert.Equal("Favourites", Collections._currentCollection.playlistInfo.Name);
            }
        }

        [Fact]
        public void PlaylistAndOrdersAreAddedListedAndRemoved()
        {
            using (TestScene.Start(firstStart: false))
            {
                // A request whose Origin is another site is refused.
                Assert.Equal(403, Send("/addToPlaylist", new { name = "Zero", path = "/m/zero.kfn", created = "" }, origin: "http://example.com").code);
                // An Origin equal to the remote's own address is accepted.
                Assert.Equal(200, Send("/addToPlaylist", new { name = "One", path = "/m/one.kfn", created = "" }, origin: $"http://127.0.0.1:{Server.port + Server.current}").code);
                Send("/addToOrder", new { name = "Two", path = "/m/two.kfn", teamName = "Команда" });
                // Playlist additions carry a null team name, while orders carry the team.
                Assert.Equal(new[] { ("One", "/m/one.kfn", (string)null), ("Two", "/m/two.kfn", "Команда") }, Collections._allTracksPlaylist);
                var list = Json("/getPlaylist").GetProperty("playlist").EnumerateArray().Select(t => t.GetProperty("name").GetString());
                Assert.Equal(new[] { "One", "Two" }, list);

                Assert.True(Json("/removeFromPlaylist", new { name = "One", path = "/m/one.kfn" }).GetProperty("success").GetBoolean());
                // The track is already gone, so a second removal reports failure.
                Assert.False(Json("/removeFromPlaylist", new { name = "One", path = "/m/one.kfn" }).GetProperty("success").GetBoolean());
                Assert.Equal(new[] { "Two" }, Collections._allTracksPlaylist.Select(t => t.Name));
                // The on-screen playlist mirrors the collection's list.
                Assert.Equal(Collections._allTracksPlaylist.Count, InitUIToolkit.Instance.playlistList.itemsSource.Count);

                ApplicationData.OrderDelay = 45;
                Assert.Equal(45f, Json("/getOrderDelay").GetProperty("delaySeconds").GetSingle());
            }
        }

        [Fact]
        public void PlayNowAndPlayerControlsReachThePlayer()
        {
            using (TestScene.Start(firstStart: false))
            {
                var (name, path) = DropTrack();
                Send("/playNow", new { name, path });
                TestScene.Until(() => ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0);
                var current = Json("/getCurrentTrack");
                Assert.Equal(("Band - Song", true), (current.GetProperty("trackName").GetString(), current.GetProperty("isPlaying").GetBoolean()));

                // Pause toggles, so the second pause resumes playback.
                Send("/controlPlayer", new { action = "pause" });
                Assert.True(ApplicationData.KARAOKECONTROLLER.isPaused);
                Send("/controlPlayer", new { action = "pause" });
                // Playback runs for half a second so that restart visibly rewinds the time to near
                // zero.
                TestScene.Seconds(0.5f);
                Send("/controlPlayer", new { action = "restart" });
                Assert.True(ApplicationData.KARAOKECONTROLLER._allAudioObjects[0].time < 0.1f);
                Send("/controlPlayer", new { action = "stop" });
                Assert.False(ApplicationData.KARAOKECONTROLLER.isPlaying);

                // A track is queued first, because play and next work on the playlist.
                Collections.AddToPlaylist(name, path, null);
                Send("/controlPlayer", new { action = "play" });
                Assert.True(ApplicationData.playPlaylist);
                Send("/controlPlayer", new { action = "stop_playlist" });
                Assert.False(ApplicationData.playPlaylist);
                Collections.AddToPlaylist(name, path, null);
                Send("/controlPlayer", new { action = "next" });
                // Next takes the only queued track and starts it, leaving the playlist empty.
                Assert.Empty(Collections._allTracksPlaylist);
                Assert.True(ApplicationData.KARAOKECONTROLLER.isPlaying);
            }
        }

        [Fact]
        public void MediaControlsVolumesAndFullScreenReachTheirControllers()
        {
            string music = TestScene.TempDir();
            File.WriteAllBytes(Path.Combine(music, "m.mp3"), TestTracks.Mp3(5f));
            using (TestScene.Start(firstStart: false, settings: () => PlayerPrefs.SetString("audioPhoneFolder", music)))
            {
                Send("/audioBgControl", new { action = "mute", value = "" });
                Send("/audioBgControl", new { action = "mode", value = "2" });
                Send("/audioBgControl", new { action = "volume", value = "30" });
                Send("/videoBgControl", new { action = "mode", value = "1" });
                var status = Json("/getMediaStatus");
                Assert.Equal((2, 30, false, 1), (status.GetProperty("audioBgMode").GetInt32(), status.GetProperty("audioBgVolume").GetInt32(),
                    status.GetProperty("audioBgMute").GetBoolean(), status.GetProperty("videoBgMode").GetInt32()));
                Assert.True(ApplicationData.audioPhoneCoffeeBreakeToggle);
                // Percent values become slider fractions: 30 gives 0.3.
                Assert.Equal(0.3f, InitUIToolkit.Instance.audioPhoneSliderVolume.value);

                Send("/videoBgControl", new { action = "mute", value = "" });
                Assert.True(ApplicationData.videoPhoneAudioToggle);
                Send("/audioBgControl", new { action = "stop", value = "" });
                Assert.False(ApplicationData.audioSourceBackground.GetComponentsInChildren<AudioSource>(true).Single(a => a.name == "audioSource").isPlaying);

                var (name, path) = DropTrack();
                ApplicationData.KARAOKECONTROLLER.StartKFN(path);
                TestScene.Until(() => ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0);
                // Channel 2 maps to index 1 of the audio objects, and 40 gives a volume of 0.4.
                Send("/channelVolume", new { channel = 2, value = 40 });
                Assert.Equal(0.4f, InitUIToolkit.Instance.track2VolumeSlider.value);
                Assert.Equal(0.4f, ApplicationData.KARAOKECONTROLLER._allAudioObjects[1].volume);
                Assert.Equal(40, Json("/getMediaStatus").GetProperty("ch2Volume").GetInt32());
                // 50 gives 0.5 on the master value, the main slider and the first channel.
                Send("/masterVolume", new { action = "volume", value = "50" });
                Assert.Equal(0.5f, ApplicationData.masterVolume);
                Assert.Equal(0.5f, InitUIToolkit.Instance.MainVolume.value);
                Assert.Equal(0.5f, ApplicationData.KARAOKECONTROLLER._allAudioObjects[0].volume);

                Send("/fullscreen", "");
                Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
                // The master volume is static and outlives the scene, so it is reset to 1.
                ApplicationData.masterVolume = 1f;
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task WebCollectionIsAddedByItsAddress()
        {
            string dir = TestScene.TempDir();
            TestScene.Touch(Path.Combine(dir, "Remote.kfn"));
            int port = TestScene.FreePort();
            await using var stand = new StandInServer(dir, Path.Combine(dir, "uploads"), dir, null, 0, port);
            await stand.StartAsync();
            using (TestScene.Start(firstStart: false))
            {
                // The address is sent as a form-encoded url field, so it is escaped.
                Send("/addPlaylistWeb", $"url={Uri.EscapeDataString($"http://127.0.0.1:{port}/login")}");
                TestScene.Until(() => ApplicationData.globalKaraokeLists.Any(p => p.playlistInfo.Name == Path.GetFileName(dir)));
                Assert.Equal("Remote.kfn", ApplicationData.globalKaraokeLists.Single(p => p.playlistInfo.Name == Path.GetFileName(dir)).list.Single().path);
            }
        }

        [Fact]
        public void QrCodesShowThePagesOfTheChosenInterface()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                var server = scene.Get<FileServer>();
                var dropdown = Part<TMP_Dropdown>(scene.Get<NetworkDropdownFiller>(), "networkChooseDdTMP");
                // The dropdown should list exactly the interfaces that are up and have a
                // non-loopback IPv4 address.
                var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)))
                    .ToList();
                Assert.Equal(nics.Count, dropdown.options.Count);
                string ip = scene.Get<NetworkDropdownFiller>().GetSelectedIPv4();
                Assert.Contains(ip, dropdown.options[dropdown.value].text);
                // The chosen interface is remembered by its id in PlayerPrefs, and its first IPv4
                // address must be the one shown.
                Assert.Equal(nics.First(n => n.Id == PlayerPrefs.GetString("NetworkDropdownFiller.SelectedNicId")).GetIPProperties().UnicastAddresses
                    .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString(), ip);

                string address = $"http://{ip}:{server.port + server.current}/";
                Assert.Equal(address, Part<TextMeshProUGUI>(server, "textUtl").text);
                Assert.NotNull(Part<RawImage>(server, "rawImageQR").texture);
                Assert.NotNull(Part<RawImage>(server, "rawImageQROrder").texture);

                // The address text is cleared, so the assertion below only passes if a dropdown
                // change rewrites it.
                Part<TextMeshProUGUI>(server, "textUtl").text = "";
                dropdown.onValueChanged.Invoke(dropdown.value);
                Assert.Equal(address, Part<TextMeshProUGUI>(server, "textUtl").text);
            }
        }

        [Fact]
        public void ServerTakesTheNextPortWhen8080IsTaken()
        {
            // Occupying 8080 on all addresses forces the server onto the next port.
            var taken = new TcpListener(IPAddress.Any, 8080);
            taken.Start();
            try
            {
                using (TestScene.Start(firstStart: false))
                {
                    Assert.Equal(1, Server.current);
                    Assert.EndsWith(":8081/", Part<TextMeshProUGUI>(Server, "textUtl").text);
                    Assert.Equal(200, Send("/").code);
                }
            }
            finally
            {
                // The listener is stopped even if an assertion fails, so 8080 is released for
                // later tests.
                taken.Stop();
            }
        }
    }
}
