using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using Xunit;

namespace Vocalise.Tests
{
    public class PlaylistTests
    {
        private static CollectionController Collections => ApplicationData.collectionController;

        /// <summary>
        /// Includes inactive objects. Single fails if the line is missing or if two objects share
        /// the name.
        /// </summary>
        private static TextMeshProUGUI NextTrackLine(Vocalise.Player.SceneBuilder scene)
            => scene.Get<PlaylistController>().GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "nextTrackNameTXT");

        [Fact]
        public void PlaylistRunsThroughSkippingAMissingFile()
        {
            string dir = TestScene.TempDir();
            string first = TestTracks.Kfn(Path.Combine(dir, "first.kfn"), 1f);
            string second = TestTracks.Kfn(Path.Combine(dir, "second.kfn"), 1f);
            using (var scene = TestScene.Start(firstStart: false))
            {
                ApplicationData.playlistDelay = 200;
                ApplicationData.showNextTrackTittle = true;
                Collections.AddToPlaylist("first", first, null);
                Collections.AddToPlaylist("missing", Path.Combine(dir, "missing.kfn"), null);
                Collections.AddToPlaylist("second", second, null);
                ApplicationData.playlistController.StartPlaylist();
                // The first audio object marks the first track as started. One more frame lets the
                // next-track line refresh.
                TestScene.Until(() => ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0);
                TestScene.Frames(1);
                Assert.StartsWith("Следующий трек: missing; через 0:0", NextTrackLine(scene).text);

                var messages = new List<string>();
                // A dialog stays open over several frames, so texts are collected every frame and
                // kept once each. The same text shown twice is also kept once.
                TestScene.Until(() =>
                {
                    messages.AddRange(TestScene.Dialogs().Select(d => d.messageText.text).Where(m => !messages.Contains(m)));
                    return !ApplicationData.playPlaylist;
                });

                // Order matters: the missing-file message comes before the empty-playlist one.
                Assert.Equal(new[] { $"Файл {Path.Combine(dir, "missing.kfn")} не найден", "Плейлист пуст!" }, messages);
                Assert.Empty(Collections._allTracksPlaylist);
                Assert.False(InitUIToolkit.Instance.playlistStartBtn.ClassListContains("active"));
                Assert.Equal("", NextTrackLine(scene).text);
            }
        }

        [Fact]
        public void PlaylistEmptiedDuringThePauseIsFinished()
        {
            string dir = TestScene.TempDir();
            string first = TestTracks.Kfn(Path.Combine(dir, "first.kfn"), 1f);
            string second = TestTracks.Kfn(Path.Combine(dir, "second.kfn"), 1f);
            using (TestScene.Start(firstStart: false))
            {
                // The long pause between tracks leaves time to remove the second track while it is
                // still pending.
                ApplicationData.playlistDelay = 1000;
                Collections.AddToPlaylist("first", first, null);
                Collections.AddToPlaylist("second", second, null);
                ApplicationData.playlistController.StartPlaylist();
                TestScene.Until(() => ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0);
                // Playback stopping means the first track has ended. During the pause the title
                // already names the next track.
                TestScene.Until(() => !ApplicationData.KARAOKECONTROLLER.isPlaying);
                Assert.Equal("second", ApplicationData.tittleKaraoke.text);

                Collections.RemoveTrackFromPlaylist("second", second, 0);
                TestScene.Until(() => !ApplicationData.playPlaylist);
                TestScene.Frames(1);
                Assert.Equal("Плейлист закончился!", TestScene.Dialogs().Single().messageText.text);
                Assert.False(ApplicationData.KARAOKECONTROLLER.isPlaying);
            }
        }
    }
}
