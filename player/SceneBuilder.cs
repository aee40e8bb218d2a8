using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Vocalise.Player
{
    // Сцена, как её держал бы Unity: объект на каждый контроллер с его полями, виджеты и префабы.
    public sealed class SceneBuilder : IDisposable
    {
        private readonly List<GameObject> _roots = new List<GameObject>();
        private readonly Dictionary<string, Object> _shared = new Dictionary<string, Object>();
        private readonly List<Component> _components = new List<Component>();
        private bool _inPrefab;

        // Порядок — как порядок выполнения скриптов: сначала те, кто регистрируется в ApplicationData.
        private static readonly Type[][] SceneObjects =
        {
            new[] { typeof(UnityEngine.UIElements.UIDocument), typeof(InitUIToolkit), typeof(UIToolkitToCanvas) },
            new[] { typeof(KARAOKECONTROLLER) },
            new[] { typeof(AudioSourceBackground) },
            new[] { typeof(VideoPlayerBackground) },
            new[] { typeof(CollectionController) },
            new[] { typeof(StringInfo) },
            new[] { typeof(GameUpdater) },
            new[] { typeof(PlaylistController) },
            new[] { typeof(SeconddScreen) },
            new[] { typeof(NetworkDropdownFiller) },
            new[] { typeof(FileServer) },
            new[] { typeof(ScoreKarManager) },
            new[] { typeof(HotkeyManager) },
            new[] { typeof(TabsController) },
            new[] { typeof(CanvasDivider) },
            new[] { typeof(ResolutionSwitch) },
            new[] { typeof(DragDropReceiver) },
            new[] { typeof(TextMeshProUGUI), typeof(TextMarquee) },
            new[] { typeof(TextMeshProUGUI), typeof(TMP_LinkOpener) },
            new[] { typeof(FavouriteCollectionController) },
            new[] { typeof(SingleInstanceFileReceiver) },
            new[] { typeof(UnityMainThreadDispatcher) },
            new[] { typeof(ViewPrefController) },
            new[] { typeof(CommandLine) },
        };

        // Слушатели, назначенные в инспекторе: контроллер, его поле-виджет и метод контроллера.
        private static readonly (Type owner, string widget, string method)[] Listeners =
        {
            (typeof(GameUpdater), "buttonForseUpdate", nameof(GameUpdater.ForceUpdate)),
            (typeof(ViewPrefController), "videoCoffeeToggle", nameof(ViewPrefController.videoPhoneCoffeeBreakeToggleChoose)),
            (typeof(ViewPrefController), "videoCoffeeToggleAudio", nameof(ViewPrefController.videoPhoneAudioToggleChoose)),
            (typeof(ViewPrefController), "audioPhoneToggleCoffee", nameof(ViewPrefController.audioPhoneCoffeeBreakeToggleChoose)),
            (typeof(ViewPrefController), "videoFromKfnToggle", nameof(ViewPrefController.videoFromKfnToggleChoose)),
            (typeof(ViewPrefController), "videoPhoneDurationPicture", nameof(ViewPrefController.videoPhoneDurationPictureChange)),
            (typeof(ViewPrefController), "karaokeDelay", nameof(ViewPrefController.KaraokeDelayChange)),
            (typeof(ViewPrefController), "fontSize", nameof(ViewPrefController.fontSizeChoose)),
            (typeof(ViewPrefController), "fontSizeSlider", nameof(ViewPrefController.fontSizeSliderChoose)),
            (typeof(ViewPrefController), "darkBackgroundKar", nameof(ViewPrefController.darkBackgroundKarToggleChoose)),
            (typeof(ViewPrefController), "darkBackgroundLyrSlider", nameof(ViewPrefController.darkBackgroundKarToggleChoose)),
            (typeof(ViewPrefController), "upperCase", nameof(ViewPrefController.upperCaseToggleChoose)),
            (typeof(ViewPrefController), "typeAnimationTMP_Dd", nameof(ViewPrefController.typeAnimationTMP_DdChoose)),
            (typeof(ViewPrefController), "logoToggle", nameof(ViewPrefController.logoToggleChoose)),
            (typeof(ViewPrefController), "logoToggleCoffee", nameof(ViewPrefController.logoToggleCoffeeChoose)),
            (typeof(ViewPrefController), "marquee", nameof(ViewPrefController.marqueeChoose)),
            (typeof(ViewPrefController), "marqueeToggle", nameof(ViewPrefController.marqueeToggleChoose)),
            (typeof(ViewPrefController), "marqueeToggleCoffee", nameof(ViewPrefController.marqueeCoffeeBreakeToggle)),
            (typeof(ViewPrefController), "playlistDelay", nameof(ViewPrefController.playlistDelayChoose)),
            (typeof(ViewPrefController), "showNextTrackTittleToggle", nameof(ViewPrefController.ShowNextTrackTittleToggle)),
            (typeof(ViewPrefController), "doubleClickStartTracksToggle", nameof(ViewPrefController.doubleClickStartTracksToggleChoose)),
            (typeof(ViewPrefController), "findAllTabsToggle", nameof(ViewPrefController.findAllTabsToggleChoose)),
            (typeof(ViewPrefController), "scrollSensSlider", nameof(ViewPrefController.ScrollSensChoose)),
            (typeof(ViewPrefController), "hideTittleToggle", nameof(ViewPrefController.hideTittleToggleChoose)),
            (typeof(ViewPrefController), "showQRAtStart", nameof(ViewPrefController.showQRAtStartToggleChoose)),
            (typeof(ViewPrefController), "tooltipsToggle", nameof(ViewPrefController.tooltipsToggleChoose)),
            (typeof(ViewPrefController), "orderDelayTMP", nameof(ViewPrefController.OrderDelayChoose)),
            (typeof(ViewPrefController), "checkUpdateToggle", nameof(ViewPrefController.checkUpdateToggleChoose)),
        };

        // Кнопки настроек без поля в контроллере: кнопка на каждый метод.
        private static readonly string[] SettingsButtons =
        {
            nameof(ViewPrefController.videoPhoneFolderChoose), nameof(ViewPrefController.videoPhoneCoffeeBreakeFolderChoose),
            nameof(ViewPrefController.audioPhoneFolderChoose), nameof(ViewPrefController.basePathChoose),
            nameof(ViewPrefController.fontChoose), nameof(ViewPrefController.logoChoose),
            nameof(ViewPrefController.colorFutureChoose), nameof(ViewPrefController.colorPastChoose),
            nameof(ViewPrefController.colorNextChoose), nameof(ViewPrefController.colorSave),
            nameof(ViewPrefController.DeleteAllPlayerPrefs),
        };

        // Поля под другим именем, что указывают на тот же объект сцены.
        private static readonly Dictionary<string, string> SameObject = new Dictionary<string, string>
        {
            ["tmpToUpdate"] = "tmp3KaraokeLine",
            ["tmp3KaraokeLineToUpdateOutline"] = "tmp3KaraokeLine",
            ["tittleNextTrack"] = "nextTrackNameTXT",
            ["canvasQR"] = "QRCanvas",
            ["scorePointsTMP"] = "scoreInputdield",
            ["modeScoreTMP"] = "modeDropdown",
        };

        public static SceneBuilder Build()
        {
            Engine.Init();
            var scene = new SceneBuilder();
            scene.Populate();
            foreach (var root in scene._roots) root.SetActive(true);
            return scene;
        }

        public GameObject Prefab(string name) => (GameObject)_shared[name];

        public T Get<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();

        public void Dispose() => Engine.Shutdown();

        private void Populate()
        {
            var canvas = Root("Canvas", typeof(Canvas));
            var screen = (RectTransform)canvas.transform;
            screen.sizeDelta = new Vector2(Screen.width, Screen.height);
            screen.position = new Vector3(Screen.width / 2f, Screen.height / 2f);
            _shared["dialogCanvas"] = Child(canvas.transform, "DialogCanvas", typeof(Canvas)).transform;
            _shared["dialogPrefab"] = Prefab<Dialog>("Dialog").gameObject;
            _shared["hotkeyElementPrefab"] = HotkeyRowPrefab();
            _shared["addCollectionPrefab"] = AddCollectionPrefab();
            _shared["contextMenuPrefab"] = Prefab<PrefabContextMenu>("ContextMenu").gameObject;
            _shared["trackPrefab"] = Prefab<prefabTrack>("Track").gameObject;

            // Настройки: вкладки и кнопки вкладок
            var tabs = Child(canvas.transform, "canvasOfTabs", typeof(Canvas));
            var tabButtons = Child(canvas.transform, "canvasOfButtons");
            foreach (var tab in new[] { "Фон", "Текст", "Экран", "Прочее" })
            {
                Child(tabs.transform, tab, typeof(Canvas));
                Widget(typeof(Button), tabButtons.transform, tab);
            }
            _shared["canvasOfTabs"] = tabs.GetComponent<Canvas>();
            _shared["canvasOfButtons"] = tabButtons;
            _shared["darkBackgroundKarContainer"] = Child(canvas.transform, "DarkBackground", typeof(Image), typeof(CanvasGroup)).GetComponent<Image>();

            foreach (var types in SceneObjects)
            {
                var go = Child(canvas.transform, types.Last().Name);
                _components.AddRange(types.Select(go.AddComponent));
            }
            var marquee = _components.OfType<TextMarquee>().First();
            _shared["marqueeTMP"] = marquee.GetComponent<TextMeshProUGUI>();
            foreach (var c in _components.ToList()) Fill(c);
            marquee.transform.SetParent(((GameObject)_shared["marqueeContainer"]).transform);
            ((Component)_shared["nextTrackNameTXT"]).gameObject.AddComponent<CanvasGroup>();
            ((Component)_shared["textUtl"]).gameObject.AddComponent<ClickTMPToOpenURL>();
            ((Canvas)_shared["QRCanvas"]).enabled = false;

            var settings = _components.OfType<ViewPrefController>().First();
            // Палитра закрыта до выбора цвета, кнопка сохранения цвета закрывает её
            var picker = ((Component)Field(settings, "flexibleColorPickerCanvas")).gameObject;
            picker.SetActive(false);
            foreach (var method in SettingsButtons)
            {
                var onClick = ((Button)Widget(typeof(Button), settings.transform, method)).onClick;
                onClick.AddPersistentListener(settings, method);
                if (method == nameof(ViewPrefController.colorSave)) onClick.AddPersistentListener(picker, nameof(GameObject.SetActive), false);
            }
            ((TMP_Dropdown)Field(settings, "typeAnimationTMP_Dd")).AddOptions(new List<string> { "Обычное заполнение", "Заполнение с глитчами", "Заполнение тикером" });
            ((TMP_Dropdown)Field(settings, "modeScoreTMP")).AddOptions(new List<string> { "Не показывать", "Из поля", "50–75", "76–85", "86–95", "96–100" });
            Range((Slider)Field(settings, "fontSizeSlider"), 10f, 300f, true);
            Range((Slider)Field(settings, "darkBackgroundLyrSlider"), 0f, 1f, false);
            Range((Slider)Field(settings, "scrollSensSlider"), 0.1f, 5f, false);
            foreach (var (owner, widget, method) in Listeners)
            {
                var target = _components.First(owner.IsInstanceOfType);
                Event(Field(target, widget)).AddPersistentListener(target, method);
            }
            Event(Field(settings, "scorePointsTMP")).AddPersistentListener(settings, nameof(ViewPrefController.scorePointsTMPChoose), Field(settings, "scorePointsTMP"));
            Event(Field(settings, "modeScoreTMP")).AddPersistentListener(settings, nameof(ViewPrefController.modeScoreTMPChoose), Field(settings, "modeScoreTMP"));
            ((Selectable)Field(_components.OfType<GameUpdater>().First(), "buttonForseUpdate")).interactable = false;
            var score = _components.OfType<ScoreKarManager>().First();
            SetField(score, "showScoreClip", AudioClip.Create("score", 44100, 1, 44100, false));
            ((CanvasGroup)Field(score, "scoreCanvasGroup")).alpha = 0f;
        }

        private static void Range(Slider slider, float min, float max, bool wholeNumbers)
        {
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
        }

        private static void SetField(Component owner, string name, object value)
            => owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(owner, value);

        private static Object Field(Component owner, string name)
            => (Object)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);

        private static UnityEngine.Events.UnityEventBase Event(Object widget) => widget switch
        {
            Button button => button.onClick,
            Toggle toggle => toggle.onValueChanged,
            Slider slider => slider.onValueChanged,
            TMP_InputField field => field.onEndEdit,
            TMP_Dropdown dropdown => dropdown.onValueChanged,
            _ => throw new ArgumentException("no event on " + widget)
        };

        // Префаб из одного компонента с его полями.
        private T Prefab<T>(string name) where T : Component
        {
            _inPrefab = true;
            var component = Prefabs.Create(name).AddComponent<T>();
            Fill(component);
            _inPrefab = false;
            return component;
        }

        private GameObject AddCollectionPrefab()
        {
            var form = Prefab<AddExtCollectionFromPrefab>("AddCollection");
            var root = form.gameObject;
            Event(Field(form, "folderBtn")).AddPersistentListener(form, nameof(AddExtCollectionFromPrefab.OpenFolder));
            ((Button)Widget(typeof(Button), root.transform, "SendBtn")).onClick.AddPersistentListener(form, nameof(AddExtCollectionFromPrefab.SendRequest));
            ((Button)Widget(typeof(Button), root.transform, "CancelBtn")).onClick.AddPersistentListener(form, nameof(AddExtCollectionFromPrefab.Destroy));
            return root;
        }

        private GameObject HotkeyRowPrefab()
        {
            var root = Prefabs.Create("HotkeyRow");
            Widget(typeof(TextMeshProUGUI), root.transform, "ActionName");
            Widget(typeof(TextMeshProUGUI), root.transform, "Keys");
            Widget(typeof(Button), root.transform, "Record");
            return root;
        }

        // Поля сцены: общий объект с тем же именем, контроллер сцены этого типа или новый виджет.
        private void Fill(Component component)
        {
            for (var type = component.GetType(); type.Assembly == typeof(ApplicationData).Assembly; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField));
                    if (!serialized || !typeof(Object).IsAssignableFrom(field.FieldType) || (Object)field.GetValue(component) != null) continue;
                    field.SetValue(component, Resolve(field, component.transform));
                }
            }
        }

        // Поле с тем же именем у другого компонента получает тот же объект.
        private Object Resolve(FieldInfo field, Transform owner)
        {
            var type = field.FieldType;
            if (SameObject.TryGetValue(field.Name, out var same) && _shared.TryGetValue(same, out var other))
                return type == typeof(GameObject) ? ((Component)other).gameObject : other;
            if (_shared.TryGetValue(field.Name, out var shared) && type.IsInstanceOfType(shared)) return shared;
            if (typeof(MonoBehaviour).IsAssignableFrom(type) && type.Assembly == typeof(ApplicationData).Assembly)
                return _components.FirstOrDefault(type.IsInstanceOfType);
            var fresh = Fresh(type, field.Name, owner);
            if (fresh != null && !_inPrefab) _shared[field.Name] = fresh;
            return fresh;
        }

        private Object Fresh(Type type, string name, Transform owner)
        {
            if (type == typeof(GameObject)) return Child(owner, name, typeof(CanvasGroup));
            if (type == typeof(Transform) || type == typeof(RectTransform)) return Child(owner, name).transform;
            if (type == typeof(RenderTexture)) return new RenderTexture(1920, 1080, 24);
            if (type == typeof(UnityEngine.UIElements.PanelSettings)) return ScriptableObject.CreateInstance<UnityEngine.UIElements.PanelSettings>();
            if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract) return Widget(type, owner, name);
            return null;
        }

        // Виджет, как его создаёт меню Unity: у кнопки — картинка и подпись.
        private Component Widget(Type type, Transform parent, string name)
        {
            var go = Child(parent, name);
            if (typeof(Selectable).IsAssignableFrom(type)) go.AddComponent<Image>();
            var widget = go.AddComponent(type);
            if (type == typeof(Button)) Child(go.transform, "Text", typeof(TextMeshProUGUI));
            return widget;
        }

        private GameObject Root(string name, params Type[] types)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            _roots.Add(go);
            foreach (var t in types) go.AddComponent(t);
            return go;
        }

        private static GameObject Child(Transform parent, string name, params Type[] types)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            foreach (var t in types) go.AddComponent(t);
            return go;
        }
    }
}
