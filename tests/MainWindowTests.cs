using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Button = UnityEngine.UIElements.Button;

namespace Vocalise.Tests
{
    public class MainWindowTests
    {
        private static InitUIToolkit Window => InitUIToolkit.Instance;
        private static KARAOKECONTROLLER Player => ApplicationData.KARAOKECONTROLLER;

        // Треки, брошенные на окно, в локальной коллекции; поиск оставляет в списке только их.
        private static List<string> DropTracks(params string[] names)
        {
            // A random 8-character token in every file name lets the search field hide all other
            // tracks in the local collection.
            string token = "t" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = TestScene.TempDir();
            // 5 s tracks, so a started track is still playing when checked.
            var paths = names.Select(n => TestTracks.Kfn(Path.Combine(dir, $"{token} {n}.kfn"), 5f)).ToList();
            TestScene.Seconds(0.3f);
            NKStudio.UDragAndDrop.Drop(paths);
            Window.searchField.value = token;
            return paths;
        }

        [Fact]
        public void CollectionListStartsATrackOnDoubleClickOrClickAsSet()
        {
            using (TestScene.Start())
            {
                var paths = DropTracks("one", "two");
                // One click only selects. ClickItem(0, 2) is a double click, which starts the
                // track.
                Window.collectionList.ClickItem(0);
                Assert.False(Player.isPlaying);
                Window.collectionList.ClickItem(0, 2);
                Assert.True(Player.isPlaying);
                Player.StopBtn(false, false);

                // With doubleClickStartTracks off, one click starts the track. The title comes
                // from the track's own data, not from its file name.
                ApplicationData.doubleClickStartTracks = false;
                Window.collectionList.ClickItem(1);
                Assert.True(Player.isPlaying);
                Assert.Equal("Band - Song", Player.titleKaraoke.text);
                // Выбор строки кодом (Tab) трек не запускает
                TestScene.Until(() => Player._allAudioObjects.Count > 0);
                var song = Player._allAudioObjects[0];
                // Tab from the playlist selects row 0 in the collection. That must not start a new
                // track, so the same audio object stays.
                Window.playlistList.Focus();
                Press(KeyCode.Tab);
                Assert.Equal(0, Window.collectionList.selectedIndex);
                Assert.Same(song, Player._allAudioObjects.FirstOrDefault());
                ApplicationData.doubleClickStartTracks = true;
            }
        }

        [Fact]
        public void SearchFieldFiltersTheCollectionIgnoringCaseAndAccents()
        {
            using (TestScene.Start())
            {
                var paths = DropTracks("Alpha Song", "Beta Tune", "Åland Sóng");
                string token = Window.searchField.value;
                Assert.Equal(3, Rows(Window.collectionList).Count);
                Window.searchField.value = token + " song";
                // Each word must match: the token plus "song" keeps "Alpha Song" and "Åland Sóng"
                // but not "Beta Tune".
                Assert.Equal(new[] { Path.GetFileName(paths[0]), Path.GetFileName(paths[2]) }, Rows(Window.collectionList));
                Window.searchField.value = "ALAND " + token.ToUpper() + " song";
                // Case and accents are ignored, so "ALAND" finds "Åland".
                Assert.Equal(new[] { Path.GetFileName(paths[2]) }, Rows(Window.collectionList));

                TestScene.Until(() => Window.collectionsMenu.Q<Button>("Favourites") != null);
                Window.collectionsMenu.Q<Button>("Favourites").Click();
                // The search text stays applied when switching collections. Favourites holds none
                // of these tracks, and Tracks is still filtered on return.
                Assert.Empty(Rows(Window.collectionList));
                Window.collectionsMenu.Q<Button>("Tracks").Click();
                Assert.Equal(new[] { Path.GetFileName(paths[2]) }, Rows(Window.collectionList));
            }
        }

        private static List<string> Rows(ListView list)
            => Enumerable.Range(0, list.itemsSource.Count).Select(i => ((Label)list.GetRootElementForIndex(i)).text).ToList();

