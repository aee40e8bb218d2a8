using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Vocalise.Tests
{
    public class SettingsTests
    {
        private static ViewPrefController Settings => ApplicationData.viewPrefController;

        // Виджет сцены, на который указывает поле настроек.
        private static T Field<T>(string name) where T : class
            => (T)typeof(ViewPrefController).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Settings);

        /// <summary>
        /// The button's object name must equal the given string. Inactive buttons are searched too.
        /// </summary>
        private static void Click(string method)
            => Settings.GetComponentsInChildren<Button>(true).Single(b => b.name == method).onClick.Invoke();

        // Диалог выбора файла или папки: ответ на консоли, затем кадры, пока условие не выполнится.
        private static void Choose(string method, string answer, Func<bool> done = null)
        {
            // One line is queued on the console before the click, because the chooser reads its
            // answer from there.
            Console.SetIn(new StringReader(answer + "\n"));
            Click(method);
            var clock = Stopwatch.StartNew();
            // Without a condition, 300 ms of frames are run. This is for answers that leave
            // nothing to wait for, such as the empty answer that cancels.
            TestScene.Until(done ?? (() => clock.ElapsedMilliseconds > 300));
        }

        private static void Enter(string field, string text)
        {
            var input = Field<TMP_InputField>(field);
            input.text = text;
            // Assigning text alone doesn't raise onEndEdit, and the settings are applied on that
            // event.
            input.onEndEdit.Invoke(text);
        }

        /// <summary>
        /// Null when no dialog is open.
        /// </summary>
        private static string LastDialog() => TestScene.Dialogs().LastOrDefault()?.messageText.text;

        [Fact]
        public void FoldersWithMediaAreSavedAndReadBackOthersRefused()
        {
            // Separate folders: empty and web get no files, so they test refusal and a plain path.
            string video = TestScene.TempDir(), pictures = TestScene.TempDir(), music = TestScene.TempDir(), empty = TestScene.TempDir(), web = TestScene.TempDir();
            TestTracks.Mp4(Path.Combine(video, "clip.mp4"), 1f);
            TestTracks.Png(Path.Combine(pictures, "break.png"), 8, 8);
            File.WriteAllBytes(Path.Combine(music, "song.mp3"), TestTracks.Mp3(1f));
            using (TestScene.Start(firstStart: false))
            {
                Choose("videoPhoneFolderChoose", video, () => ApplicationData.videoPhoneFolder == video);
                Assert.Equal(new[] { Path.Combine(video, "clip.mp4") }, ApplicationData.backgroundFiles);
                // A folder without media is refused with a dialog.
                Choose("videoPhoneFolderChoose", empty, () => LastDialog() == "В папке не найдено медиафайлов");
                // An empty answer changes nothing, so the earlier folder stays.
                Choose("videoPhoneFolderChoose", "");
                Assert.Equal(video, ApplicationData.videoPhoneFolder);

                Choose("videoPhoneCoffeeBreakeFolderChoose", pictures, () => ApplicationData.videoPhoneCoffeeBreakeFolder == pictures);
                Choose("audioPhoneFolderChoose", empty, () => LastDialog() == "В папке не найдено аудиофайлов");
                Choose("audioPhoneFolderChoose", music, () => ApplicationData.audioPhoneFolder == music);
                Choose("basePathChoose", web, () => ApplicationData.basePath == web);
            }

            // The static fields outlive the scene. Clearing them proves that the next start reads
            // the values back from saved settings.
            ApplicationData.videoPhoneFolder = ApplicationData.basePath = null;
            using (TestScene.Start(firstStart: false))
            {
                Assert.Equal(video, Field<TextMeshProUGUI>("videoFolderBackground").text);
                Assert.Equal(new[] { Path.Combine(video, "clip.mp4") }, ApplicationData.backgroundFiles);
                Assert.Equal(new[] { Path.Combine(pictures, "break.png") }, ApplicationData.backgroundCoffeeBreakeFiles);
                Assert.Equal(new[] { Path.Combine(music, "song.mp3") }, ApplicationData.audioBackgroundFiles);
                Assert.Equal(web, ApplicationData.basePath);
                Assert.Equal(web, Field<TextMeshProUGUI>("basePathTMP").text);
            }
        }

        [Fact]
        public void NumbersAreSavedAndWrongInputPutsTheDefaultBack()
        {
            using (TestScene.Start())
            {
                // Each wrong value must show its message and put the field's default text back.
                // For karaokeDelay, 3000 is outside -2000..2000.
                foreach (var (field, wrong, message, fallback) in new[]
                {
                    ("videoPhoneDurationPicture", "abc", "Значение должно быть положительным числом больше нуля", "10"),
                    ("karaokeDelay", "3000", "Значение должно быть целым числом от - 2000 до 2000", "-1"),
                    ("orderDelayTMP", "-5", "Требуется ввести положительное число", "60"),
                    ("fontSize", "-3", "Требуется ввести положительное число", "100"),
                    ("scorePointsTMP", "много", "Требуется ввести число 0 - 100", "100"),
                })
                {
                    Enter(field, wrong);
                    TestScene.Frames(1);
                    Assert.Equal(message, LastDialog());
                    Assert.Equal(fallback, Field<TMP_InputField>(field).text);
                }
                // The fallbacks are written to the data as well, not only shown in the fields.
                Assert.Equal(60, ApplicationData.OrderDelay);
                Assert.Equal(-1, ApplicationData.karaokeDelay);

                Enter("videoPhoneDurationPicture", "7");
                Enter("karaokeDelay", "-500");
                Enter("orderDelayTMP", "30");
                Enter("playlistDelay", "2500");
                Enter("scorePointsTMP", "80");
                Assert.Equal((7, -500, 30, 2500), (ApplicationData.videoPhoneDurationPicture, ApplicationData.karaokeDelay, ApplicationData.OrderDelay, ApplicationData.playlistDelay));
            }

            // firstStart false keeps settings, so the values entered above must come back.
            using (TestScene.Start(firstStart: false))
            {
                Assert.Equal((7, -500, 30, 2500), (ApplicationData.videoPhoneDurationPicture, ApplicationData.karaokeDelay, ApplicationData.OrderDelay, ApplicationData.playlistDelay));
                Assert.Equal("80", Field<TMP_InputField>("scorePointsTMP").text);
                Assert.Equal("2500", Field<TMP_InputField>("playlistDelay").text);
            }
            // Static value outlives this test. -1 is the default shown above.
            ApplicationData.karaokeDelay = -1;
        }

        [Fact]
        public void BreakModesExcludeEachOtherAndAreKept()
        {
            using (TestScene.Start())
            {
                Field<Toggle>("videoCoffeeToggle").isOn = true;
                Assert.True(ApplicationData.videoPhoneCoffeeBreakeToggle);
                Field<Toggle>("audioPhoneToggleCoffee").isOn = true;
                Assert.True(ApplicationData.audioPhoneCoffeeBreakeToggle);
                // The video-audio break mode turns the audio-phone break mode off in both the data
                // and the toggle.
                Field<Toggle>("videoCoffeeToggleAudio").isOn = true;
                Assert.True(ApplicationData.videoPhoneAudioToggle);
                Assert.False(ApplicationData.audioPhoneCoffeeBreakeToggle);
                Assert.False(Field<Toggle>("audioPhoneToggleCoffee").isOn);
                // The mute button takes the active class as well.
                Assert.True(InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"));
                Field<Toggle>("videoFromKfnToggle").isOn = true;
                Assert.True(ApplicationData.videoFromKFNPlaying);
            }

            using (TestScene.Start(firstStart: false))
            {
                Assert.True(Field<Toggle>("videoCoffeeToggle").isOn);
                Assert.True(Field<Toggle>("videoCoffeeToggleAudio").isOn);
                Assert.False(Field<Toggle>("audioPhoneToggleCoffee").isOn);
                Assert.True(ApplicationData.videoFromKFNPlaying);
            }
        }

        [Fact]
        public void FontAndItsSizeReachTheLinesAndAGoneFontIsReported()
        {
            string font = Path.Combine(TestScene.TempDir(), "Karaoke.ttf");
            // Only the extension is checked here. The font's name is expected to be the file name
            // without extension.
            File.WriteAllBytes(font, new byte[] { 0, 1, 0, 0 });
            // A PNG with a .ttf extension, so creating the font asset fails and logs an error.
            string picture = TestTracks.Png(Path.Combine(TestScene.TempDir(), "Picture.ttf"), 8, 8);
            using (TestScene.Start())
            {
                // Errors are captured only inside this block, so the later valid choice is not
                // checked for errors.
                using (var errors = new LogCapture(LogType.Error))
                {
                    Choose("fontChoose", picture, () => errors.Messages.Any());
                    Assert.Equal($"Не удалось создать TMP Font Asset из {picture}", errors.Messages.Single());
                }
                Choose("fontChoose", font, () => ApplicationData.font == font);
                Assert.Equal("Karaoke", ApplicationData.tmp1KaraokeLine.font.name);
                Assert.Equal("Karaoke", Field<TextMeshProUGUI>("tmpToUpdate").font.name);

                Field<Slider>("fontSizeSlider").value = 150;
                Assert.Equal(150, ApplicationData.fontSize);
                Assert.Equal("150", Field<TMP_InputField>("fontSize").text);
                Assert.Equal(150f, ApplicationData.tmp2KaraokeLine.fontSize);
                Assert.Equal(150f, Field<TextMeshProUGUI>("tmp3KaraokeLineToUpdateOutline").fontSize);
                // Outline width stays 0.2 whatever the size.
                Assert.Equal(0.2f, ApplicationData.tmp1KaraokeLine.outlineWidth);
                // 150 × 1.2 × 2 + 24 = 384.
                Assert.Equal(150 * 1.2f * 2 + 24, Field<Image>("darkBackgroundKarContainer").rectTransform.sizeDelta.y);
            }

            using (TestScene.Start(firstStart: false))
            {
                Assert.Equal("Karaoke", ApplicationData.tittleKaraoke.font.name);
                Assert.Equal(150f, ApplicationData.tmp1KaraokeLine.fontSize);
            }

            // After the font file is gone, the next start must fall back and report it.
            File.Delete(font);
            using (TestScene.Start(firstStart: false))
            {
                // One frame so the dialog is in the scene.
                TestScene.Frames(1);
                Assert.Equal("Шрифт не найден. Будет использован шрифт по умолчанию.", LastDialog());
            }
        }

        [Fact]
        public void ColoursAreSavedAsUnityWritesThemAndParsedBack()
        {
            var chosen = new Color(0.2f, 0.4f, 0.6f, 1f);
            using (TestScene.Start())
            {
                var picker = Field<FlexibleColorPicker>("flexibleColorPicker");
                Assert.False(Field<Canvas>("flexibleColorPickerCanvas").gameObject.activeSelf);
                Click("colorPastChoose");
                Assert.True(Field<Canvas>("flexibleColorPickerCanvas").gameObject.activeSelf);
                // The picker opens on the current colour, and red is the value before any change.
                Assert.Equal(Color.red, picker.color);
                picker.color = chosen;
                Click("colorSave");
                Assert.False(Field<Canvas>("flexibleColorPickerCanvas").gameObject.activeSelf);
                Assert.Equal(chosen, ApplicationData.colorPast);
                // Stored as Unity prints a colour, with three decimals. A component like 0.1234
                // would read back as 0.123 and fail the equality check.
                Assert.Equal("RGBA(0.200, 0.400, 0.600, 1.000)", PlayerPrefs.GetString("colorPast"));
            }

            using (TestScene.Start(firstStart: false))
            {
                Assert.Equal(chosen, ApplicationData.colorPast);
                Assert.Equal(chosen, Field<Image>("colorPast").color);
                // A colour never set keeps its default of yellow.
                Assert.Equal(Color.yellow, ApplicationData.colorFuture);
            }
        }

        [Fact]
        public void TextLogoMarqueeAndViewSettingsAreAppliedAndKept()
        {
            string logo = TestTracks.Png(Path.Combine(TestScene.TempDir(), "logo.png"), 40, 20);
            using (TestScene.Start())
            {
                Field<Toggle>("upperCase").isOn = true;
                // Option 2 of the animation dropdown turns ticker mode on.
                Field<TMP_Dropdown>("typeAnimationTMP_Dd").value = 2;
                Assert.True(ApplicationData.useTickerMode);
                Field<Toggle>("darkBackgroundKar").isOn = true;
                Field<Slider>("darkBackgroundLyrSlider").value = 0.5f;
                Assert.Equal(new Color(0f, 0f, 0f, 0.5f), Field<Image>("darkBackgroundKarContainer").color);
                Field<Toggle>("hideTittleToggle").isOn = true;
                // 0.3 s is 18 frames. The title's alpha must reach 0 within them.
                TestScene.Seconds(0.3f);
                Assert.Equal(0f, ApplicationData.KARAOKECONTROLLER.panelTitle.GetComponent<CanvasGroup>().alpha);

                Choose("logoChoose", logo, () => Field<Image>("logoImage").sprite != null);
                Assert.Equal(40, Field<Image>("logoImage").sprite.texture.width);
                Field<Toggle>("logoToggleCoffee").isOn = true;
                // The logo toggle and the coffee-break logo toggle exclude each other.
                Field<Toggle>("logoToggle").isOn = true;
                Assert.False(Field<Toggle>("logoToggleCoffee").isOn);
                Assert.Equal(Color.white, Field<Image>("logoImage").color);

                Enter("marquee", "Добро пожаловать");
                Assert.Equal("Добро пожаловать", Field<TextMeshProUGUI>("marqueeTMP").text);
                // Exactly one TextMarquee must exist, on the marquee text itself.
                Assert.Same(Field<TextMeshProUGUI>("marqueeTMP").gameObject, UnityEngine.Object.FindObjectsByType<TextMarquee>(FindObjectsSortMode.None).Single().gameObject);
                Field<Toggle>("marqueeToggle").isOn = true;
                Assert.Equal(1f, Field<GameObject>("marqueeContainer").GetComponent<CanvasGroup>().alpha);

                Field<Toggle>("showNextTrackTittleToggle").isOn = true;
                Assert.Equal(1f, Field<GameObject>("tittleNextTrack").GetComponent<CanvasGroup>().alpha);
                Field<Toggle>("doubleClickStartTracksToggle").isOn = false;
                Field<Toggle>("findAllTabsToggle").isOn = true;
                Field<Toggle>("tooltipsToggle").isOn = false;
                Field<Slider>("scrollSensSlider").value = 2f;
                Assert.Equal(36f, InitUIToolkit.Instance.collectionList.Q<UnityEngine.UIElements.ScrollView>().mouseWheelScrollSize);
                Field<Toggle>("showQRAtStart").isOn = true;
            }

            using (TestScene.Start(firstStart: false))
            {
                Assert.True(ApplicationData.upperCase && ApplicationData.useTickerMode && ApplicationData.darkBackgroundKar && ApplicationData.hideTittle);
                Assert.Equal(0.5f, ApplicationData.darkBackgroundLyrValue);
                Assert.Equal(40, Field<Image>("logoImage").sprite.texture.width);
                Assert.True(ApplicationData.logoToggle);
                Assert.Equal("Добро пожаловать", Field<TextMeshProUGUI>("marqueeTMP").text);
                Assert.True(ApplicationData.marqueeToggle && ApplicationData.showNextTrackTittle && ApplicationData.findAllTabs);
                Assert.False(ApplicationData.doubleClickStartTracks || ApplicationData.tooltipsToggle);
                Assert.Equal("2", Field<TextMeshProUGUI>("scrollSensTMP").text);
                Assert.True(Field<Canvas>("canvasQR").enabled);
            }
            // Static flags outlive the scene, so they are put back for later tests.
            ApplicationData.upperCase = ApplicationData.useTickerMode = ApplicationData.findAllTabs = false;
            ApplicationData.doubleClickStartTracks = true;
        }

        [Fact]
        public void ResetAllPutsTheDefaultsBack()
        {
            using (TestScene.Start())
            {
                Field<Slider>("fontSizeSlider").value = 150;
                Enter("marquee", "Своя строка");
                // The reset must restore defaults in the data and remove the saved keys.
                Click("DeleteAllPlayerPrefs");
                Assert.Equal(100, ApplicationData.fontSize);
                Assert.Equal("Связь с разработчиком в tg: @dev_contact", ApplicationData.marquee);
                Assert.False(PlayerPrefs.HasKey("marquee"));
            }
        }
    }
}
