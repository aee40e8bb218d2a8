using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Vocalise.Tests
{
    public class PlayLogAndUpdateTests
    {
        /// <summary>
        /// One log file per month, named by year and month.
        /// </summary>
        private static string LogPath => Path.Combine(Application.persistentDataPath, "PlayLogs", $"playlog_{DateTime.Now:yyyy-MM}.json");

        // Журнал пишется в фоне: пока файл не дописан, его нет.
        private static PlayLog ReadLog()
        {
            // A file still being written can fail to read or to parse. Null then keeps the waiting
            // condition false.
            try
            {
                return JsonUtility.FromJson<PlayLog>(File.ReadAllText(LogPath));
            }
            catch (Exception e) when (e is IOException || e is ArgumentException)
            {
                return null;
            }
        }

        [Fact]
        public void PlayLogKeepsEachPlayAndRefusesAnEmptyOne()
        {
            using (TestScene.Start())
            {
                // Deleted first so the counts start from zero.
                File.Delete(LogPath);
                PlayLogManager.Instance.IncrementPlayCount("Song A", "/music/a.kfn");
                TestScene.Until(() => ReadLog()?.tracks.Count == 1);
                PlayLogManager.Instance.IncrementPlayCount("Song B", "/music/b.kfn");
                TestScene.Until(() => ReadLog()?.tracks.Count == 2);

                using (var warnings = new LogCapture(LogType.Warning))
                {
                    // An empty name is warned about and not recorded. Half a second gives a
                    // background write time to show up if it happened.
                    PlayLogManager.Instance.IncrementPlayCount("", "/music/c.kfn");
                    Assert.Contains("Track name or path is null or empty!", warnings.Messages);
                }
                TestScene.Seconds(0.5f);
                var log = ReadLog();
                Assert.Equal(new[] { "Song A", "Song B" }, log.tracks.Select(t => t.trackName));
                Assert.Equal(new[] { "/music/a.kfn", "/music/b.kfn" }, log.tracks.Select(t => t.trackPath));
                Assert.Equal(ApplicationData.CurrentVersion, log.appVersion);
                Assert.Equal(SystemInfo.deviceUniqueIdentifier, log.deviceId);
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), log.logDate);
            }
        }

        [Fact]
        public void FailedUploadAtStartKeepsTheLog()
        {
            // The first run leaves a log behind for the next start to send.
            using (TestScene.Start())
            {
                File.Delete(LogPath);
                PlayLogManager.Instance.IncrementPlayCount("Song A", "/music/a.kfn");
                TestScene.Until(() => ReadLog()?.tracks.Count == 1);
            }
            string before = File.ReadAllText(LogPath);

            // Capture starts before the scene so warnings from startup are caught.
            using (var warnings = new LogCapture(LogType.Warning))
            using (TestScene.Start(firstStart: false))
            {
                // With the send failing, the log file must stay as it was.
                TestScene.Until(() => warnings.Messages.Any(w => w.StartsWith("Failed to send log")));
            }
            Assert.Equal(before, File.ReadAllText(LogPath));
        }

        [Fact]
        public void UnreachableUpdateCheckShowsItsFailure()
        {
            using (var scene = TestScene.Start(firstStart: false, checkUpdates: true))
            {
                // With no reachable update server, the check ends in a dialog titled "Обновление"
                // and the updater's buttons stay disabled.
                TestScene.Until(() => TestScene.Dialogs().Any(d => d.titleText.text == "Обновление"));

                var dialog = TestScene.Dialogs().Single(d => d.titleText.text == "Обновление");
                Assert.StartsWith("Не удалось проверить обновления: ", dialog.messageText.text);
                Assert.DoesNotContain(scene.Get<GameUpdater>().GetComponentsInChildren<Button>(true), b => b.interactable);
            }
        }
    }
}
