using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renci.SshNet;
using TMPro;
using UnityEngine;
using Xunit;

namespace Vocalise.Tests
{
    public class PlayerTests
    {
        private static KARAOKECONTROLLER Player => ApplicationData.KARAOKECONTROLLER;
        private static string Line1 => ApplicationData.tmp1KaraokeLine.text;
        private static string Line2 => ApplicationData.tmp2KaraokeLine.text;

        /// <summary>
        /// Expected TMP rich text: a colour tag with the RGBA hex of the colour.
        /// </summary>
        private static string Paint(string text, Color color) => $"<color=#{ColorUtility.ToHtmlStringRGBA(color)}>{text}</color>";
        private static string Past(string text) => Paint(text, ApplicationData.colorPast);
        private static string Future(string text) => Paint(text, ApplicationData.colorFuture);

        private static T Widget<T>(Component owner, string name) where T : Component
            => owner.GetComponentsInChildren<T>(true).Single(c => c.name == name);

        /// <summary>
        /// Loading runs over several frames; the track is ready once its audio objects exist.
        /// </summary>
        private static void Play(string path)
        {
            Player.StartKFN(path);
            TestScene.Until(() => Player._allAudioObjects.Count > 0);
        }

        // Кадры, пока время трека не дойдёт до t.
        private static void PlayTo(float t) => TestScene.Until(() => Player._allAudioObjects[0].time >= t);