        [Fact]
        public void CollectionsMenuSwitchesCollectionsAndOpensTheAddForm()
        {
            using (TestScene.Start())
            {
                TestScene.Until(() => Window.collectionsMenu.Q<Button>("Favourites") != null);
                Window.collectionsMenu.Q<Button>("Favourites").Click();
                Assert.Equal("Favourites", ApplicationData.collectionController._currentCollection.playlistInfo.Name);
                Window.collectionsMenu.Q<Button>("Tracks").Click();
                Assert.Equal("Tracks", ApplicationData.collectionController._currentCollection.playlistInfo.Name);

                Window.collectionsMenu.Q<Button>("Добавить FTP").Click();
                TestScene.Frames(1);
                var form = Object.FindObjectsByType<AddExtCollectionFromPrefab>(FindObjectsSortMode.None).Single();
                var parts = form.GetComponentsInChildren<Component>(true);
                // The FTP form has the SFTP toggle on, the folder button hidden and the URL:port
                // label.
                Assert.True(parts.OfType<UnityEngine.UI.Toggle>().Single(t => t.name == "sftpToggle").isOn);
                Assert.False(parts.OfType<UnityEngine.UI.Button>().Single(b => b.name == "folderBtn").gameObject.activeSelf);
                Assert.Equal("URL:port:", parts.OfType<TextMeshProUGUI>().Single(t => t.name == "urlTMProTextTittle").text);

                Window.collectionsMenu.Q<Button>("Добавить из папки").Click();
                TestScene.Frames(1);
                form = Object.FindObjectsByType<AddExtCollectionFromPrefab>(FindObjectsSortMode.None).Single();
                Assert.False(form.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "loginTmpro").gameObject.activeSelf);
                Assert.Equal("Путь:", form.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "urlTMProTextTittle").text);

