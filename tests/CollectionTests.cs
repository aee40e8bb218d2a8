using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renci.SshNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vocalise.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace Vocalise.Tests
{
    public class CollectionTests
    {
        private static CollectionController Collections => ApplicationData.collectionController;

        /// <summary>
        /// Inactive children are included. Single fails on a missing or duplicated name.
        /// </summary>
        private static T Part<T>(GameObject form, string name) where T : Component
            => form.GetComponentsInChildren<T>(true).Single(c => c.name == name);

        // Форма добавления коллекции, как её открывает меню.
        private static GameObject OpenForm(SceneBuilder scene, string url, string name, string login = "", string password = "")
        {
            // Parented under CommandLine, as the menu does.
            var form = Object.Instantiate(scene.Prefab("addCollectionPrefab"), scene.Get<CommandLine>().transform);
            Part<TMP_InputField>(form, "urlTmpro").text = url;
            Part<TMP_InputField>(form, "nameTmpro").text = name;
            Part<TMP_InputField>(form, "loginTmpro").text = login;
            Part<TMP_InputField>(form, "passwordTmpro").text = password;
            return form;
        }

        private static void Send(GameObject form, string expectedStatus = "Загрузка коллекции завершена!")
        {
            // Until ends only on this exact status text. Any other status, an error for example,
            // keeps it waiting.
            TestScene.WhenDatabaseIdle();
            Part<Button>(form, "SendBtn").onClick.Invoke();
            TestScene.Until(() => ApplicationData.StringInfo.text == expectedStatus);
        }

        /// <summary>
        /// Null when no collection has the name. Throws if two collections share it.
        /// </summary>
        private static SQL.Playlist Collection(string name) => ApplicationData.globalKaraokeLists.SingleOrDefault(p => p.playlistInfo.Name == name);

        // Новый старт программы: коллекция снова загружена из базы.
        private static SQL.Playlist AfterRestart(string name)
        {
            // firstStart: false keeps the existing database, so the collection must be reloaded
            // from storage rather than found in memory.
            using (TestScene.Start(firstStart: false))
            {
                TestScene.Until(() => Collection(name) != null);
                return Collection(name);
            }
        }

        [Fact]
        public void FolderCollectionFromTheFolderButtonPersists()
        {
            string dir = TestScene.TempDir();
            TestScene.Touch(Path.Combine(dir, "a.kfn"));
            TestScene.Touch(Path.Combine(dir, "sub", "b.kfn"));
            TestScene.Touch(Path.Combine(dir, "c.mp3"));
            using (var scene = TestScene.Start())
            {
                var form = OpenForm(scene, "", "");
                // The folder button takes its path from standard input here: one line holding the
                // directory.
                Console.SetIn(new StringReader(dir + "\n"));
                Part<Button>(form, "folderBtn").onClick.Invoke();
                TestScene.Until(() => Part<TMP_InputField>(form, "urlTmpro").text == dir);
                // The name defaults to the folder's last path segment.
                Assert.Equal(Path.GetFileName(dir), Part<TMP_InputField>(form, "nameTmpro").text);

                Send(form);
                TestScene.Frames(1);
                // Unity defers Destroy to the end of the frame, so the closed form is checked one
                // frame later.
                Assert.True(form == null);
            }

            var collection = AfterRestart(Path.GetFileName(dir));
            // Only .kfn files are kept, subfolders included. The mp3 is left out.
            Assert.Equal(new[] { "a.kfn", "b.kfn" }, collection.list.Select(t => t.name).OrderBy(n => n));
            Assert.Contains(collection.list, t => t.path == Path.Combine(dir, "sub", "b.kfn"));
        }

        [Fact]
        public async System.Threading.Tasks.Task WebCollectionPersistsWithItsSubscriptionDate()
        {
            string dir = TestScene.TempDir();
            TestScene.Touch(Path.Combine(dir, "Artist - Song.kfn"));
            TestScene.Touch(Path.Combine(dir, "more", "Other.kfn"));
            int port = TestScene.FreePort();
            await using var server = new StandInServer(dir, Path.Combine(dir, "uploads"), dir, null, 0, port);
            await server.StartAsync();

            // Unique names and ports keep runs from matching each other's collections.
            string refused = "Refused " + Guid.NewGuid().ToString("N");
            using (var scene = TestScene.Start())
            {
                // No server listens on this second free port, so authorisation fails. After the
                // restart that collection must be absent.
                Part<Button>(OpenForm(scene, $"http://127.0.0.1:{TestScene.FreePort()}/login", refused), "SendBtn").onClick.Invoke();
                TestScene.Until(() => ApplicationData.StringInfo.text.StartsWith("Ошибка авторизации"));
                Send(OpenForm(scene, $"http://127.0.0.1:{port}/login", "", "user", "secret"));
            }

            var collection = AfterRestart(Path.GetFileName(dir));
            Assert.Null(Collection(refused));
            // Type 1 for this web collection. The SFTP collection below gets 2.
            Assert.Equal(1, collection.playlistInfo.Type);
            Assert.True(collection.playlistInfo.isOutDate);
            // Paths are relative to the served folder and use forward slashes, also in subfolders.
            Assert.Equal(new[] { "Artist - Song.kfn", "more/Other.kfn" }, collection.list.Select(t => t.path).OrderBy(p => p));
            // Each track keeps a creation time in yyyy-MM-dd HH:mm:ss form.
            Assert.All(collection.list, t => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", t.created));
        }

        [Fact]
        public void SftpCollectionPersistsWithItsRemoteFiles()
        {
            string folder = "/tracks/" + Guid.NewGuid().ToString("N");
            using (var sftp = new SftpClient("127.0.0.1", 2222, "vocalise", "voc@lise"))
            {
                sftp.Connect();
                sftp.CreateDirectory(folder);
                sftp.UploadFile(new MemoryStream(new byte[] { 1 }), folder + "/one.kfn");
                sftp.UploadFile(new MemoryStream(new byte[] { 2 }), folder + "/two.kfn");
            }

            string name = "SFTP " + Guid.NewGuid().ToString("N");
            using (var scene = TestScene.Start())
            {
                var form = OpenForm(scene, "127.0.0.1:2222", name, "vocalise", "voc@lise");
                // The form is switched to remote mode before sending, as the FTP menu entry does.
                form.GetComponent<AddExtCollectionFromPrefab>().SetupForFTP();
                Send(form);
            }

            var collection = AfterRestart(name);
            Assert.Equal(2, collection.playlistInfo.Type);
            // The stored path carries login, password, host and port, with ✪ between login and
            // password and between host and port.
            Assert.Contains(collection.list, t => t.name == "one.kfn" && t.path == $"sftp://vocalise✪voc@lise@127.0.0.1✪2222{folder}/one.kfn");
            Assert.Contains(collection.list, t => t.name == "two.kfn");
        }

        [Fact]
        public void EmptyCollectionPersistsAndATakenNameIsRefused()
        {
            string name = "Empty " + Guid.NewGuid().ToString("N");
            string dir = TestScene.TempDir();
            TestScene.Touch(Path.Combine(dir, "a.kfn"));
            using (var scene = TestScene.Start())
            {
                Send(OpenForm(scene, "", name));
                // The second form reuses the name with a folder holding a.kfn. It must be refused
                // with this exact text.
                Send(OpenForm(scene, dir, name), $"База с названием {name}уже существует");
            }

            // After the refusal the first collection is still empty, so the refused folder's
            // tracks were not merged into it.
            Assert.Empty(AfterRestart(name).list);
        }

        [Fact]
        public void SwitchingCollectionsAndFavouritesShowTheirTracks()
        {
            string name = "Switch " + Guid.NewGuid().ToString("N");
            string dir = TestScene.TempDir();
            string track = TestScene.Touch(Path.Combine(dir, "Song.kfn"));
            using (var scene = TestScene.Start())
            {
                Send(OpenForm(scene, dir, name));
                Collections.UpdateViewFromExternalCollections(name);
                Assert.Same(Collection(name), Collections._currentCollection);
                var row = InitUIToolkit.Instance.collectionList.GetRootElementForIndex(0);
                // Row data is (path, name, index, null).
                Assert.Equal((track, "Song.kfn", 0, (string)null), row.userData);

                Collections.AddTrackToFavourite("Song.kfn", track, row);
                Collections.LoadLocalCollection();
                // Adding to favourites does not copy the track into the local collection.
                Assert.DoesNotContain(Collections._currentCollection.list, t => t.path == track);
            }

            using (TestScene.Start(firstStart: false))
            {
                TestScene.Until(() => Collection(name) != null);
                Collections.LoadFavouriteCollection();
                Assert.Contains(Collections._currentCollection.list, t => t.path == track);
                // After a restart the favourite is stored, and the list view shows every favourite
                // row.
                Assert.Equal(Collections._currentCollection.list.Count, InitUIToolkit.Instance.collectionList.itemsSource.Count);
            }
        }

        [Fact]
        public void DroppedKfnFilesAndFoldersJoinTheLocalCollection()
        {
            string dir = TestScene.TempDir();
            string single = TestScene.Touch(Path.Combine(dir, "single.kfn"));
            string inFolder = TestScene.Touch(Path.Combine(dir, "folder", "deep", "inner.kfn"));
            string music = TestScene.Touch(Path.Combine(dir, "music.mp3"));
            using (TestScene.Start())
            {
                TestScene.Seconds(0.3f);
                // A dropped folder is searched recursively. Non-.kfn files are ignored.
                NKStudio.UDragAndDrop.Drop(new System.Collections.Generic.List<string> { single, Path.Combine(dir, "folder"), music });
                Collections.LoadLocalCollection();
                Assert.Contains(Collections._currentCollection.list, t => t.path == single);
                Assert.Contains(Collections._currentCollection.list, t => t.path == inFolder);
                Assert.DoesNotContain(Collections._currentCollection.list, t => t.path == music);
                // The database write lags behind the in-memory list, so it is polled.
                TestScene.Until(() => TestScene.Sql(() => SQL.PlaylistStatic.GetTracksAsync("Tracks")).Any(t => t.path == inFolder));
            }
        }

        [Fact]
        public void PlaylistAddsOrdersRemovesByIndexAndShows()
        {
            using (TestScene.Start())
            {
                Collections.AddToPlaylist("One", "/a/one.kfn", null);
                Collections.AddToOrder("Two", "/a/two.kfn", "Team Rocket");
                Collections.AddToPlaylist("Three", "/a/three.kfn", null);

                // Removal is by index 0, with the name and path given as well.
                Collections.RemoveTrackFromPlaylist("One", "/a/one.kfn", 0);

                // Stored entries are (name, path, third value). AddToPlaylist leaves the third
                // value null, and AddToOrder sets it.
                Assert.Equal(new[] { ("Two", "/a/two.kfn", "Team Rocket"), ("Three", "/a/three.kfn", (string)null) }, Collections._allTracksPlaylist);
                var list = InitUIToolkit.Instance.playlistList;
                // View rows use another order: (path, name, index, third value).
                Assert.Equal(("/a/two.kfn", "Two", 0, "Team Rocket"), list.GetRootElementForIndex(0).userData);
                Assert.Equal(("/a/three.kfn", "Three", 1, (string)null), list.GetRootElementForIndex(1).userData);
            }
        }
    }
}
