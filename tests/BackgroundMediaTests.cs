using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Vocalise.Player;
using Xunit;

namespace Vocalise.Tests
{
    public class BackgroundMediaTests
    {
        /// <summary>
        /// Searches inactive children too. Single throws when no child or more than one child has
        /// the name, so a renamed or duplicated child fails here instead of returning the wrong
        /// part.
        /// </summary>
        private static T Part<T>(Component owner, string name) where T : Component
            => owner.GetComponentsInChildren<T>(true).Single(c => c.name == name);

        // Названия клипов музыки перерыва по мере их смены (после текущего), пока их не наберётся count.
        private static List<string> Clips(AudioSource source, int count, AudioClip current = null)
        {
            var names = new List<string>();
            // Start from the clip captured before StartPlaylist, not from the clip at call time.
            // Otherwise a first track already assigned when polling begins would be taken as the
            // starting clip and never counted.
            AudioClip last = current ?? source.clip;
            TestScene.Until(() =>
            {
                // Only a different clip object that is actually playing counts. In RepeatOne mode
                // this loop ends only if each repetition assigns a new clip object, which then has
                // the same name.
                if (source.clip != null && source.clip != last && source.isPlaying)
                {
                    last = source.clip;
                    names.Add(last.name);
                }
                return names.Count >= count;
            });
            return names;
        }

        private static SceneBuilder StartWithMusic(string dir) => TestScene.Start(settings: () =>
        {
            PlayerPrefs.SetString("audioPhoneFolder", dir);
            PlayerPrefs.SetInt("audioPhoneCoffeeBreakeToggle", 1);
        });

        [Fact]
        public void BreakMusicGoesFromFileToFileInEachModeAndStops()
        {
            string dir = TestScene.TempDir();
            // Three 0.3 s tracks, so every mode goes through several changes within a few seconds.
            foreach (var name in new[] { "a", "b", "c" }) File.WriteAllBytes(Path.Combine(dir, name + ".mp3"), TestTracks.Mp3(0.3f));
            using (var scene = StartWithMusic(dir))
            {
                var music = ApplicationData.audioSourceBackground;
                var source = Part<AudioSource>(music, "audioSource");
                var current = source.clip;
                music.StartPlaylist();
                // Files play in name order and wrap to the first after the last: a, b, c, a.
                Assert.Equal(new[] { "a", "b", "c", "a" }, Clips(source, 4, current));

                music.SetMode((int)AudioPhonePlayingMode.RepeatOne);
                var repeated = Clips(source, 3);
                Assert.Single(repeated.Distinct());

                music.SetMode((int)AudioPhonePlayingMode.Shuffle);
                var shuffled = Clips(source, 6);
                // Shuffle is checked only for never playing the same file twice in a row. Its
                // order is not fixed.
                Assert.All(shuffled.Zip(shuffled.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
                Assert.Equal((int)AudioPhonePlayingMode.Shuffle, music.GetAudioPhoneModePlaying());

                music.StopPlay();
                // Half a second passes before the check, so stopping need not be immediate.
                TestScene.Seconds(0.5f);
                Assert.False(source.isPlaying);
            }
        }

        [Fact]
        public void MusicFadesToItsVolumeAndShowsItsVolume()
        {
            string dir = TestScene.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "long.mp3"), TestTracks.Mp3(5f));
            using (StartWithMusic(dir))
            {
                var music = ApplicationData.audioSourceBackground;
                var source = Part<AudioSource>(music, "audioSource");
                TestScene.Until(() => source.isPlaying);
                music.FadeOut(0.3f);
                TestScene.Seconds(0.4f);
                // A 0.3 s fade-out checked after 0.4 s must end at exactly 0 volume with playback
                // stopped, not merely paused at low volume.
                Assert.Equal(0f, source.volume);
                Assert.False(source.isPlaying);

                music.FadeIn(0.5f, 0.6f);
                TestScene.Seconds(0.25f);
                // At 0.25 s, half of the 0.5 s fade, the volume should be near half of 0.6, that
                // is 0.3. The 0.2 to 0.4 range leaves room for frame timing.
                Assert.InRange(source.volume, 0.2f, 0.4f);
                TestScene.Seconds(0.35f);
                // 0.6 s in total, past the fade's end: the target is hit exactly, and the UI
                // slider shows it too.
                Assert.Equal(0.6f, source.volume);
                Assert.True(source.isPlaying);
                Assert.Equal(0.6f, InitUIToolkit.Instance.audioPhoneSliderVolume.value);
            }
        }

