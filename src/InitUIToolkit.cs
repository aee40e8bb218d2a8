using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Главное окно на UI Toolkit: элементы строятся кодом на корне UIDocument
public class InitUIToolkit : MonoBehaviour
{
    public static InitUIToolkit Instance;

    [SerializeField] private GameObject addCollectionPrefab; // форма добавления коллекции
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private Canvas QRCanvas; // холст с QR веб-пульта

    public VisualElement root;
    public TextField searchField;
    public ListView collectionList;
    public ListView playlistList;
    public VisualElement collectionsMenu;
    public Button playlistStartBtn;
    public Button secscreenBtn;
    public Button remoteBtn;
    public Button audiophoneMuteBtn;
    public Button videophoneMuteBtn;
    public Slider MainVolume;
    public Slider track1VolumeSlider;
    public Slider track2VolumeSlider;
    public Slider track3VolumeSlider;
    public Slider audioPhoneSliderVolume;

    private void Awake()
    {
        Instance = this;
        root = GetComponent<UIDocument>().rootVisualElement;

        searchField = Add(new TextField(), "searchField");
        collectionList = Add(new ListView(), "collectionList");
        playlistList = Add(new ListView(), "playlistList");
        collectionsMenu = Add(new VisualElement(), "collectionsMenu");
        playlistStartBtn = Add(new Button(), "playlistStartBtn");
        secscreenBtn = Add(new Button(), "secscreenBtn");
        remoteBtn = Add(new Button(), "remoteBtn");
        audiophoneMuteBtn = Add(new Button(), "audiophoneMuteBtn");
        videophoneMuteBtn = Add(new Button(), "videophoneMuteBtn");
        MainVolume = Add(new Slider(0f, 1f) { value = 1f }, "MainVolume");
        track1VolumeSlider = Add(new Slider(0f, 1f) { value = 1f }, "track1VolumeSlider");
        track2VolumeSlider = Add(new Slider(0f, 1f) { value = 1f }, "track2VolumeSlider");
        track3VolumeSlider = Add(new Slider(0f, 1f) { value = 1f }, "track3VolumeSlider");
        audioPhoneSliderVolume = Add(new Slider(0f, 1f) { value = 1f }, "audioPhoneSliderVolume");

        // Список коллекции: трек запускается щелчком или двойным щелчком (doubleClickStartTracks)
        collectionList.RegisterCallback<ClickEvent>(_ =>
        {
            if (!ApplicationData.doubleClickStartTracks) StartSelectedTrack();
        });
        collectionList.itemsChosen += _ =>
        {
            if (ApplicationData.doubleClickStartTracks) StartSelectedTrack();
        };
        searchField.RegisterValueChangedCallback(_ => FilterCollection());

        playlistStartBtn.clicked += () =>
        {
            if (ApplicationData.playPlaylist) ApplicationData.playlistController.StopPlaylist(true);
            else ApplicationData.playlistController.StartPlaylist();
        };
        secscreenBtn.clicked += () => ApplicationData.secondScreen.ToggleSecondDisplay(secscreenBtn);
        remoteBtn.clicked += () => QRCanvas.enabled = true;
        audiophoneMuteBtn.clicked += () =>
        {
            var toggle = ApplicationData.viewPrefController.audioPhoneToggleCoffee;
            toggle.isOn = audiophoneMuteBtn.ClassListContains("active");
        };
        videophoneMuteBtn.clicked += () =>
        {
            var toggle = ApplicationData.viewPrefController.videoCoffeeToggleAudio;
            toggle.isOn = videophoneMuteBtn.ClassListContains("active");
        };

        MainVolume.RegisterValueChangedCallback(e =>
        {
            ApplicationData.masterVolume = e.newValue;
            ApplicationData.KARAOKECONTROLLER.UpdateVolume();
        });
        foreach (var slider in new[] { track1VolumeSlider, track2VolumeSlider, track3VolumeSlider })
            slider.RegisterValueChangedCallback(e => ApplicationData.KARAOKECONTROLLER.UpdateVolume());
        audioPhoneSliderVolume.RegisterValueChangedCallback(e => ApplicationData.audioSourceBackground.SetVolume(e.newValue));
    }

    private T Add<T>(T element, string elementName) where T : VisualElement
    {
        element.name = elementName;
        root.Add(element);
        return element;
    }

    private void StartSelectedTrack()
    {
        var row = collectionList.GetRootElementForIndex(collectionList.selectedIndex);
        if (row?.userData is ValueTuple<string, string, int, string> item)
            ApplicationData.KARAOKECONTROLLER.StartKFN(item.Item1);
    }

    // Поиск: в списке остаются треки текущей коллекции, в названии которых есть все слова из поля поиска
    public void FilterCollection()
    {
        var words = searchField.value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => FileServer.RemoveDiacritics(w).ToLowerInvariant()).ToArray();
        collectionList.itemsSource = ApplicationData.collectionController._currentCollection.list
            .Where(t => words.All(w => FileServer.RemoveDiacritics(t.name).ToLowerInvariant().Contains(w)))
            .ToList();
        collectionList.Rebuild();
    }

    // Меню коллекций: локальная, избранное, добавленные и добавление новой
    public void UpdateViewFromExternalCollections()
    {
        var controller = ApplicationData.collectionController;
        collectionsMenu.Clear();
        MenuItem("Tracks", controller.LoadLocalCollection);
        MenuItem("Favourites", controller.LoadFavouriteCollection);
        foreach (var collection in ApplicationData.globalKaraokeLists)
        {
            string name = collection.playlistInfo.Name;
            MenuItem(name, () => controller.UpdateViewFromExternalCollections(name));
        }
        MenuItem("Добавить из папки", () => OpenAddCollection().SetupForFolder());
        MenuItem("Добавить FTP", () => OpenAddCollection().SetupForFTP());
        MenuItem("Добавить HTTP", () => OpenAddCollection().SetupForHTTP());
    }

    private void MenuItem(string text, Action action)
    {
        collectionsMenu.Add(new Button(action) { text = text, name = text });
    }

    private AddExtCollectionFromPrefab OpenAddCollection()
    {
        return Instantiate(addCollectionPrefab, dialogCanvas).GetComponent<AddExtCollectionFromPrefab>();
    }

    // Чувствительность прокрутки списков
    public void SetScrollSens(float sens)
    {
        foreach (var list in new[] { collectionList, playlistList })
            list.Q<ScrollView>().mouseWheelScrollSize = 18f * sens;
    }
}
