/*
 * Keeps the karaoke app's display and playback settings in PlayerPrefs, copies them into shared
 * ApplicationData fields, and applies them at once to on-screen text, images and background media.
 * At Start the component registers itself in ApplicationData, runs loadPreferenceFromPlayerPrefs
 * to fill every control and shared value from stored keys or coded defaults, and then subscribes
 * to the color picker. After that, each public handler reacts to one settings control: it reads
 * the input (numbers are parsed and range-checked), writes the ApplicationData field and the
 * PlayerPrefs key, and applies the effect, often depending on whether KARAOKECONTROLLER is playing
 * or paused. Changing either member of three toggle pairs (video sound and background music, logo
 * and break logo, marquee and break marquee) switches the other one off through SetToggleValue,
 * which sets a toggle without running its listeners. Booleans are stored through the nested
 * PlayerPrefsHelper as 1 or 0 integers.
 */
using System;
using System.Linq;
using NKStudio;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using TMPro;

/// <summary>
/// The serialized fields bind settings-screen controls and the display objects they drive, while
/// the live values that other code reads are kept in ApplicationData rather than in this component.
/// </summary>
public class ViewPrefController : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI
        videoFolderBackground; // папка в которой хранятся все видео которые проигрываются в качестве заставки
    [SerializeField] private TextMeshProUGUI
        videoFolderCoffee; // папка в которой хранятся все видео которые проигрываются в качестве перерыва
    [SerializeField] private Toggle videoCoffeeToggle; // переключатель Проигрывать только видео
    [SerializeField] public Toggle videoCoffeeToggleAudio; // переключатель Проигрывать видео и музыку
    [SerializeField] private TMP_InputField videoPhoneDurationPicture; // длительность отображения картинок заставки
    [SerializeField] private TMP_InputField karaokeDelay; // задержка запуска музла относительно включения заставки
    [SerializeField] private Toggle videoFromKfnToggle; // использовать ролики из папки kfn
    [SerializeField] private TextMeshProUGUI
        audioPhoneFolder; // папка в которой хранятся все аудиофайлы, которые будут проигрываться в качестве заставки
    [SerializeField] public Toggle audioPhoneToggleCoffee; // переключатель Режим заставки - проигрывать музыку
    [SerializeField] private TextMeshProUGUI font; // путь к файлу со шрифтом
    [SerializeField] private TMP_InputField fontSize; //размер шрифта караоке
    [SerializeField] private Slider fontSizeSlider;
    [SerializeField] private Image colorFuture; //цвет будущих символов
    [SerializeField] private Image colorPast; // цвет уже пропетых
    [SerializeField] private Image colorNext; // цвет будущей строки
    private int colorChoose; // 1 - цвет будущих символов; 2 - цвет уже пропетых; 3 - цвет будущей строки
    /// <summary>
    /// Updated only by OnColorChanged; colorSave copies it into whichever of the three color slots
    /// colorChoose names.
    /// </summary>
    private Color selectedColor; // выбранный цвет
    [SerializeField] private FlexibleColorPicker flexibleColorPicker; // color Picker
    [SerializeField] private Canvas flexibleColorPickerCanvas;
    [SerializeField] private Toggle darkBackgroundKar; // переключатель Фон для строк караоке 
    [SerializeField] private Slider darkBackgroundLyrSlider; // слайдер прозрачности фона для строк караоке
    [SerializeField] private Toggle upperCase; // переключатель верхнего регистра
    [SerializeField] private TMP_Dropdown typeAnimationTMP_Dd; // подсветка строк: Обычное заполнение, Заполнение с глитчами, Заполнение тикером
    [SerializeField] private TextMeshProUGUI logo; // путь к файлу картинки лого
    [SerializeField] private Toggle logoToggle; // переключатель Отображать лого
    [SerializeField] private Toggle logoToggleCoffee; // переключатель Отображать лого на перерыве (заставке)
    [SerializeField] private TMP_InputField marquee; //  бегущая строка
    [SerializeField] private Toggle marqueeToggle; // переключатель Отображать бегушку
    [SerializeField] private Toggle marqueeToggleCoffee; // переключатель Отображать бегушку на перерыве
    [SerializeField] private TMP_InputField playlistDelay; // длительность заставки в плейлисте
    [SerializeField] private Toggle showNextTrackTittleToggle; // переключатель Показывать название следующего трека
    [SerializeField] private Toggle doubleClickStartTracksToggle; // переключатель двойной клик для запуска треков
    [SerializeField] private Toggle findAllTabsToggle; // переключатель определения и вывода всех языковых вкладок
    [SerializeField] private TextMeshProUGUI marqueeTMP; // бегущая строка
    [SerializeField] private GameObject marqueeContainer; // контейнер бегущей строки
    [SerializeField] private Image logoImage; // лого
    [SerializeField] private GameObject tittleNextTrack; //  пустой префаб под  название следующего трека
    [SerializeField] private TextMeshProUGUI scrollSensTMP; // отображение чувствительности к мыши
    [SerializeField] private Slider scrollSensSlider; // слайдер чувствительности к мыши
    [SerializeField] private Toggle hideTittleToggle; // переключатель Скрывать название 
    [SerializeField] private Toggle showQRAtStart; // переключатель Показывать QR при запуске
    [SerializeField] private Toggle tooltipsToggle; // переключатель Подсказки
    [SerializeField] private Transform dialogCanvas; //  модалка dialog для отображения ошибок и информации
    [SerializeField] private GameObject dialogPrefab; // префаб диалога 
    [SerializeField] private TMP_InputField scorePointsTMP; // очки за пропеваемый слог 0 - 100
    [SerializeField] private TMP_Dropdown modeScoreTMP; // Scoring Mode: 0 - Count notes, 1 - Only on notes
    [SerializeField] private TMP_Dropdown
        networkChooseDdTMP; // network Choose: 0 - local media, 1 - data Center, 2 - atmoHost
    [SerializeField] private TMP_InputField orderDelayTMP; // задержка для Artist Order Delay
    [SerializeField] private Toggle checkUpdateToggle; // переключатель проверки обновлений
    [SerializeField] private TextMeshProUGUI basePathTMP; // путь к ресурсам в сети
    [SerializeField] private TextMeshProUGUI tmpToUpdate; // tmp для обновления при смене типа подсветки
    [SerializeField] private TextMeshProUGUI scoreTMPToUpdateOutline; // лейбл для обновления очков
    [SerializeField] private TextMeshProUGUI TittleTMPToUpdateOutline; // лейбл для обновления обводки
    [SerializeField] private TextMeshProUGUI NextTrackTMPToUpdateOutline; // лейбл для обновления обводки
    [SerializeField] private TextMeshProUGUI CoutdownTMPToUpdateOutline; // лейбл для обновления обводки
    [SerializeField] private TextMeshProUGUI tmp3KaraokeLineToUpdateOutline; // tmp для обновления при смене шрифта
    [SerializeField] private TextMeshProUGUI line1PastKaraokeToUpdateOutline; // tmp для обновления при смене шрифта
    [SerializeField] private TextMeshProUGUI line1FutureKaraokeToUpdateOutline; // tmp для обновления при смене шрифта
    [SerializeField] private TextMeshProUGUI line2PastKaraokeToUpdateOutline; // tmp для обновления при смене шрифта
    [SerializeField] private TextMeshProUGUI line2FutureKaraokeToUpdateOutline; // tmp для обновления при смене шрифта
    [SerializeField] private Image darkBackgroundKarContainer; // контейнер фона для безопасной области
    [SerializeField] private Canvas canvasQR; // холст на котором отображается QR

    private void Start()
    {
        // Registration comes before the load so other components can reach this controller through
        // ApplicationData, and the color listener is attached last, after every stored value has
        // been applied.
        ApplicationData.viewPrefController = this;
        loadPreferenceFromPlayerPrefs();
        // Устанавливаем обработчик события изменения цвета
        flexibleColorPicker.onColorChange.AddListener(OnColorChanged);
    }

    public void DeleteAllPlayerPrefs()
    {
        // DeleteAll wipes every PlayerPrefs key, including ones this class never writes, and the
        // reload then sends each control back to the defaults coded in the load methods, e.g. font
        // size 100, playlist delay 1000 and order delay 60.
        PlayerPrefs.DeleteAll();
        loadPreferenceFromPlayerPrefs();
    }


    //выбор папки с роликами
    public async void videoPhoneFolderChoose()
    {
        string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

        // A null or empty result from the dialog leaves the current folder, file list and stored
        // key unchanged.
        if (string.IsNullOrEmpty(folderPath))
            return;
        // Two scans are joined with Concat, which keeps their order: mp4, mov, jpg and jpeg
        // results come first and png results follow.
        var allFilesAndPictures = ApplicationData.FindAllExtFiles(folderPath, "mp4", "mov", "jpg", "jpeg")
            .Concat(ApplicationData.FindAllExtFiles(folderPath, "png")).ToList();
        // A folder with no matching media only shows a warning; nothing is stored and the previous
        // folder keeps playing.
        if (allFilesAndPictures.Count == 0)
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "В папке не найдено медиафайлов");
        }
        else
        {
            videoFolderBackground.text = folderPath;
            ApplicationData.videoPhoneFolder = folderPath;
            ApplicationData.backgroundFiles = allFilesAndPictures;
            PlayerPrefs.SetString("videoPhoneFolder", folderPath);
            PlayerPrefs.Save();
            // The condition reduces to break mode off or a track playing. E.g. break mode on while
            // idle skips the restart, since the idle screen then plays the break folder instead.
            if (ApplicationData.videoPhoneCoffeeBreakeToggle == false ||
                (ApplicationData.videoPhoneCoffeeBreakeToggle == true && ApplicationData.KARAOKECONTROLLER.isPlaying))
                ApplicationData.videoPlayerBackground.PlayBackgroundFolder();
        }
    }

    // выбор папки с роликами перерыва
    public async void videoPhoneCoffeeBreakeFolderChoose()
    {
        string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

        if (string.IsNullOrEmpty(folderPath))
            return;
        // Same scan as the main background folder: videos and jpg/jpeg first, png last.
        var allFilesAndPictures = ApplicationData.FindAllExtFiles(folderPath, "mp4", "mov", "jpg", "jpeg")
            .Concat(ApplicationData.FindAllExtFiles(folderPath, "png")).ToList();
        // An empty folder only warns; the previous break folder, list and key stay in place.
        if (allFilesAndPictures.Count == 0)
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "В папке не найдено медиафайлов");
        }
        else
        {
            videoFolderCoffee.text = folderPath;
            ApplicationData.videoPhoneCoffeeBreakeFolder = folderPath;
            ApplicationData.backgroundCoffeeBreakeFiles = allFilesAndPictures;
            PlayerPrefs.SetString("videoPhoneCoffeeBreakeFolder", folderPath);
            PlayerPrefs.Save();
            // The new break folder starts at once only while nothing is playing and break mode is
            // on; during a track the list is just replaced.
            if (ApplicationData.KARAOKECONTROLLER.isPlaying == false &&
                ApplicationData.videoPhoneCoffeeBreakeToggle == true)
                ApplicationData.videoPlayerBackground
                    .PlayCoffeeBreakeFolder();
        }
    }
    
    // выбор длительности отображения картинок
    public void videoPhoneDurationPictureChange()
    {
        var strVideoPhoneDurationPicture = videoPhoneDurationPicture.text;
        // int.Parse throws on non-digits, empty text or overflow, and the explicit throw sends
        // zero and negatives to the same catch, so "0", "-3" and "abc" all end as 10.
        try
        {
            ApplicationData.videoPhoneDurationPicture = int.Parse(strVideoPhoneDurationPicture);
            if (ApplicationData.videoPhoneDurationPicture <= 0)
                throw new Exception();
        }
        catch
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Значение должно быть положительным числом больше нуля");
            videoPhoneDurationPicture.text = "10";
            ApplicationData.videoPhoneDurationPicture = 10;
        }

        // Runs after either path, so the fallback 10 is stored as well as a valid value; this
        // method does not call PlayerPrefs.Save itself.
        PlayerPrefs.SetInt("videoPhoneDurationPicture", ApplicationData.videoPhoneDurationPicture);
    }
    
    
    // задержка запуска музла от старта видео
    public void KaraokeDelayChange()
    {
        var strKaraokeDelay = karaokeDelay.text;

        // The accepted range is -2000 to 2000 inclusive; "2001", "-2500" or "x" show the warning
        // and reset to -1, the same value the loader uses when no key exists.
        try
        {
            ApplicationData.karaokeDelay = int.Parse(strKaraokeDelay);
            if (ApplicationData.karaokeDelay < -2000 || ApplicationData.karaokeDelay > 2000)
                throw new Exception();
        }
        catch
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Значение должно быть целым числом от - 2000 до 2000");
            karaokeDelay.text = "-1";
            ApplicationData.karaokeDelay = -1;
        }

        // Stored for both the parsed value and the fallback.
        PlayerPrefs.SetInt("karaokeDelay", ApplicationData.karaokeDelay);
    }
    
    // выбор: Playing Video Mode - Проигрывать только видео
    public void videoPhoneCoffeeBreakeToggleChoose()
    {
        // Only stores the flag; no playback changes when break mode is switched off here.
        ApplicationData.videoPhoneCoffeeBreakeToggle = videoCoffeeToggle.isOn;
        PlayerPrefsHelper.SetBool("videoPhoneCoffeeBreakeToggle", ApplicationData.videoPhoneCoffeeBreakeToggle);
        PlayerPrefs.Save();
        // Switching break mode on while idle starts the break folder immediately; while a track
        // plays the setting waits.
        if (ApplicationData.videoPhoneCoffeeBreakeToggle == true && ApplicationData.KARAOKECONTROLLER.isPlaying == false)
            ApplicationData.videoPlayerBackground
                .PlayCoffeeBreakeFolder(); // проигрываем ролик перерыва
    }

    // выбор: Playing Video Mode - Проигрывать видео и музыку
    public void videoPhoneAudioToggleChoose()
    {
        // Video sound and background music are exclusive: this handler always clears the music
        // flag, its key and its checkbox, even when video sound is being switched off.
        ApplicationData.videoPhoneAudioToggle = videoCoffeeToggleAudio.isOn;
        PlayerPrefsHelper.SetBool("videoPhoneAudioToggle", ApplicationData.videoPhoneAudioToggle);
        PlayerPrefs.Save();
        ApplicationData.audioPhoneCoffeeBreakeToggle = false;
        PlayerPrefsHelper.SetBool("audioPhoneCoffeeBreakeToggle", ApplicationData.audioPhoneCoffeeBreakeToggle);
        PlayerPrefs.Save();
        // SetToggleValue changes the music checkbox without running its listeners, so
        // audioPhoneCoffeeBreakeToggleChoose is not triggered back.
        SetToggleValue(audioPhoneToggleCoffee, false);
        // The crossfade happens only when the option is on and nothing is playing; when it is
        // turned off, or turned on during a track, the background video is muted and faded out
        // instead.
        if (ApplicationData.videoPhoneAudioToggle == true && ApplicationData.KARAOKECONTROLLER.isPlaying == false)
        {
            ApplicationData.videoPlayerBackground.ForceUnmute();
            ApplicationData.audioSourceBackground.ForceMute();
            ApplicationData.videoPlayerBackground.FadeIn(0.3f, 0.8f);
            ApplicationData.audioSourceBackground.FadeOut(0.3f);
        }
        else
        {
            ApplicationData.videoPlayerBackground.ForceMute();
            ApplicationData.videoPlayerBackground.FadeOut(0.3f, true);
        }
    }

    // выбор: какой вывести путь к ресурсам в сети
    public async void basePathChoose()
    {
        // Unlike the media pickers, dialog failures are caught here and reported through
        // ApplicationData.StringInfo and the log; the chosen folder is not scanned for content.
        try
        {
            string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

            if (string.IsNullOrEmpty(folderPath))
                return;

            ApplicationData.basePath = folderPath;
            basePathTMP.text = folderPath;
            PlayerPrefs.SetString("basePath", folderPath);
            PlayerPrefs.Save();
        }
        catch (Exception e)
        {
            ApplicationData.StringInfo.text = "Не удалось выбрать папку";
            Debug.LogError(e.Message);
        }
    }

    // выбор: видео ролик из папки kfn - вкл/выкл
    public void videoFromKfnToggleChoose()
    {
        // Only the flag and its key are updated; nothing is restarted.
        ApplicationData.videoFromKFNPlaying = videoFromKfnToggle.isOn;
        PlayerPrefsHelper.SetBool("videoFromKfnToggle", ApplicationData.videoFromKFNPlaying);
        PlayerPrefs.Save();
    }

    // выбор папки с музыкой
    public async void audioPhoneFolderChoose()
    {
        string folderPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

        // An empty or null dialog result leaves the music folder unchanged.
        if (string.IsNullOrEmpty(folderPath))
            return;

        //просмотр папки и вычленение всех mp3
        var audiofiles = ApplicationData.FindAllExtFiles(folderPath, "mp3");
        // A folder without mp3 files only shows a warning and keeps the previous folder and
        // playlist.
        if (audiofiles.Count == 0)
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "В папке не найдено аудиофайлов");
        }
        else
        {
            audioPhoneFolder.text = folderPath;
            // Writes the full mp3 list to the log, one path per line.
            Debug.Log(string.Join("\n\r", audiofiles));
            ApplicationData.audioPhoneFolder = folderPath;
            PlayerPrefs.SetString("audioPhoneFolder", folderPath);
            PlayerPrefs.Save();
            // The file list is replaced after the key is saved; the running playlist is not
            // restarted by this method.
            ApplicationData.audioBackgroundFiles = audiofiles;
        }
    }

    // выбор режима заставки - проигрывать музыку
    public void audioPhoneCoffeeBreakeToggleChoose()
    {
        // Music mode and video sound are exclusive: the video-sound flag, key and checkbox are
        // always cleared here.
        ApplicationData.audioPhoneCoffeeBreakeToggle = audioPhoneToggleCoffee.isOn;
        PlayerPrefsHelper.SetBool("audioPhoneCoffeeBreakeToggle", ApplicationData.audioPhoneCoffeeBreakeToggle);
        PlayerPrefs.Save();
        ApplicationData.videoPhoneAudioToggle = false;
        PlayerPrefsHelper.SetBool("videoPhoneAudioToggle", ApplicationData.videoPhoneAudioToggle);
        PlayerPrefs.Save();
        SetToggleValue(videoCoffeeToggleAudio, false);
        // Enabled while idle, the playlist starts and fades in while the background video is
        // muted; otherwise only the music is muted and faded out.
        if (ApplicationData.audioPhoneCoffeeBreakeToggle == true && ApplicationData.KARAOKECONTROLLER.isPlaying == false)
        {
            ApplicationData.audioSourceBackground.StartPlaylist();
            ApplicationData.audioSourceBackground.ForceUnmute();
            ApplicationData.audioSourceBackground.FadeIn(0.3f, 0.8f);
            ApplicationData.videoPlayerBackground.ForceMute();
            ApplicationData.videoPlayerBackground.FadeOut(0.3f, true);
        }
        else
        {
            ApplicationData.audioSourceBackground.ForceMute();
            ApplicationData.audioSourceBackground.FadeOut(0.3f);
        }
    }


    //выбор шрифта
    public async void fontChoose()
    {
        // The "ttf" argument is passed to the file dialog; an empty or null result aborts with no
        // changes.
        string filePath = await FilePickerLandeBex.OpenFileDialogAsync("ttf");

        if (string.IsNullOrEmpty(filePath))
            return;

        TMP_FontAsset temp = FontLoader.LoadTTF(filePath);
        // A font that fails to load aborts before the path is stored, so the previous font stays
        // in use and in PlayerPrefs.
        if (temp == null) return;
        font.text = filePath;
        ApplicationData.font = filePath;
        PlayerPrefs.SetString("font", filePath);
        PlayerPrefs.Save();
        // The same font asset goes to both karaoke lines, the highlight copy, the title and the
        // countdown, and outlineFontApply then reapplies outlines to the new font.
        ApplicationData.tmp1KaraokeLine.font = temp;
        ApplicationData.tmp2KaraokeLine.font = temp;
        tmpToUpdate.font = temp;
        ApplicationData.tittleKaraoke.font = temp;
        ApplicationData.textCountdown.font = temp;
        outlineFontApply();
    }

    public void outlineFontApply()
    {
        // Both karaoke lines need a font; if either lacks one, the error is logged and no outline
        // is applied anywhere, including tmpToUpdate and the third line.
        if (ApplicationData.tmp1KaraokeLine.font == null || ApplicationData.tmp2KaraokeLine.font == null)
        {
            Debug.LogError("Font is not assigned!");
            return;
        }

        // With 0.0015 a font of size 100 gets an outline width of 0.15, inside the clamp used by
        // ApplyOutline.
        float ratio = 0.0015f;
        ApplyOutline(ApplicationData.tmp1KaraokeLine, ratio);
        ApplyOutline(ApplicationData.tmp2KaraokeLine, ratio);
        ApplyOutline(tmpToUpdate, ratio);
        ApplyOutline(tmp3KaraokeLineToUpdateOutline, ratio);
    }

    // Метод для применения обводки к TMP
    private void ApplyOutline(TextMeshProUGUI tmpText, float ratio = 0.001f)
    {
        tmpText.outlineColor = new Color(0f, 0f, 0f, 0.7f);
        // Disabling and re-enabling OUTLINE_ON on the font material makes sure the outline keyword
        // is set again after a font or size change.
        tmpText.fontMaterial.DisableKeyword("OUTLINE_ON");
        tmpText.fontMaterial.EnableKeyword("OUTLINE_ON");
        // Width grows with font size but is clamped to 0.1–0.2; at ratio 0.0015, size 50 gives
        // 0.075 raised to 0.1, size 200 gives 0.3 cut to 0.2, and only sizes from about 67 to 133
        // stay unclamped.
        tmpText.outlineWidth = Math.Clamp(tmpText.fontSize * ratio, 0.1f, 0.2f);
        // ForceMeshUpdate rebuilds the text mesh now instead of waiting for the next render.
        tmpText.ForceMeshUpdate();
    }


    // выбор размера шрифта
    public void fontSizeChoose()
    {
        // An unparsable or negative value lands in the catch, which shows a warning and stores
        // 100; zero passes the check.
        try
        {
            ApplicationData.fontSize = int.Parse(fontSize.text);
            PlayerPrefs.SetInt("fontSize", int.Parse(fontSize.text));
            if (ApplicationData.fontSize < 0)
                throw new Exception();
        }
        catch
        {
            PlayerPrefs.SetInt("fontSize", 100);
            fontSize.text = "100";
            ApplicationData.fontSize = 100;
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Требуется ввести положительное число");
        }

        // Rewrites the field from the parsed number, so input such as "080" is shown as "80".
        fontSize.text = ApplicationData.fontSize.ToString();

        PlayerPrefs.Save();
        // The size goes to both karaoke lines, the highlight copy and the slider; then outline
        // width and backing height, both derived from size, are recomputed and the karaoke
        // controller updates its ticker.
        ApplicationData.tmp1KaraokeLine.fontSize = ApplicationData.fontSize;
        ApplicationData.tmp2KaraokeLine.fontSize = ApplicationData.fontSize;
        tmpToUpdate.fontSize = ApplicationData.fontSize;
        fontSizeSlider.value = ApplicationData.fontSize;
        outlineFontApply();
        AdjustDarkBackgroundContainerHeight();
        ApplicationData.KARAOKECONTROLLER.TickerUpdateFontSize();
    }

    // Задержка для Artist Order Delay
    public void OrderDelayChoose()
    {
        // Unparsable or negative input resets to 60; zero is accepted.
        try
        {
            ApplicationData.OrderDelay = int.Parse(orderDelayTMP.text);
            PlayerPrefs.SetInt("orderDelay", int.Parse(orderDelayTMP.text));
            if (ApplicationData.OrderDelay < 0)
                throw new Exception();
            // Normalizes the field to the parsed number, e.g. "007" becomes "7".
            orderDelayTMP.text = ApplicationData.OrderDelay.ToString();
        }
        catch
        {
            PlayerPrefs.SetInt("orderDelay", 60);
            orderDelayTMP.text = "60";
            ApplicationData.OrderDelay = 60;
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Требуется ввести положительное число");
        }

        PlayerPrefs.Save();
    }


    // настраиваем подложку под строками караоке
    public void AdjustDarkBackgroundContainerHeight()
    {
        // Height is driven only by the shared font size, so fontSizeChoose and the font loader
        // call this after setting it.
        RectTransform container = darkBackgroundKarContainer.GetComponent<RectTransform>();
        float fontSize = ApplicationData.fontSize;

        float spacingMultiplier = 24f;

        // Формула смещения: fontSize * 1.2 (множитель строки) * 2 (расстояние между строками) + дополнительное смещение
        float newHeight = fontSize * 1.2f * 2 + spacingMultiplier;
        // SetSizeWithCurrentAnchors keeps the anchors and changes only the vertical size.
        container.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newHeight);
    }

    public void fontSizeSliderChoose(float value)
    {
        // The slider value passes through the text field so dragging and typing share the
        // validation and apply steps in fontSizeChoose.
        fontSize.text = value.ToString();
        fontSizeChoose();
    }

    // выбор будущего цвета
    public void colorFutureChoose()
    {
        flexibleColorPickerCanvas.gameObject.SetActive(true);
        // Opens the picker on the current swatch; colorChoose records which slot colorSave writes:
        // 1 here, 2 for past, 3 for next line.
        colorChoose = 1;
        flexibleColorPicker.SetColor(colorFuture.color);
    }

    // выбор прошлого цвета
    public void colorPastChoose()
    {
        flexibleColorPickerCanvas.gameObject.SetActive(true);
        // Slot 2, read by colorSave as the past-character color.
        colorChoose = 2;
        flexibleColorPicker.SetColor(colorPast.color);
    }

    // выбор цвета след строки
    public void colorNextChoose()
    {
        flexibleColorPickerCanvas.gameObject.SetActive(true);
        // Slot 3, read by colorSave as the next-line color.
        colorChoose = 3;
        flexibleColorPicker.SetColor(colorNext.color);
    }

    // очки
    public void scorePointsTMPChoose(TMP_InputField tMP_InputField)
    {
        // 100 is only a local start value; on failure the field shows 100 but the stored key keeps
        // whatever it held before.
        int score = 100;
        try
        {
            score = int.Parse(tMP_InputField.text);
            // The valid range is 0 to 100 inclusive; e.g. 101, -1 or "x" show the warning, and
            // only valid values are written to PlayerPrefs.
            if (score < 0 || score > 100)
                throw new Exception();
            PlayerPrefs.SetInt("scorePointsTMP", score);
        }
        catch
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Требуется ввести число 0 - 100");
            tMP_InputField.text = "100";
        }
    }

    // режим очков
    public void modeScoreTMPChoose(TMP_Dropdown tMP_Dropdown)
    {
        // The dropdown index is stored as is; no ApplicationData field is updated here.
        PlayerPrefs.SetInt("modeScoreTMP", tMP_Dropdown.value);
    }

    // тип подсветки текста караоке
    public void typeAnimationTMP_DdChoose()
    {
        ApplicationData.typeAnimationText = typeAnimationTMP_Dd.value;
        PlayerPrefs.SetInt("typeAnimationText", ApplicationData.typeAnimationText);

        // Index 0 clears both flags, 1 sets only astPaintMode, 2 sets only useTickerMode, and any
        // other index leaves both as they were. The loader repeats this mapping, so both switches
        // must change together.
        switch (ApplicationData.typeAnimationText)
        {
            case 0:
                ApplicationData.useTickerMode = false;
                ApplicationData.astPaintMode = false;
                break;
            case 1:
                ApplicationData.useTickerMode = false;
                ApplicationData.astPaintMode = true;
                break;
            case 2:
                ApplicationData.useTickerMode = true;
                ApplicationData.astPaintMode = false;
                break;
        }

        // Called after the flags are set so the controller rebuilds with the new mode.
        ApplicationData.KARAOKECONTROLLER.UpdateKaraokeMode();
    }

    #region choose logo

    // выбор логотипа
    public async void logoChoose()
    {
        // The "png" argument is passed to the file dialog; an empty or null result leaves the logo
        // unchanged.
        string filePath = await FilePickerLandeBex.OpenFileDialogAsync("png");

        if (string.IsNullOrEmpty(filePath))
            return;

        // The path is stored before the image is loaded, so a file that fails to decode is still
        // saved as the logo path.
        logo.text = filePath;
        ApplicationData.logo = filePath;
        PlayerPrefs.SetString("logo", filePath);
        PlayerPrefs.Save();
        LoadImageFromPath(logoImage, ApplicationData.logo);
    }

    // показать обобщеие логотипа - просто логотип
    public void logoToggleChoose()
    {
        ApplicationData.logoToggle = logoToggle.isOn;
        PlayerPrefsHelper.SetBool("logoToggle", ApplicationData.logoToggle);
        // The plain logo is shown or hidden at once, whatever is playing.
        logoImage.color = ApplicationData.logoToggle
            ? Color.white
            : Color.clear;
        // Always clears the break-logo flag, its checkbox and key, whichever way this toggle
        // moved.
        ApplicationData.logoCoffeeBreakeToggle = false;
        SetToggleValue(logoToggleCoffee, false);
        PlayerPrefsHelper.SetBool("logoCoffeeBreakeToggle", false);
        PlayerPrefs.Save();
    }
    
    // показать обобщеие логотипа - логотип на перерыве
    public void logoToggleCoffeeChoose()
    {
        ApplicationData.logoCoffeeBreakeToggle = logoToggleCoffee.isOn;
        PlayerPrefsHelper.SetBool("logoCoffeeBreakeToggle", ApplicationData.logoCoffeeBreakeToggle);
        if (ApplicationData.KARAOKECONTROLLER.isPlaying == false &&
            ApplicationData.KARAOKECONTROLLER.isPaused == false)
        {
            // The break logo is visible only while nothing plays and nothing is paused.
            logoImage.color = ApplicationData.logoCoffeeBreakeToggle
                ? Color.white
                : Color.clear;
        }

        if (ApplicationData.KARAOKECONTROLLER.isPlaying == true ||
            ApplicationData.KARAOKECONTROLLER.isPaused == true)
        {
            // During a track or pause the logo stays hidden regardless of the toggle.
            logoImage.color = Color.clear;
        }

        // Always clears the plain logo flag, checkbox and key.
        ApplicationData.logoToggle = false;
        SetToggleValue(logoToggle, false);
        PlayerPrefsHelper.SetBool("logoToggle", false);
        PlayerPrefs.Save();
    }
    
    #endregion

    // настройка подложки под строками казраоке
    public void darkBackgroundKarToggleChoose()
    {
        ApplicationData.darkBackgroundKar = darkBackgroundKar.isOn;
        PlayerPrefsHelper.SetBool("darkBackgroundKar", ApplicationData.darkBackgroundKar);
        PlayerPrefs.Save();
        // Alpha comes from the shared opacity value, e.g. 0.86 gives black at 86% opacity; with
        // the toggle off the backing is fully clear.
        darkBackgroundKarContainer.color =
            ApplicationData.darkBackgroundKar ? new Color(0f, 0f, 0f, ApplicationData.darkBackgroundLyrValue) :
            Color.clear;
    }

    // прозрачность фона строк караоке
    public void darkBackgroundKarToggleChoose(float value)
    {
        // Reads the slider's current value and recomputes the same color as the toggle handler, so
        // changing opacity while the backing is off stores the value but keeps it clear.
        ApplicationData.darkBackgroundLyrValue = darkBackgroundLyrSlider.value;
        PlayerPrefs.SetFloat("darkBackgroundLyrValue", ApplicationData.darkBackgroundLyrValue);
        PlayerPrefs.Save();
        darkBackgroundKarContainer.color =
            ApplicationData.darkBackgroundKar ? new Color(0f, 0f, 0f, ApplicationData.darkBackgroundLyrValue) :
            Color.clear;
    }

    // верхний регистр перед подсветкой строки казраоке
    public void upperCaseToggleChoose()
    {
        // Only stores the flag; the karaoke text is not rebuilt here.
        ApplicationData.upperCase = upperCase.isOn;
        PlayerPrefsHelper.SetBool("upperCase", ApplicationData.upperCase);
        PlayerPrefs.Save();
    }

    // настройка windowRunningString показать бегушку
    public void marqueeChoose()
    {
        // The text is stored and shown at once; visibility is controlled separately by the two
        // marquee toggles.
        ApplicationData.marquee = marquee.text;
        PlayerPrefs.SetString("marquee", marquee.text);
        PlayerPrefs.Save();
        marqueeTMP.text = ApplicationData.marquee;
    }

    // показать бегушку 
    public void marqueeToggleChoose()
    {
        ApplicationData.marqueeToggle = marqueeToggle.isOn;
        PlayerPrefsHelper.SetBool("marqueeToggle", ApplicationData.marqueeToggle);
        // Visibility goes through the container's CanvasGroup alpha, 1 or 0, not through
        // activating the object.
        marqueeContainer.GetComponent<CanvasGroup>().alpha = ApplicationData.marqueeToggle ? 1 : 0;
        // Always clears the break-marquee flag, checkbox and key.
        ApplicationData.marqueeCoffeeBreakeToggle = false;
        SetToggleValue(marqueeToggleCoffee, false);
        PlayerPrefsHelper.SetBool("marqueeCoffeeBreakeToggle", false);
        PlayerPrefs.Save();
    }

    // показать бегушку перерыва
    public void marqueeCoffeeBreakeToggle()
    {
        ApplicationData.marqueeCoffeeBreakeToggle = marqueeToggleCoffee.isOn;
        PlayerPrefsHelper.SetBool("marqueeCoffeeBreakeToggle", ApplicationData.marqueeCoffeeBreakeToggle);
        if (ApplicationData.KARAOKECONTROLLER.isPlaying == false &&
            ApplicationData.KARAOKECONTROLLER.isPaused == false)
        {
            // The break marquee appears only while nothing plays and nothing is paused.
            marqueeContainer.GetComponent<CanvasGroup>().alpha = ApplicationData.marqueeCoffeeBreakeToggle ? 1 : 0;
        }

        if (ApplicationData.KARAOKECONTROLLER.isPlaying == true ||
            ApplicationData.KARAOKECONTROLLER.isPaused == true)
        {
            // During a track or pause it stays hidden regardless of the toggle.
            marqueeContainer.GetComponent<CanvasGroup>().alpha = 0;
        }
        // Always clears the plain marquee flag, checkbox and key.
        ApplicationData.marqueeToggle = false;
        SetToggleValue(marqueeToggle, false);
        PlayerPrefsHelper.SetBool("marqueeToggle", false);
        PlayerPrefs.Save();
    }

    // toggle скрывать titlescreen
    public void hideTittleToggleChoose()
    {
        ApplicationData.hideTittle = hideTittleToggle.isOn;
        PlayerPrefsHelper.SetBool("hideTittle", ApplicationData.hideTittle);
        PlayerPrefs.Save();
        // FadePanelTitle is called with 0 when hiding and 1 when showing, both with 0.2.
        if (ApplicationData.hideTittle == true)
        {
            ApplicationData.KARAOKECONTROLLER.FadePanelTitle(0, 0.2f);
        }
        else
        {
            ApplicationData.KARAOKECONTROLLER.FadePanelTitle(1, 0.2f);
        }
    }

    // toggle tooltips Подсказки
    public void tooltipsToggleChoose()
    {
        // Only stores the flag; nothing else reacts here.
        ApplicationData.tooltipsToggle = tooltipsToggle.isOn;
        PlayerPrefsHelper.SetBool("tooltipsToggle", ApplicationData.tooltipsToggle);
        PlayerPrefs.Save();
    }

    // проверка обновлений
    public void checkUpdateToggleChoose()
    {
        // Stored only; the update check itself runs during loading.
        ApplicationData.checkUpdateToggle = checkUpdateToggle.isOn;
        PlayerPrefsHelper.SetBool("checkUpdateToggle", ApplicationData.checkUpdateToggle);
        PlayerPrefs.Save();
    }

    // показать QR при запуске
    public void showQRAtStartToggleChoose()
    {
        // Stored only; the QR canvas is enabled from this key at load time, not here.
        PlayerPrefsHelper.SetBool("showQRAtStart", showQRAtStart.isOn);
        PlayerPrefs.Save();
    }

    // двойной клик для запуска треков
    public void doubleClickStartTracksToggleChoose()
    {
        // Stored only; the flag is read elsewhere.
        ApplicationData.doubleClickStartTracks = doubleClickStartTracksToggle.isOn;
        PlayerPrefsHelper.SetBool("doubleClickStartTracksToggle", ApplicationData.doubleClickStartTracks);
        PlayerPrefs.Save();
    }

    // определение и вывод всех языковых вкладок
    public void findAllTabsToggleChoose()
    {
        // Stored only; the flag is read elsewhere.
        ApplicationData.findAllTabs = findAllTabsToggle.isOn;
        PlayerPrefsHelper.SetBool("findAllTabsToggle", ApplicationData.findAllTabs);
        PlayerPrefs.Save();
    }

    // Длительность заставки в плейлисте
    public void playlistDelayChoose()
    {
        try
        {
            // Any integer is accepted, including zero and negatives; only unparsable or
            // overflowing text falls back to 1000.
            ApplicationData.playlistDelay = int.Parse(playlistDelay.text);
        }
        catch
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!", "Значение должно быть целым числом");
            playlistDelay.text = "1000";
            ApplicationData.playlistDelay = 1000;
        }
        PlayerPrefs.SetInt("playlistDelay", ApplicationData.playlistDelay);
        PlayerPrefs.Save();
    }

    // Показать название следующего трека - переключатель
    public void ShowNextTrackTittleToggle()
    {
        ApplicationData.showNextTrackTittle = showNextTrackTittleToggle.isOn;
        PlayerPrefsHelper.SetBool("showNextTrackTittle", ApplicationData.showNextTrackTittle);
        PlayerPrefs.Save();
        // Visibility goes through the CanvasGroup alpha of the next-track object.
        tittleNextTrack.GetComponent<CanvasGroup>().alpha = ApplicationData.showNextTrackTittle ? 1 : 0;
    }

    // слайдер чувствительности к мыши
    public void ScrollSensChoose(float sens)
    {
        // The label, the UI Toolkit scroll setting and the stored float are updated together from
        // the slider value.
        scrollSensTMP.text = sens.ToString();
        InitUIToolkit.Instance.SetScrollSens(sens);
        ApplicationData.scrollSens = sens;
        PlayerPrefs.SetFloat("ScrollSens", sens);
        PlayerPrefs.Save();
    }
    
    private void loadAudioPreferenceFromPlayerPrefs()
    {
        // The folder key is read and the folder rescanned for mp3 files at every load, so the list
        // follows the folder's current contents.
        audioPhoneFolder.text = PlayerPrefs.HasKey("audioPhoneFolder")
            ? PlayerPrefs.GetString("audioPhoneFolder")
            : "";
        ApplicationData.audioPhoneFolder = audioPhoneFolder.text;
        ApplicationData.audioBackgroundFiles =
            ApplicationData.FindAllExtFiles(ApplicationData.audioPhoneFolder, "mp3");
        // The music-mode flag is read only when a music folder key exists; without one it stays
        // false even if the flag was stored.
        ApplicationData.audioPhoneCoffeeBreakeToggle = PlayerPrefs.HasKey("audioPhoneFolder")
            ? PlayerPrefsHelper.GetBool("audioPhoneCoffeeBreakeToggle", false)
            : false;
        SetToggleValue(audioPhoneToggleCoffee, ApplicationData.audioPhoneCoffeeBreakeToggle);
        // When enabled and idle the playlist starts at load; otherwise the music mute button in
        // the UI Toolkit layer gets the "active" class.
        if (ApplicationData.audioPhoneCoffeeBreakeToggle == true && ApplicationData.KARAOKECONTROLLER.isPlaying == false)
        {
            ApplicationData.audioSourceBackground.StartPlaylist();
            ApplicationData.audioSourceBackground.ForceUnmute();
            ApplicationData.audioSourceBackground.FadeIn(0.3f, 0.8f);
        }
        else
        {
            InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active");
        }
    }

    private void loadVideoPreferenceFromPlayerPrefs()
    {
        // Both background folders are rescanned with the same extensions as the pickers, videos
        // and jpg/jpeg first, then png.
        videoFolderBackground.text = PlayerPrefs.HasKey("videoPhoneFolder")
            ? PlayerPrefs.GetString("videoPhoneFolder")
            : "";
        ApplicationData.videoPhoneFolder = videoFolderBackground.text;
        ApplicationData.backgroundFiles = ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneFolder, "mp4", "mov", "jpg", "jpeg")
            .Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneFolder, "png")).ToList();
        videoFolderCoffee.text = PlayerPrefs.HasKey("videoPhoneCoffeeBreakeFolder")
            ? PlayerPrefs.GetString("videoPhoneCoffeeBreakeFolder")
            : "";
        ApplicationData.videoPhoneCoffeeBreakeFolder = videoFolderCoffee.text;
        ApplicationData.backgroundCoffeeBreakeFiles =
            ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneCoffeeBreakeFolder, "mp4", "mov", "jpg", "jpeg")
                .Concat(ApplicationData.FindAllExtFiles(ApplicationData.videoPhoneCoffeeBreakeFolder, "png")).ToList();

        videoPhoneDurationPicture.text = PlayerPrefs.HasKey("videoPhoneDurationPicture")
            ? PlayerPrefs.GetInt("videoPhoneDurationPicture").ToString()
            : "10";
        // Parsing cannot fail here: the text is either a stored int or the default "10".
        ApplicationData.videoPhoneDurationPicture = int.Parse(videoPhoneDurationPicture.text);

        karaokeDelay.text = PlayerPrefs.HasKey("karaokeDelay")
            ? PlayerPrefs.GetInt("karaokeDelay").ToString()
            : "-1";
        // Same as above, with "-1" as the default.
        ApplicationData.karaokeDelay = int.Parse(karaokeDelay.text);


        ApplicationData.videoPhoneCoffeeBreakeToggle = PlayerPrefs.HasKey("videoPhoneCoffeeBreakeToggle")
            ? PlayerPrefsHelper.GetBool("videoPhoneCoffeeBreakeToggle", false)
            : false;
        SetToggleValue(videoCoffeeToggle, ApplicationData.videoPhoneCoffeeBreakeToggle);
        // Break mode starts the break folder at load without checking isPlaying.
        if (ApplicationData.videoPhoneCoffeeBreakeToggle == true)
        {
            ApplicationData.videoPlayerBackground.PlayCoffeeBreakeFolder();
        }

        ApplicationData.videoPhoneAudioToggle = PlayerPrefs.HasKey("videoPhoneAudioToggle")
            ? PlayerPrefsHelper.GetBool("videoPhoneAudioToggle", false)
            : false;
        SetToggleValue(videoCoffeeToggleAudio, ApplicationData.videoPhoneAudioToggle);
        // With video sound on, the video is unmuted and faded in while music is muted and faded
        // out; with it off the video is only muted.
        if (ApplicationData.videoPhoneAudioToggle == true)
        {
            ApplicationData.videoPlayerBackground.ForceUnmute();
            ApplicationData.videoPlayerBackground.FadeIn(0.3f, 0.8f);
            ApplicationData.audioSourceBackground.ForceMute();
            ApplicationData.audioSourceBackground.FadeOut(0.3f);
        }
        else
        {
            ApplicationData.videoPlayerBackground.ForceMute();
        }

        // Read without HasKey, since GetBool already returns false when the key is missing.
        ApplicationData.videoFromKFNPlaying = PlayerPrefsHelper.GetBool("videoFromKfnToggle", false);
        SetToggleValue(videoFromKfnToggle, ApplicationData.videoFromKFNPlaying);

        PlayerPrefs.Save();
    }

    private void loadFontPreferenceFromPlayerPrefs()
    {
        // font path
        font.text = PlayerPrefs.HasKey("font")
            ? PlayerPrefs.GetString("font")
            : "";
        // An empty stored path skips font loading and shows no warning.
        if (!string.IsNullOrEmpty(font.text))
        {
            bool isReadySuccess = false;
            {
                // A relative stored path is resolved against persistentDataPath and the label
                // keeps the resolved path, e.g. "fonts/a.ttf" becomes that folder plus
                // "fonts/a.ttf".
                if (!Path.IsPathRooted(font.text))
                {
                    font.text = Path.Combine(Application.persistentDataPath, font.text);
                }

                // ApplicationData.font is set only when the file exists at the resolved path.
                if (File.Exists(font.text))
                {
                    ApplicationData.font = font.text;
                    var temp = FontLoader.LoadTTF(ApplicationData.font);
                    isReadySuccess = temp != null;
                    if (isReadySuccess)
                    {
                        ApplicationData.tmp1KaraokeLine.font = temp;
                        ApplicationData.tmp2KaraokeLine.font = temp;
                        ApplicationData.tittleKaraoke.font = temp;
                        ApplicationData.textCountdown.font = temp;
                    }
                }
            }
            // A missing file or a failed load shows one warning, and the text components keep the
            // font they already had.
            if (!isReadySuccess)
            {
                var dialog = Instantiate(dialogPrefab, dialogCanvas);
                dialog.GetComponent<Dialog>().Setup("Внимание!", "Шрифт не найден. Будет использован шрифт по умолчанию.");
            }
        }

        //size font
        fontSize.text = PlayerPrefs.HasKey("fontSize")
            ? PlayerPrefs.GetInt("fontSize").ToString()
            : "100";
        // Font size defaults to 100 and is set before outlines and the backing height, which both
        // derive from it.
        ApplicationData.fontSize = int.Parse(fontSize.text);
        fontSizeSlider.value = ApplicationData.fontSize;
        ApplicationData.tmp1KaraokeLine.fontSize = ApplicationData.fontSize;
        ApplicationData.tmp2KaraokeLine.fontSize = ApplicationData.fontSize;
        outlineFontApply();

        // color future char
        colorFuture.color = PlayerPrefs.HasKey("colorFuture")
            ? ParseColorString(PlayerPrefs.GetString("colorFuture"))
            : Color.yellow;
        ApplicationData.colorFuture = colorFuture.color;

        // color past char
        colorPast.color = PlayerPrefs.HasKey("colorPast")
            ? ParseColorString(PlayerPrefs.GetString("colorPast"))
            : Color.red;
        ApplicationData.colorPast = colorPast.color;

        // color next char
        colorNext.color = PlayerPrefs.HasKey("colorNext")
            ? ParseColorString(PlayerPrefs.GetString("colorNext"))
            : Color.white;
        ApplicationData.colorNext = colorNext.color;

        // background for karaoke lines 
        ApplicationData.darkBackgroundLyrValue = PlayerPrefs.HasKey("darkBackgroundLyrValue")
            ? PlayerPrefs.GetFloat("darkBackgroundLyrValue")
            : 0.86f;

        darkBackgroundLyrSlider.value = ApplicationData.darkBackgroundLyrValue;

        ApplicationData.darkBackgroundKar = PlayerPrefs.HasKey("darkBackgroundKar")
            ? PlayerPrefsHelper.GetBool("darkBackgroundKar", false)
            : false;
        SetToggleValue(darkBackgroundKar, ApplicationData.darkBackgroundKar);
        // Same color rule as the backing handlers: black at the stored opacity when on, clear when
        // off.
        darkBackgroundKarContainer.color =
            ApplicationData.darkBackgroundKar ? new Color(0f, 0f, 0f, ApplicationData.darkBackgroundLyrValue) :
            Color.clear;

        // The backing's CanvasGroup starts fully transparent whatever the toggle says, so its
        // color alone does not make it visible.
        darkBackgroundKarContainer.GetComponent<CanvasGroup>().alpha = 0f;
        // upperCase
        ApplicationData.upperCase = PlayerPrefs.HasKey("upperCase")
            ? PlayerPrefsHelper.GetBool("upperCase", false)
            : false;
        SetToggleValue(upperCase, ApplicationData.upperCase);

        // typeAnimationTMP_Dd
        ApplicationData.typeAnimationText = PlayerPrefs.HasKey("typeAnimationText")
            ? PlayerPrefs.GetInt("typeAnimationText")
            : 0;
        typeAnimationTMP_Dd.value = ApplicationData.typeAnimationText;
        // Same mapping as typeAnimationTMP_DdChoose; the two must stay in step.
        switch (ApplicationData.typeAnimationText)
        {
            case 0:
                ApplicationData.useTickerMode = false;
                ApplicationData.astPaintMode = false;
                break;
            case 1:
                ApplicationData.useTickerMode = false;
                ApplicationData.astPaintMode = true;
                break;
            case 2:
                ApplicationData.useTickerMode = true;
                ApplicationData.astPaintMode = false;
                break;
        }

        // Runs after fontSize is loaded above, since the height is derived from it.
        AdjustDarkBackgroundContainerHeight();

        // hide tittle
        ApplicationData.hideTittle = PlayerPrefs.HasKey("hideTittle")
            ? PlayerPrefsHelper.GetBool("hideTittle", false)
            : false;
        
        // Only the flag and checkbox are restored; FadePanelTitle is not called at load.
        SetToggleValue(hideTittleToggle, ApplicationData.hideTittle);

        // showQRAtStartToggleChoose
        SetToggleValue(showQRAtStart, PlayerPrefs.HasKey("showQRAtStart")
            ? PlayerPrefsHelper.GetBool("showQRAtStart", false)
            : false);
        // The QR canvas is enabled when the stored flag is true; it is never disabled here.
        if (PlayerPrefs.HasKey("showQRAtStart")
            ? PlayerPrefsHelper.GetBool("showQRAtStart", false)
            : false)
        {
            canvasQR.enabled = true;
        }

        // tooltips Toggle
        ApplicationData.tooltipsToggle = PlayerPrefs.HasKey("tooltipsToggle")
            ? PlayerPrefsHelper.GetBool("tooltipsToggle", false)
            : true;
        SetToggleValue(tooltipsToggle, ApplicationData.tooltipsToggle);
    }

    private void loadLogoMarqeePreferenceFromPlayerPrefs()
    {
        //logo
        logo.text =
            PlayerPrefs.HasKey("logo")
                ? PlayerPrefs.GetString("logo")
                : "";
        // An empty stored path skips image loading and leaves ApplicationData.logo untouched.
        if (!string.IsNullOrEmpty(logo.text))
        {
            ApplicationData.logo = logo.text;
            LoadImageFromPath(logoImage, ApplicationData.logo);
        }

        // With no stored key the plain logo is on.
        ApplicationData.logoToggle = PlayerPrefs.HasKey("logoToggle")
            ? PlayerPrefsHelper.GetBool("logoToggle", false)
            : true; // логотип будет виден
        SetToggleValue(logoToggle, ApplicationData.logoToggle);

        ApplicationData.logoCoffeeBreakeToggle = PlayerPrefs.HasKey("logoCoffeeBreakeToggle")
            ? PlayerPrefsHelper.GetBool("logoCoffeeBreakeToggle", false)
            : false; // логотип не будет виден на перерыве
        SetToggleValue(logoToggleCoffee, ApplicationData.logoCoffeeBreakeToggle);
        // The image is visible if either logo toggle is on, without the idle check used by
        // logoToggleCoffeeChoose.
        logoImage.color = ApplicationData.logoCoffeeBreakeToggle || ApplicationData.logoToggle
            ? Color.white
            : Color.clear;

        //marqee route or marquee toggle or marquee toggle coffee
        ApplicationData.marquee =
            PlayerPrefs.HasKey("marquee")
                ? PlayerPrefs.GetString("marquee")
                : "Связь с разработчиком в tg: @dev_contact";
        marqueeTMP.text = ApplicationData.marquee;

        ApplicationData.marqueeToggle = PlayerPrefs.HasKey("marqueeToggle")
            ? PlayerPrefsHelper.GetBool("marqueeToggle", false)
            : false; // бегущая строка будет невидима - toggle marquee
        SetToggleValue(marqueeToggle, ApplicationData.marqueeToggle);

        ApplicationData.marqueeCoffeeBreakeToggle = PlayerPrefs.HasKey("marqueeCoffeeBreakeToggle")
            ? PlayerPrefsHelper.GetBool("marqueeCoffeeBreakeToggle", false)
            : false; // бегущая строка будет невидима - marqueeCoffeeBreakeToggle
        SetToggleValue(marqueeToggleCoffee, ApplicationData.marqueeCoffeeBreakeToggle);
        // The container is shown if either marquee toggle is on, again without the play-state
        // check.
        marqueeContainer.GetComponent<CanvasGroup>().alpha =
            (!ApplicationData.marqueeToggle && !ApplicationData.marqueeCoffeeBreakeToggle) ? 0 : 1;
    }

    /// <summary>
    /// Runs at Start and after DeleteAllPlayerPrefs; each setting takes its stored value or a coded
    /// default, and toggles are set through SetToggleValue so their handlers do not write values
    /// back.
    /// </summary>
    private void loadPreferenceFromPlayerPrefs()
    {
        loadAudioPreferenceFromPlayerPrefs();
        loadVideoPreferenceFromPlayerPrefs();
        loadFontPreferenceFromPlayerPrefs();
        loadLogoMarqeePreferenceFromPlayerPrefs();

        // playlist show track name toggle
        playlistDelay.text = PlayerPrefs.HasKey("playlistDelay")
            ? PlayerPrefs.GetInt("playlistDelay").ToString()
            : "1000";
        // The text is never empty here, so the parse always runs on a stored int or "1000".
        if (!string.IsNullOrEmpty(playlistDelay.text))
            ApplicationData.playlistDelay = int.Parse(playlistDelay.text);

        if (PlayerPrefs.HasKey("showNextTrackTittle"))
        {
            // The raw int is compared with 1, matching PlayerPrefsHelper's 1 and 0 encoding.
            int val = PlayerPrefs.GetInt("showNextTrackTittle");
            SetToggleValue(showNextTrackTittleToggle, val == 1);
        }
        else
        {
            SetToggleValue(showNextTrackTittleToggle, false);
        }

        // The shared flag is taken from the checkbox after it has been set.
        ApplicationData.showNextTrackTittle = showNextTrackTittleToggle.isOn;
        tittleNextTrack.GetComponent<CanvasGroup>().alpha = ApplicationData.showNextTrackTittle ? 1 : 0;

        // скорость прокрутки к мыше
        if (PlayerPrefs.HasKey("ScrollSens"))
        {
            // With no stored key, sensitivity defaults to 1 for the slider, label and UI Toolkit.
            ApplicationData.scrollSens = PlayerPrefs.GetFloat("ScrollSens");
            InitUIToolkit.Instance.SetScrollSens(ApplicationData.scrollSens);
            scrollSensTMP.text = ApplicationData.scrollSens.ToString();
            scrollSensSlider.value = ApplicationData.scrollSens;
        }
        else
        {
            ApplicationData.scrollSens = 1f;
            InitUIToolkit.Instance.SetScrollSens(1f);
            scrollSensTMP.text = "1";
            scrollSensSlider.value = 1f;
        }

        // checkUpdate Toggle
        ApplicationData.checkUpdateToggle = PlayerPrefs.HasKey("checkUpdateToggle")
            ? PlayerPrefsHelper.GetBool("checkUpdateToggle", false)
            : true; // обновления проверяются
        SetToggleValue(checkUpdateToggle, ApplicationData.checkUpdateToggle);
        if (ApplicationData.checkUpdateToggle)
        {
            ApplicationData.GameUpdater.CheckUpdate();
        }

        // doubleClickStartTracksToggle Toggle
        if (PlayerPrefs.HasKey("doubleClickStartTracksToggle"))
        {
            // Double-click start defaults to on when no key exists.
            ApplicationData.doubleClickStartTracks =
                PlayerPrefsHelper.GetBool("doubleClickStartTracksToggle", false);
        }
        else
        {
            ApplicationData.doubleClickStartTracks = true;
        }

        SetToggleValue(doubleClickStartTracksToggle, ApplicationData.doubleClickStartTracks);
        // findAllTabs Toggle
        if (PlayerPrefs.HasKey("findAllTabsToggle"))
        {
            // Finding all tabs defaults to off.
            ApplicationData.findAllTabs = PlayerPrefsHelper.GetBool("findAllTabsToggle", false);
        }
        else
        {
            ApplicationData.findAllTabs = false;
        }

        SetToggleValue(findAllTabsToggle, ApplicationData.findAllTabs);


        // Score settings only fill their controls; without a key the controls keep their scene
        // values, and no ApplicationData field is set from them.
        if (PlayerPrefs.HasKey("scorePointsTMP"))
        {
            scorePointsTMP.text = PlayerPrefs.GetInt("scorePointsTMP").ToString();
        }

        if (PlayerPrefs.HasKey("modeScoreTMP"))
        {
            modeScoreTMP.value = PlayerPrefs.GetInt("modeScoreTMP");
        }

        if (PlayerPrefs.HasKey("basePath"))
        {
            ApplicationData.basePath = PlayerPrefs.GetString("basePath");
            basePathTMP.text = PlayerPrefs.GetString("basePath");
        }
        else
        {
            // The default download folder is TempWebDownloads under persistentDataPath; it is not
            // written to PlayerPrefs until a folder is chosen.
            ApplicationData.basePath = Path.Combine(Application.persistentDataPath, "TempWebDownloads");
            basePathTMP.text = Path.Combine(Application.persistentDataPath, "TempWebDownloads");
        }

        // OrderDelay
        orderDelayTMP.text = PlayerPrefs.HasKey("orderDelay")
            ? PlayerPrefs.GetInt("orderDelay").ToString()
            : "60"; // 60 секунд задержка по умолчанию
        // Parsing cannot fail here: the text is a stored int or "60".
        ApplicationData.OrderDelay = int.Parse(orderDelayTMP.text);
    }

    /// <summary>
    /// Reverses Color.ToString: "RGBA(1.000, 0.500, 0.000, 1.000)" loses the prefix and the ")",
    /// splits into four parts and yields (1, 0.5, 0, 1).
    /// </summary>
    Color ParseColorString(string colorString)
    {
        if (string.IsNullOrEmpty(colorString))
        {
            // Null or empty input gives white without logging.
            return Color.white;
        }

        try
        {
            // Remove RGBA( and ) and split by commas
            string[] components = colorString.Replace("RGBA(", "").Replace(")", "").Trim().Split(',');

            // Any count other than four, e.g. a string with three comma-separated parts, throws
            // and ends in the catch as white.
            if (components.Length == 4)
            {
                // Parse R, G, B, and A components
                float r = float.Parse(components[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                float g = float.Parse(components[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                float b = float.Parse(components[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                float a = float.Parse(components[3].Trim(), System.Globalization.CultureInfo.InvariantCulture);

                // Validate color values
                if (r < 0 || r > 1 || g < 0 || g > 1 || b < 0 || b > 1 || a < 0 || a > 1)
                {
                    Debug.LogWarning(
                        $"Color values out of range (0-1): R={r}, G={g}, B={b}, A={a}. Clamping to valid range.");
                    r = Mathf.Clamp01(r);
                    g = Mathf.Clamp01(g);
                    b = Mathf.Clamp01(b);
                    a = Mathf.Clamp01(a);
                }

                return new Color(r, g, b, a);
            }
            else
            {
                throw new System.FormatException($"Expected 4 color components but got {components.Length}");
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Failed to parse color string '{colorString}': {ex.Message}");
            // Any parse failure is logged and white is used.
            return Color.white; // Return default color on parsing error
        }
    }

    /// <summary>
    /// Tracks the last sprite created by LoadImageFromPath so its sprite and texture can be
    /// destroyed when a newer one replaces it.
    /// </summary>
    private Sprite loadedSprite; // картинка, загруженная LoadImageFromPath

    public void LoadImageFromPath(Image targetImage, string filePath)
    {
        // A missing file only logs; the target keeps its current sprite.
        if (!File.Exists(filePath))
        {
            Debug.LogError($"File not found: {filePath}");
            return;
        }

        byte[] imageData = File.ReadAllBytes(filePath);
        // The 2x2 size is a placeholder; LoadImage replaces the size and pixels with the decoded
        // image.
        Texture2D texture = new Texture2D(2, 2);

        if (texture.LoadImage(imageData))
        {
            // The sprite covers the whole texture with a centered pivot.
            Sprite sprite =
                Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            targetImage.sprite = sprite;
            // прежняя загруженная картинка больше не показывается
            if (loadedSprite != null)
            {
                Destroy(loadedSprite.texture);
                Destroy(loadedSprite);
            }
            loadedSprite = sprite;
        }
        else
        {
            // When decoding fails the new texture is freed, and the target keeps its previous
            // sprite.
            Destroy(texture);
            Debug.LogError($"Failed to load image: {filePath}");
        }
    }

    // кнопка Сохранить выбранный цвет
    public void colorSave()
    {
        // Writes selectedColor into the slot chosen by the last colorXChoose call; while
        // colorChoose is still 0 nothing happens. The stored ToString output is what
        // ParseColorString reads back at load.
        if (colorChoose == 1)
        {
            ApplicationData.colorFuture = selectedColor;
            colorFuture.color = selectedColor;
            PlayerPrefs.SetString("colorFuture", selectedColor.ToString());
            PlayerPrefs.Save();
        }
        else if (colorChoose == 2)
        {
            ApplicationData.colorPast = selectedColor;
            colorPast.color = selectedColor;
            PlayerPrefs.SetString("colorPast", selectedColor.ToString());
            PlayerPrefs.Save();
        }
        else if (colorChoose == 3)
        {
            ApplicationData.colorNext = selectedColor;
            colorNext.color = selectedColor;
            PlayerPrefs.SetString("colorNext", selectedColor.ToString());
            PlayerPrefs.Save();
        }
    }

    // Метод, вызываемый при изменении цвета
    private void OnColorChanged(Color color)
    {
        // Only remembers the color; nothing is applied or stored until colorSave runs.
        selectedColor = color;
    }

    /// <summary>
    /// Выполняет программную установку состояния переключателя Toggle без вызова его события OnValueChanged
    /// </summary>
    /// <param name="toggle">Переключатель, значение которого нужно изменить</param>
    /// <param name="val">Новое значение переключателя (true или false)</param>
    public void SetToggleValue(Toggle toggle, bool val)
    {
        // Сохраняем оригинальное событие
        var originalToggleEvent = toggle.onValueChanged;

        // Временно заменяем событие на пустое
        toggle.onValueChanged = new Toggle.ToggleEvent();

        // Устанавливаем новое значение
        toggle.isOn = val;

        // Восстанавливаем оригинальное событие
        toggle.onValueChanged = originalToggleEvent;
    }

    #region Вспомогательный класс для сохранения/загрузки Bool

    /// <summary>
    /// Booleans are kept as ints, 1 for true and 0 for false.
    /// </summary>
    public static class PlayerPrefsHelper
    {
        public static void SetBool(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
        }

        public static bool GetBool(string key, bool defaultValue = false)
        {
            // Returns true only for exactly 1, so any other stored int reads as false; the default
            // applies only when the key is missing.
            return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) == 1;
        }
    }

    #endregion
}