                // Escape closes the add form.
                Input.Press(KeyCode.Escape);
                TestScene.Frames(1);
                Assert.Empty(Object.FindObjectsByType<AddExtCollectionFromPrefab>(FindObjectsSortMode.None));
            }
        }

        [Fact]
        public void ButtonsAndSlidersReachTheirControllers()
        {
            string dir = TestScene.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "music.mp3"), TestTracks.Mp3(5f));
            // The music folder is set, so the break music has a file to play when its sound is
            // turned on.
            using (var scene = TestScene.Start(settings: () => PlayerPrefs.SetString("audioPhoneFolder", dir)))
            {
                Window.playlistStartBtn.Click();
                TestScene.Frames(1);
                Assert.Equal("Плейлист пуст!", TestScene.Dialogs().Single().messageText.text);

                var qr = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(c => c.name == "QRCanvas");
                Assert.False(qr.enabled);
                Window.remoteBtn.Click();
                Assert.True(qr.enabled);

                // Звук роликов и музыки: при старте выключен и отмечен, щелчок включает, следующий выключает
                var muteButtons = new (Button, System.Func<bool>)[]
                {
                    (Window.videophoneMuteBtn, () => ApplicationData.videoPhoneAudioToggle),
                    (Window.audiophoneMuteBtn, () => ApplicationData.audioPhoneCoffeeBreakeToggle),
                };
                // Each button carries the "active" class exactly while its sound is off, starting
                // off.
                foreach (var (button, soundOn) in muteButtons)
                {
                    Assert.True(button.ClassListContains("active"));
                    button.Click();
                    Assert.True(soundOn());
                    Assert.False(button.ClassListContains("active"));
                    button.Click();
                    Assert.False(soundOn());
                    Assert.True(button.ClassListContains("active"));
                }

                Window.MainVolume.value = 0.5f;
                Assert.Equal(0.5f, ApplicationData.masterVolume);
                Window.audioPhoneSliderVolume.value = 0.3f;
                Assert.Equal(0.3f, ApplicationData.audioSourceBackground.GetVolume());
                // ApplicationData is reached statically, so the master volume is put back for
                // later tests.
                ApplicationData.masterVolume = 1f;
            }
        }

        [Fact]
        public void HotkeysFollowTheFocusBetweenCollectionAndPlaylist()
        {
            using (TestScene.Start())
            {
                var paths = DropTracks("first", "second");
                // Added in reverse, so the playlist reads second, first.
                ApplicationData.collectionController.AddToPlaylist("second.kfn", paths[1], null);
                ApplicationData.collectionController.AddToPlaylist("first.kfn", paths[0], null);

                // The first Tab focuses the collection, selects row 0 and marks the list with the
                // "focus" class.
                Press(KeyCode.Tab);
                Assert.Same(Window.collectionList, Window.root.focusController.focusedElement);
                Assert.Equal(0, Window.collectionList.selectedIndex);
                Assert.True(Window.collectionList.ClassListContains("focus"));

                Press(KeyCode.Return);
                Assert.True(Player.isPlaying);
                Player.StopBtn(false, false);

                Press(KeyCode.Tab);
                Assert.Same(Window.playlistList, Window.root.focusController.focusedElement);
                Assert.False(Window.collectionList.ClassListContains("focus"));

                // Delete acts on the focused playlist. It removes row 0 (second) and leaves first.
                Press(KeyCode.Delete);
                Assert.Equal(new[] { paths[0] }, ApplicationData.collectionController._allTracksPlaylist.Select(t => t.Path));

                Window.playlistList.selectedIndex = 0;
                // Return in the playlist starts the track and takes it off the playlist.
                Press(KeyCode.Return);
                Assert.True(Player.isPlaying);
                Assert.Empty(ApplicationData.collectionController._allTracksPlaylist);
            }
        }

        [Fact]
        public void InsertAndFAddTheSelectedTrackToThePlaylistAndFavourites()
        {
            string name;
            using (TestScene.Start())
            {
                var paths = DropTracks("kept");
                name = Path.GetFileName(paths[0]);
                Window.collectionList.ClickItem(0);
                Press(KeyCode.Insert);
                Assert.Equal(new[] { name }, Rows(Window.playlistList));
                Press(KeyCode.F);
                Assert.Equal($"{name} добавлен в избранное", ApplicationData.StringInfo.text);
                // The favourite must be written before the restart reads the database.
                TestScene.WhenDatabaseIdle();
            }
            using (TestScene.Start(firstStart: false))
            {
                TestScene.Until(() => Window.collectionsMenu.Q<Button>("Favourites") != null);
                Window.collectionsMenu.Q<Button>("Favourites").Click();
                Assert.Contains(name, Rows(Window.collectionList));
            }
        }

        /// <summary>
        /// The key is held for two frames, so it is seen as down before it is released.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.Press(key);
            TestScene.Frames(2);
            Input.Release(key);
        }

        [Fact]
        public void HotkeyRowRecordsACombinationAndEscapeCancels()
        {
            using (var scene = TestScene.Start())
            {
                var hotkeys = scene.Get<HotkeyManager>();
                var rows = hotkeys.GetComponentsInChildren<Transform>(true).Where(t => t.name == "HotkeyRow").ToList();
                // Rows are listed in this order. Each row holds the action's label and then its
                // keys.
                Assert.Equal(new[] { "StartTrack", "Collection/Playlist", "DeleteFromPlaylist", "AddToPlaylist", "AddToFavourites" }, rows.Select(r => r.GetComponentsInChildren<TextMeshProUGUI>()[0].text));
                var keys = rows[0].GetComponentsInChildren<TextMeshProUGUI>()[1];
                Assert.Equal("Return", keys.text);

                // The row's button starts recording. The combination is shown while keys are held
                // and saved as primary plus alternate once released.
                rows[0].GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal("Нажмите клавишу или комбинацию...", scene.Get<StringInfo>().GetComponentInChildren<UnityEngine.UI.Text>().text);
                Input.Press(KeyCode.LeftControl);
                TestScene.Frames(1);
                Input.Press(KeyCode.R);
                TestScene.Frames(1);
                Assert.Equal("LeftControl + R", keys.text);
                Input.Release(KeyCode.LeftControl, KeyCode.R);
                TestScene.Frames(1);
                Assert.Equal((KeyCode.LeftControl, KeyCode.R), (hotkeys.hotkeys[0].primaryKey, hotkeys.hotkeys[0].alternateKey));
                Assert.Equal("Успешно", ApplicationData.StringInfo.text);

                // Комбинация срабатывает, когда держат первую клавишу и нажимают вторую, но не наоборот
                DropTracks("combo");
                Window.collectionList.ClickItem(0);
                // R held first and then LeftControl must not trigger the action. Only LeftControl
                // held and then R does.
                Input.Press(KeyCode.R);
                TestScene.Frames(1);
                Press(KeyCode.LeftControl);
                Input.Release(KeyCode.R);
                Assert.False(Player.isPlaying);
                Input.Press(KeyCode.LeftControl);
                TestScene.Frames(1);
                Press(KeyCode.R);
                Input.Release(KeyCode.LeftControl);
                Assert.True(Player.isPlaying);

                // Escape cancels recording, so the following F5 is not taken, and the row keeps
                // its Tab key.
                rows[1].GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
                Press(KeyCode.Escape);
                Press(KeyCode.F5);
                Assert.Equal(KeyCode.Tab, hotkeys.hotkeys[1].primaryKey);
            }
        }
    }
}
