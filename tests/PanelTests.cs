using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Vocalise.Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Finds a child component by its GameObject name, inactive ones included. Single throws on
        /// none or on two with the same name, so a duplicated name fails the test instead of
        /// picking one.
        /// </summary>
        private static T Part<T>(Component owner, string name) where T : Component
            => owner.GetComponentsInChildren<T>(true).Single(c => c.name == name);

        /// <summary>
        /// Only the position is set; the event belongs to the scene's current EventSystem.
        /// </summary>
        private static PointerEventData Pointer(float x, float y) => new PointerEventData(EventSystem.current) { position = new Vector2(x, y) };

        [Fact]
        public void ContextMenuShowsOneAtATimeAndClosesOnEscapeOrAClickOutside()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                // A menu parented under CommandLine becomes the current dialog after one frame.
                var first = Object.Instantiate(scene.Prefab("contextMenuPrefab"), scene.Get<CommandLine>().transform).GetComponent<PrefabContextMenu>();
                first.SetTitle("Трек");
                TestScene.Frames(1);
                Assert.Equal("Трек", Part<TextMeshProUGUI>(first, "title").text);
                Assert.Same(first.gameObject, ApplicationData.currentDialog);

                // Opening a second menu destroys the first, so only one is ever shown.
                var menu = Object.Instantiate(scene.Prefab("contextMenuPrefab"), scene.Get<CommandLine>().transform).GetComponent<PrefabContextMenu>();
                menu.transform.position = new Vector3(500, 500);
                TestScene.Frames(1);
                // Unity's overloaded == reports a destroyed object as null; Assert.Null would only
                // check the C# reference.
                Assert.True(first == null);
                // Search focus is off while a menu is open and comes back when it closes.
                Assert.False(ApplicationData.activeSearchfocus);

                // The menu sits at (500, 500), so (530, 520) lands inside it and keeps it open,
                // while (100, 100) is outside and closes it.
                Input.Click(new Vector2(530, 520));
                TestScene.Frames(1);
                Assert.True(menu != null);
                Input.Click(new Vector2(100, 100));
                TestScene.Frames(1);
                Assert.True(menu == null);
                Assert.Null(ApplicationData.currentDialog);
                Assert.True(ApplicationData.activeSearchfocus);

                menu = Object.Instantiate(scene.Prefab("contextMenuPrefab"), scene.Get<CommandLine>().transform).GetComponent<PrefabContextMenu>();
                TestScene.Frames(1);
                Input.Press(KeyCode.Escape);
                TestScene.Frames(1);
                Assert.True(menu == null);
            }
        }

        [Fact]
        public void TabButtonsShowTheirTabAndAMismatchIsRefused()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                // Skip(1) drops the Canvas on canvasOfTabs itself, since GetComponentsInChildren
                // includes the root. Tabs and buttons then pair up by index.
                var buttons = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "canvasOfButtons").GetComponentsInChildren<Button>();
                var tabs = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "canvasOfTabs").GetComponentsInChildren<Canvas>().Skip(1).ToArray();
                Assert.Equal(new[] { 1f, 0f, 0f, 0f }, tabs.Select(t => t.GetComponent<CanvasGroup>().alpha));

                // The chosen tab is shown and the rest are hidden and not interactable. The chosen
                // button is the lighter grey (0.84 against 0.79).
                buttons[2].onClick.Invoke();
                Assert.Equal(new[] { 0f, 0f, 1f, 0f }, tabs.Select(t => t.GetComponent<CanvasGroup>().alpha));
                Assert.False(tabs[0].GetComponent<CanvasGroup>().interactable);
                Assert.Equal(new Color(0.84f, 0.84f, 0.84f), buttons[2].image.color);
                Assert.Equal(new Color(0.79f, 0.79f, 0.79f), buttons[0].image.color);

                // Кнопок больше, чем вкладок
                var settings = new GameObject("Settings");
                // Inactive while the private fields are set by reflection, so the controller only
                // starts once they hold the mismatched setup.
                settings.SetActive(false);
                var controller = settings.AddComponent<TabsController>();
                // One tab against two buttons.
                var tabCanvas = new GameObject("Tabs", typeof(Canvas));
                new GameObject("Tab").transform.SetParent(tabCanvas.transform);
                tabCanvas.transform.GetChild(0).gameObject.AddComponent<Canvas>();
                var buttonPanel = new GameObject("Buttons");
                for (int i = 0; i < 2; i++) new GameObject("Button", typeof(Image), typeof(Button)).transform.SetParent(buttonPanel.transform);
                typeof(TabsController).GetField("canvasOfTabs", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, tabCanvas.GetComponent<Canvas>());
                typeof(TabsController).GetField("canvasOfButtons", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, buttonPanel);
                using (var errors = new LogCapture(LogType.Error))
                {
                    settings.SetActive(true);
                    TestScene.Frames(1);
                    Assert.Contains("В настройках число кнопок не соответтвует числу вкладок", errors.Messages);
                }
                // On a mismatch the controller leaves the tab without a CanvasGroup.
                Assert.Null(tabCanvas.transform.GetChild(0).GetComponent<CanvasGroup>());
            }
        }

        [Fact]
        public void DividerFollowsTheDragWithinItsClamp()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                var divider = scene.Get<CanvasDivider>();
                var top = Part<RectTransform>(divider, "_topOrLeftCanvas");
                var bottom = Part<RectTransform>(divider, "_bottomOrRightCanvas");
                // The split follows pointer y: 540 puts it at 0.5. Below the bottom (-200) and
                // past the top (5000) it stops at the clamps 0.05 and 0.95.
                divider.OnBeginDrag(Pointer(0, 540));
                divider.OnDrag(Pointer(0, 540));
                Assert.Equal(new Vector2(0f, 0.5f), top.anchorMin);
                Assert.Equal(new Vector2(1f, 0.5f), bottom.anchorMax);
                divider.OnDrag(Pointer(0, -200));
                Assert.Equal(new Vector2(0f, 0.05f), top.anchorMin);
                divider.OnDrag(Pointer(0, 5000));
                Assert.Equal(new Vector2(0f, 0.95f), top.anchorMin);
                // The divider's own anchor moves with the split.
                Assert.Equal(new Vector2(1f, 0.95f), divider.GetComponent<RectTransform>().anchorMax);
                divider.OnEndDrag(Pointer(0, 5000));
            }
        }

        [Fact]
        public void UiToolkitRendersIntoATextureOfItsCanvasSize()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                var view = scene.Get<UIToolkitToCanvas>();
                // After a frame the texture is rebuilt at the canvas size. The panel renders into
                // it and the RawImage shows it.
                Part<RectTransform>(view, "_targetCanvas").sizeDelta = new Vector2(800, 600);
                TestScene.Frames(1);
                Assert.Equal((800, 600), (view._renderTexture.width, view._renderTexture.height));
                Assert.Same(view._renderTexture, view._uiDocument.panelSettings.targetTexture);
                Assert.Same(view._renderTexture, view._outputRawImage.texture);
            }
        }

        [Fact]
        public void MarqueeScrollsAfterItsDelayAndStartsAgain()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                var text = scene.Get<TextMarquee>().GetComponent<RectTransform>();
                var shown = scene.Get<TextMarquee>().GetComponent<TextMeshProUGUI>();
                shown.text = "ab";
                // Text starts at the right edge of its 100-wide container.
                Assert.Equal(100f, text.anchoredPosition.x);
                // Waits until the clock reaches 3 s whatever startup took. By then the text is
                // about halfway across.
                TestScene.Seconds(3f - Time.time);
                Assert.InRange(text.anchoredPosition.x, 45f, 55f);
                // 3.1 s later it has started again near its start position.
                TestScene.Seconds(3.1f);
                Assert.InRange(text.anchoredPosition.x, 90f, 100f);
                // Текст шире контейнера (100) уходит за левый край целиком
                shown.text = "0123456789";
                TestScene.Until(() => text.anchoredPosition.x < -150f);
            }
        }

        [Fact]
        public void ResolutionChoiceResizesTheTexturesAndIsKept()
        {
            // The texture is private, so it is read by reflection.
            RenderTexture Texture(ResolutionSwitch s) => (RenderTexture)typeof(ResolutionSwitch).GetField("renderTextureA", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(s);
            using (var scene = TestScene.Start())
            {
                // Картинка, что выводила текстуру, выводит её копию выбранного размера
                var source = new RenderTexture(1920, 1080, 24);
                var image = new GameObject("screen").AddComponent<RawImage>();
                image.texture = source;
                var own = new GameObject("switch");
                // Inactive so the dropdown and both textures are in place before the switch
                // starts. Both fields point at the same 1920x1080 source.
                own.SetActive(false);
                var resolution = own.AddComponent<ResolutionSwitch>();
                foreach (var (field, value) in new (string, Object)[] { ("dropdownTmp", new GameObject().AddComponent<TMP_Dropdown>()), ("renderTextureA", source), ("renderTextureB", source) })
                    typeof(ResolutionSwitch).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(resolution, value);
                own.SetActive(true);
                // The image now shows a copy at the default choice, 480 high.
                Assert.Equal(480, image.texture.height);

                var dropdown = Part<TMP_Dropdown>(scene.Get<ResolutionSwitch>(), "dropdownTmp");
                // Five choices: index 0 is 854x480, index 1 is 1280x720.
                Assert.Equal(5, dropdown.options.Count);
                Assert.Equal((854, 480), (Texture(scene.Get<ResolutionSwitch>()).width, Texture(scene.Get<ResolutionSwitch>()).height));
                dropdown.value = 1;
                Assert.Equal((1280, 720), (Texture(scene.Get<ResolutionSwitch>()).width, Texture(scene.Get<ResolutionSwitch>()).height));
            }
            // A later start keeps the choice made before.
            using (var scene = TestScene.Start(firstStart: false))
            {
                Assert.Equal(1, Part<TMP_Dropdown>(scene.Get<ResolutionSwitch>(), "dropdownTmp").value);
                Assert.Equal(720, Texture(scene.Get<ResolutionSwitch>()).height);
            }
        }

        [Fact]
        public void SecondScreenShowsTheChosenMonitorOrGoesFullScreenOnOne()
        {
            using (var scene = TestScene.Start())
            {
                // Two monitors, the second 1280 wide.
                Display.SetDisplays((1920, 1080), (1280, 720));
                TestScene.Frames(1);
                var screen = scene.Get<SeconddScreen>();
                var dropdown = Part<TMP_Dropdown>(screen, "ddChooseScreen");
                Assert.Equal(new[] { "Монитор 1", "Монитор 2" }, dropdown.options.Select(o => o.text));
                dropdown.value = 1;
                // The chosen monitor index is saved in PlayerPrefs.
                Assert.Equal(1, PlayerPrefs.GetInt("NumSecondScreen"));

                // Turning output on activates the chosen display at its width, moves the canvas
                // there and marks the button active.
                InitUIToolkit.Instance.secscreenBtn.Click();
                Assert.True(Display.displays[1].active);
                Assert.Equal(1280, Display.displays[1].renderingWidth);
                Assert.Equal(1, Part<Canvas>(screen, "canvasSecScreen").targetDisplay);
                Assert.True(InitUIToolkit.Instance.secscreenBtn.ClassListContains("active"));

                // A second click turns output off.
                InitUIToolkit.Instance.secscreenBtn.Click();
                Assert.Equal(1, Display.displays[1].renderingWidth);
                Assert.False(InitUIToolkit.Instance.secscreenBtn.ClassListContains("active"));

                // Второй монитор отключён во время вывода: полноэкранный режим не мигает
                InitUIToolkit.Instance.secscreenBtn.Click();
                // Two frames let the app react to the lost monitor. The mode is then read and must
                // not change on the next frame.
                Display.SetDisplays((1920, 1080));
                TestScene.Frames(2);
                var mode = Screen.fullScreenMode;
                TestScene.Frames(1);
                Assert.Equal(mode, Screen.fullScreenMode);
            }

            using (var scene = TestScene.Start(firstStart: false))
            {
                // Clicks on the second-screen canvas. Two clicks half a second apart stay
                // windowed; two within 5 frames switch to full-screen window.
                var trigger = Part<Canvas>(scene.Get<SeconddScreen>(), "canvasSecScreen").GetComponent<EventTrigger>();
                TestScene.Seconds(0.5f);
                trigger.OnPointerClick(Pointer(10, 10));
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
                TestScene.Seconds(0.5f);
                trigger.OnPointerClick(Pointer(10, 10));
                TestScene.Frames(5);
                trigger.OnPointerClick(Pointer(10, 10));
                Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);

                // Escape goes back to windowed. Press and release are a frame apart.
                Input.Press(KeyCode.Escape);
                TestScene.Frames(1);
                Input.Release(KeyCode.Escape);
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            }
        }

        [Fact]
        public void ScoreShowsItsRussianPluralFadesInWithItsSoundAndHides()
        {
            using (var scene = TestScene.Start(firstStart: false))
            {
                var score = scene.Get<ScoreKarManager>();
                var text = Part<TextMeshProUGUI>(score, "scoreContainer");
                var group = Part<CanvasGroup>(score, "scoreCanvasGroup");
                // Russian plural: 1 takes "балл", 3 "балла", and 11 takes "баллов" like 100 even
                // though it ends in 1.
                foreach (var (points, shown) in new[] { (1, "1 балл"), (3, "3 балла"), (11, "11 баллов"), (100, "100 баллов") })
                {
                    score.ShowScore(0, points);
                    Assert.Equal(shown, text.text);
                }
                // Modes 1 to 4 draw a random score from their range; mode 0 shows the given
                // points.
                foreach (var (mode, low, high) in new[] { (1, 50, 75), (2, 76, 85), (3, 86, 95), (4, 96, 100) })
                {
                    score.ShowScore(mode);
                    Assert.InRange(int.Parse(text.text.Split(' ')[0]), low, high);
                }

                var dropdown = Part<TMP_Dropdown>(score, "modeDropdown");
                var field = Part<TMP_InputField>(score, "scoreInputdield");
                // Called without arguments, the score comes from the dropdown and the input field.
                // Dropdown 0 shows nothing, so the text stays empty.
                text.text = "";
                score.ShowScore();
                Assert.Equal("", text.text);
                dropdown.value = 1;
                field.text = "87";
                score.ShowScore();
                Assert.Equal("87 баллов", text.text);
                // Text that is not a number gives 100.
                field.text = "много";
                score.ShowScore();
                Assert.Equal("100 баллов", text.text);

                var sound = score.GetComponent<AudioSource>();
                // After 0.35 s the score is fully shown and its sound plays at full volume. About
                // 2.75 s after the start it is hidden and silent.
                TestScene.Seconds(0.35f);
                Assert.Equal(1f, group.alpha);
                Assert.True(sound.isPlaying);
                Assert.Equal(1f, sound.volume);
                TestScene.Seconds(2.4f);
                Assert.Equal(0f, group.alpha);
                Assert.False(sound.isPlaying);

                // Новые очки, пока прежние гаснут: показаны и звучат
                score.ShowScore(0, 5);
                // At 2.35 s the first score is still fading out when the next one arrives.
                TestScene.Seconds(2.35f);
                score.ShowScore(0, 7);
                TestScene.Seconds(0.35f);
                Assert.Equal(1f, group.alpha);
                Assert.True(sound.isPlaying);
            }
        }

        [Fact]
        public void LinksAndAddressesOpen()
        {
            var output = new StringWriter();
            string address;
            var console = Console.Out;
            using (var scene = TestScene.Start(firstStart: false))
            {
                // OpenURL lands as "OpenURL: <url>" lines on the console here, so the console is
                // captured. It is restored in finally so later tests do not write into this
                // writer.
                Console.SetOut(output);
                try
                {
                    // Адрес веб-пульта, который пишет FileServer
                    address = scene.Get<ClickTMPToOpenURL>().GetComponent<TMP_Text>().text;
                    scene.Get<ClickTMPToOpenURL>().OnPointerClick(Pointer(0, 0));
                    var link = scene.Get<TMP_LinkOpener>().GetComponent<TMP_Text>();
                    link.text = "Пишите <link=\"https://t.me/dev_contact\">в телеграм</link>";
                    link.transform.position = new Vector3(300, 300);
                    // The first click lands on the link; the one at (900, 900) misses the text and
                    // opens nothing. Together with the address click that makes exactly two lines.
                    scene.Get<TMP_LinkOpener>().OnPointerClick(Pointer(310, 300));
                    scene.Get<TMP_LinkOpener>().OnPointerClick(Pointer(900, 900));
                }
                finally
                {
                    Console.SetOut(console);
                }
                var opened = output.ToString().Split('\n').Where(l => l.StartsWith("OpenURL: ")).ToList();
                // Numeric host and a port of 80 followed by two digits.
                Assert.Matches(@"^http://[\d.]+:80\d\d/$", address);
                Assert.Equal(new[] { "OpenURL: " + address, "OpenURL: https://t.me/dev_contact" }, opened);
            }
        }
    }
}
