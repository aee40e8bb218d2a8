using UnityEngine;
using UnityEngine.UIElements;

// Главное окно на UI Toolkit: элементы строятся кодом на корне UIDocument
public class InitUIToolkit : MonoBehaviour
{
    public static InitUIToolkit Instance;

    public VisualElement root;
    public TextField searchField;
    public ListView collectionList;
    public ListView playlistList;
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
    }

    private T Add<T>(T element, string elementName) where T : VisualElement
    {
        element.name = elementName;
        root.Add(element);
        return element;
    }

    public void UpdateViewFromExternalCollections()
    {
        // Заполняется в issue 7 (The main window)
    }

    public void SetScrollSens(float sens)
    {
        // Заполняется в issue 7 (The main window)
    }
}