        [Fact]
        public void TrackPlaysToItsEndWithLinesAndColoursAtTheirTimes()
        {
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "song.kfn"));
            using (var scene = TestScene.Start())
            {
                // Deleted so the log holds only this test's plays.
                File.Delete(Path.Combine(Application.persistentDataPath, "PlayLogs", $"playlog_{DateTime.Now:yyyy-MM}.json"));
                // Трек, звук которого не загрузился, в журнал не попадает
                string silent = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "silent.kfn"), songIni: "[General]\nTitle=Silent\nSource=1,I,missing.mp3\n");
                Player.StartKFN(silent);
                TestScene.Until(() => TestScene.Dialogs().Any(d => d.messageText.text.StartsWith("Не удалось загрузить звук трека")));
                var score = scene.Get<ScoreKarManager>();
                // Mode 2 draws a score when the song ends.
                Widget<TMP_Dropdown>(score, "modeDropdown").value = 2;
                Play(path);

                Assert.True(Player.isPlaying);
                Assert.Equal("Band - Song", Player.titleKaraoke.text);
                Assert.Equal(2, Player._allAudioObjects.Count);
                PlayTo(0.1f);
                // Before the first line the countdown shows.
                Assert.Equal("1", ApplicationData.textCountdown.text);
                Assert.Equal(Future("Hello world"), Line1);
                // The next line waits in colorNext until it becomes current.
                Assert.Equal(Paint("Second line", ApplicationData.colorNext), Line2);

                PlayTo(0.75f);
                Assert.Equal(Past("Hello ") + Future("world"), Line1);
                Assert.Equal("", ApplicationData.textCountdown.text);
                // Remaining time is shown as m:ss.
                Assert.Equal("0:01", Player.timeRemaning);

                PlayTo(1.25f);
                Assert.Equal(Past("Sec") + Future("ond line"), Line1);
                // With the last line current there is no next line.
                Assert.Equal("", Line2);

                // At the end the lines are cleared, the audio objects removed and a score shown.
                // The played path is logged, the failed track is not.
                TestScene.Until(() => !Player.isPlaying);
                Assert.Equal("", Line1);
                Assert.Empty(Player._allAudioObjects);
                Assert.Matches(@"^\d+ балл(а|ов)?$", Widget<TextMeshProUGUI>(score, "scoreContainer").text);
                var log = Path.Combine(Application.persistentDataPath, "PlayLogs", $"playlog_{DateTime.Now:yyyy-MM}.json");
                TestScene.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("Band - Song"));
                Assert.Contains(path, File.ReadAllText(log));
                Assert.DoesNotContain(silent, File.ReadAllText(log));
            }
        }

        [Fact]
        public void SongAndBreakShowWhatTheSettingsSay()
        {
            string dir = TestScene.TempDir();
            string path = TestTracks.Kfn(Path.Combine(dir, "song.kfn"), 1f);
            string video = TestTracks.Mp4(Path.Combine(dir, "song.mp4"), 1f);
            using (var scene = TestScene.Start())
            {
                // These settings are static and outlive the scene, so they are switched back at
                // the end.
                ApplicationData.videoFromKFNPlaying = ApplicationData.hideTittle = true;
                ApplicationData.logoToggle = ApplicationData.marqueeCoffeeBreakeToggle = true;
                ApplicationData.logoCoffeeBreakeToggle = ApplicationData.marqueeToggle = false;
                var logo = Widget<UnityEngine.UI.Image>(Player, "logoImage");
                var marquee = Widget<CanvasGroup>(Player, "marqueeContainer");
                var lyricsBackground = UnityEngine.Object.FindObjectsByType<CanvasGroup>(FindObjectsSortMode.None).Single(c => c.name == "DarkBackground");
                var kfnVideo = Widget<UnityEngine.Video.VideoPlayer>(Player, "videoPlayerKFN");
                Play(path);

                // During the song: logo shown, marquee hidden, lyrics background shown and title
                // hidden. The video next to the track plays.
                Assert.Equal((Color.white, 0f, 1f), (logo.color, marquee.alpha, lyricsBackground.alpha));
                Assert.Equal(0f, Player.panelTitle.GetComponent<CanvasGroup>().alpha);
                Assert.True(kfnVideo.isPlaying);
                Assert.Equal(video, kfnVideo.url);

                TestScene.Until(() => !Player.isPlaying);
                // In the break after the song it is the other way round.
                Assert.Equal((Color.clear, 1f, 0f), (logo.color, marquee.alpha, lyricsBackground.alpha));
                Assert.False(kfnVideo.isPlaying);
                ApplicationData.videoFromKFNPlaying = ApplicationData.hideTittle = ApplicationData.logoToggle = ApplicationData.marqueeCoffeeBreakeToggle = false;
            }
        }

        [Fact]
        public void PauseHoldsTheTimeThenStopAndRestart()
        {
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "song.kfn"));
            using (TestScene.Start())
            {
                Play(path);
                PlayTo(0.5f);
                // The same call pauses and then resumes.
                Player.PlayPause(false);
                float held = Player._allAudioObjects[0].time;
                // While paused the track time must not move.
                TestScene.Seconds(0.5f);
                Assert.True(Player.isPaused);
                Assert.False(Player.isPlaying);
                Assert.Equal(held, Player._allAudioObjects[0].time);

                Player.PlayPause(false);
                TestScene.Seconds(0.2f);
                Assert.True(Player._allAudioObjects[0].time > held);

                Player.RestartKFN();
                Assert.True(Player._allAudioObjects[0].time < 0.1f);

                Player.StopBtn(true, false);
                Assert.False(Player.isPlaying);
                Assert.Empty(Player._allAudioObjects);
                Assert.Equal("", Line1);
            }
        }

        [Fact]
        public void HighlightModesFillBySyllableByCharacterOrAsATicker()
        {
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "song.kfn"));
            using (TestScene.Start())
            {
                Play(path);
                PlayTo(0.8f);
                Assert.Equal(Past("Hello ") + Future("world"), Line1);

                // A changed mode takes effect through UpdateKaraokeMode and shows after a frame.
                // This mode fills "Hello" without the space that follows it.
                ApplicationData.astPaintMode = true;
                Player.UpdateKaraokeMode();
                TestScene.Frames(1);
                Assert.Equal(Past("Hello") + Future(" world"), Line1);

                ApplicationData.astPaintMode = false;
                // Ticker mode empties the first row and writes into tmp3KaraokeLine, keeping only
                // the tail of the sung part, at the current font size.
                ApplicationData.useTickerMode = true;
                ApplicationData.fontSize = 77;
                Player.UpdateKaraokeMode();
                TestScene.Frames(1);
                Assert.Equal("", Line1);
                var ticker = Player.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "tmp3KaraokeLine");
                Assert.Equal(Past("lo ") + Future("world"), ticker.text);
                Assert.Equal(77, ticker.fontSize);
                ApplicationData.useTickerMode = false;
            }
        }

        [Fact]
        public void AllTextEffectsAndUpperCaseAreShownWhenAskedFor()
        {
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "song.kfn"));
            using (TestScene.Start())
            {
                ApplicationData.findAllTabs = true;
                ApplicationData.upperCase = true;
                Play(path);
                PlayTo(0.35f);
                Assert.Equal(Past("ZWEI") + Future("TE"), Line1);
                Assert.Equal(Paint("HELLO WORLD", ApplicationData.colorNext), Line2);
                ApplicationData.findAllTabs = false;
                ApplicationData.upperCase = false;
            }
        }

        [Fact]
        public void EncryptedTrackIsDecryptedWithItsKey()
        {
            // A 16-byte key: 7, 14, … 112.
            var key = Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray();
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "secret.kfn"), key: key);
            using (TestScene.Start())
            {
                Play(path);
                PlayTo(0.75f);
                Assert.Equal("Band - Song", Player.titleKaraoke.text);
                Assert.Equal(Past("Hello ") + Future("world"), Line1);
                // The decrypted audio is about 2 s long, checked to one decimal place.
                Assert.Equal(2f, Player._allAudioObjects[0].clip.length, 1);
            }
        }

        [Theory]
        [InlineData(500)]
        [InlineData(-500)]
        public void KaraokeDelayStartsTheMusicLaterOrFurtherIn(int delay)
        {
            string path = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "song.kfn"));
            using (TestScene.Start())
            {
                // A positive delay holds the music at 0 for 0.3 s. A negative one of 500 ms starts
                // 0.5 s in, so about 0.8 s after 0.3 s.
                ApplicationData.karaokeDelay = delay;
                Play(path);
                TestScene.Seconds(0.3f);
                float t = Player._allAudioObjects[0].time;
                if (delay > 0) Assert.Equal(0f, t);
                else Assert.InRange(t, 0.75f, 0.85f);
                // Reset since the setting is static.
                ApplicationData.karaokeDelay = -1;
            }
        }

        [Fact]
        public void AnotherTrackOrStopCancelsTheSftpDownloadASongEndDoesNotAndTheNextStartClearsItsFolder()
        {
            string dir = TestScene.TempDir();
            // A fresh name per run keeps files on the SFTP server from clashing.
            string remote = "/tracks/big-" + Guid.NewGuid().ToString("N") + ".kfn";
            using var sftp = new SftpClient("127.0.0.1", 2222, "vocalise", "voc@lise");
            sftp.Connect();
            sftp.UploadFile(File.OpenRead(TestTracks.Kfn(Path.Combine(dir, "big.kfn"), 1000f)), remote);
            string other = TestTracks.Kfn(Path.Combine(dir, "other.kfn"), songIni: TestTracks.SongIni.Replace("Title=Song", "Title=Other"));
            string downloads = Path.Combine(Application.persistentDataPath, "TempSFTPDownloads");
            using (TestScene.Start())
            using (var exceptions = new LogCapture(LogType.Exception))
            {
                // The SFTP track address in the form StartKFN takes.
                string track = $"sftp://vocalise✪voc@lise@127.0.0.1✪2222{remote}";
                foreach (bool stop in new[] { true, false })
                {
                    Player.StartKFN(track);
                    // The file appearing in the download folder means the download is under way.
                    TestScene.Until(() => File.Exists(Path.Combine(downloads, Path.GetFileName(remote))));
                    if (stop) Player.StopBtn(false, false);
                    else Play(other);
                    TestScene.Until(() => ApplicationData.StringInfo.text == "Скачивание отменено");
                    TestScene.Frames(5);
                    // After a stop nothing plays; after another track, that track plays.
                    Assert.Equal(stop ? "" : "Band - Other", Player.isPlaying ? Player.titleKaraoke.text : "");
                }
                // Песня, закончившаяся сама, скачивание следующего трека не отменяет: он играет
                Play(other);
                Player.StartKFN(track);
                // Stopping the audio ends the song on its own. The pending download is kept and
                // its track plays once done, with 30 s allowed.
                Player._allAudioObjects[0].Stop();
                TestScene.Until(() => Player.isPlaying && Player.titleKaraoke.text == "Band - Song", 30f);
                Assert.Empty(exceptions.Messages);
            }
            // The next start removes the leftover download folder.
            using (TestScene.Start(firstStart: false))
                Assert.False(Directory.Exists(downloads));
            sftp.DeleteFile(remote);
        }

        [Fact]
        public void RelativeAndSftpPathsAreResolvedAndABadFileEndsInADialog()
        {
            string dir = TestScene.TempDir();
            TestTracks.Kfn(Path.Combine(dir, "web", "song.kfn"));
            string remote = "/tracks/" + Guid.NewGuid().ToString("N") + ".kfn";
            using (var sftp = new SftpClient("127.0.0.1", 2222, "vocalise", "voc@lise"))
            {
                sftp.Connect();
                sftp.UploadFile(File.OpenRead(Path.Combine(dir, "web", "song.kfn")), remote);
            }
            File.WriteAllText(Path.Combine(dir, "bad.kfn"), "not a kfn");
            using (TestScene.Start())
            {
                // Relative track paths resolve against basePath.
                ApplicationData.basePath = dir;
                Play("web/song.kfn");
                Assert.Equal("Band - Song", Player.titleKaraoke.text);
                Player.StopBtn(false, false);

                Play($"sftp://vocalise✪voc@lise@127.0.0.1✪2222{remote}");
                Assert.Equal("Скачивание завершено", ApplicationData.StringInfo.text);
                Player.StopBtn(false, false);

                // A file that is not a track does not play and ends in one dialog.
                Player.StartKFN(Path.Combine(dir, "bad.kfn"));
                TestScene.Frames(1);
                Assert.False(Player.isPlaying);
                Assert.StartsWith("Не удалось открыть трек", TestScene.Dialogs().Single().messageText.text);
            }
        }
    }
}