        [Fact]
        public void PicturesChangeAfterTheirDurationAndVideosAtTheirEnd()
        {
            string dir = TestScene.TempDir();
            TestTracks.Png(Path.Combine(dir, "1.png"), 64, 32);
            TestTracks.Mp4(Path.Combine(dir, "2.mp4"), 1f);
            TestTracks.Png(Path.Combine(dir, "3.png"), 16, 16);
            using (var scene = TestScene.Start(settings: () =>
            {
                PlayerPrefs.SetString("videoPhoneFolder", dir);
                // Each picture stays for 1 s.
                PlayerPrefs.SetInt("videoPhoneDurationPicture", 1);
            }))
            {
                var background = ApplicationData.videoPlayerBackground;
                var image = Part<RawImage>(background, "rawImage");
                var video = Part<VideoPlayer>(background, "videoPlayer");
                // Observed order in this folder: 2.mp4, then 1.png, then 3.png. Videos go through
                // a RenderTexture, pictures by their own texture, told apart here by width.
                background.PlayBackgroundFolder();
                Assert.True(video.isPlaying);
                Assert.EndsWith("2.mp4", video.url);
                Assert.IsType<RenderTexture>(image.texture);

                // The 1 s video plus a 0.05 s margin. The next item starts when the video ends.
                TestScene.Seconds(1.05f);
                Assert.False(video.isPlaying);
                Assert.Equal(64, image.texture.width);
                var first = image.texture;

                // 1.95 s in, the picture is still shown. By 2.1 s its 1 s duration is over.
                TestScene.Seconds(0.9f);
                Assert.Equal(64, image.texture.width);
                TestScene.Seconds(0.15f);
                Assert.Equal(16, image.texture.width);
                // Unity's == null is true for destroyed objects. This checks that the replaced
                // picture's texture was destroyed and not left behind.
                Assert.True(first == null);
            }
        }

        [Fact]
        public void BreakAndSongFoldersSwitchWithTheTrack()
        {
            string breakDir = TestScene.TempDir(), songDir = TestScene.TempDir();
            TestTracks.Png(Path.Combine(breakDir, "break.png"), 10, 10);
            TestTracks.Png(Path.Combine(songDir, "song.png"), 20, 20);
            string track = TestTracks.Kfn(Path.Combine(TestScene.TempDir(), "song.kfn"), 1f);
            using (TestScene.Start(settings: () =>
            {
                PlayerPrefs.SetString("videoPhoneFolder", songDir);
                PlayerPrefs.SetString("videoPhoneCoffeeBreakeFolder", breakDir);
                PlayerPrefs.SetInt("videoPhoneCoffeeBreakeToggle", 1);
            }))
            {
                var image = Part<RawImage>(ApplicationData.videoPlayerBackground, "rawImage");
                // With the break toggle on, the break folder shows while no track plays. Starting
                // a track switches to the song folder at once, and its end switches back.
                Assert.Equal(10, image.texture.width);

                ApplicationData.KARAOKECONTROLLER.StartKFN(track);
                Assert.Equal(20, image.texture.width);

                // Wait for the track's audio first, so the not-playing wait cannot finish before
                // the track has started.
                TestScene.Until(() => ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0);
                TestScene.Until(() => !ApplicationData.KARAOKECONTROLLER.isPlaying);
                Assert.Equal(10, image.texture.width);
            }
        }

        [Fact]
        public void EmptyFoldersPlayNothingAndSaySo()
        {
            using (var warnings = new LogCapture(LogType.Warning))
            using (TestScene.Start())
            {
                // No folders are set in these settings, so both players find nothing.
                ApplicationData.audioSourceBackground.StartPlaylist();
                ApplicationData.videoPlayerBackground.PlayBackgroundFolder();
                TestScene.Frames(2);

                // Messages are matched exactly, so rewording either warning fails this test.
                Assert.Contains("В папке музыки нет mp3: музыка перерыва не играет", warnings.Messages);
                Assert.Contains("В папке фона нет видео и картинок: фон не показывается", warnings.Messages);
                Assert.Null(Part<AudioSource>(ApplicationData.audioSourceBackground, "audioSource").clip);
                Assert.Null(Part<RawImage>(ApplicationData.videoPlayerBackground, "rawImage").texture);
            }
        }
    }
}
