using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Общие данные приложения: ссылки на контроллеры сцены и текущие настройки
public static class ApplicationData
{
    /// <summary>
    /// Version string this build reports as its own.
    /// </summary>
    public const string CurrentVersion = "1.0.0";

    // Контроллеры сцены (регистрируются сами)
    public static KARAOKECONTROLLER KARAOKECONTROLLER;
    public static CollectionController collectionController;
    public static PlaylistController playlistController;
    public static AudioSourceBackground audioSourceBackground;
    public static VideoPlayerBackground videoPlayerBackground;
    public static ViewPrefController viewPrefController;
    public static SeconddScreen secondScreen;
    public static FileServer WebServer;
    public static GameUpdater GameUpdater;

    // Строка состояния, строки караоке, название и обратный отсчёт
    public static Text StringInfo;
    public static TextMeshProUGUI tmp1KaraokeLine;
    public static TextMeshProUGUI tmp2KaraokeLine;
    public static TextMeshProUGUI tittleKaraoke;
    public static TextMeshProUGUI textCountdown;

    // Коллекции и плейлист
    public static List<SQL.Playlist> globalKaraokeLists = new List<SQL.Playlist>();
    public static bool playPlaylist;
    /// <summary>
    /// Default delay value for playlist playback.
    /// </summary>
    public static int playlistDelay = 1000;
    public static bool showNextTrackTittle;
    public static int OrderDelay = 60;
    public static string basePath;

    // Фон: видео, картинки и музыка
    public static string videoPhoneFolder;
    public static string videoPhoneCoffeeBreakeFolder;
    public static string audioPhoneFolder;
    public static List<string> backgroundFiles = new List<string>();
    public static List<string> backgroundCoffeeBreakeFiles = new List<string>();
    public static List<string> audioBackgroundFiles = new List<string>();
    public static bool videoPhoneCoffeeBreakeToggle;
    public static bool videoPhoneAudioToggle;
    public static bool audioPhoneCoffeeBreakeToggle;
    public static int videoPhoneDurationPicture = 10;
    public static bool videoFromKFNPlaying;
    /// <summary>
    /// Milliseconds. Zero or more delays the karaoke music by that much; a negative value starts
    /// the track that far in. The default -1 starts at 0.001 s.
    /// </summary>
    public static int karaokeDelay = -1;
    /// <summary>
    /// Multiplier on every karaoke channel. A channel slider of 0.5 with 0.8 here gives volume 0.4.
    /// </summary>
    public static float masterVolume = 1f;

    // Текст караоке
    public static string font;
    public static int fontSize = 100;
    public static Color colorFuture = Color.yellow;
    public static Color colorPast = Color.red;
    public static Color colorNext = Color.white;
    public static bool upperCase;
    public static int typeAnimationText;
    public static bool astPaintMode;
    public static bool useTickerMode;
    public static bool darkBackgroundKar;
    public static float darkBackgroundLyrValue = 0.86f;
    public static bool hideTittle;
    public static bool findAllTabs;

    // Логотип и бегущая строка
    public static string logo;
    public static bool logoToggle;
    public static bool logoCoffeeBreakeToggle;
    public static string marquee;
    public static bool marqueeToggle;
    public static bool marqueeCoffeeBreakeToggle;

    // Интерфейс
    public static GameObject currentDialog;
    public static bool activeSearchfocus = true;
    public static bool nowInSettings;
    public static bool multiSelect;
    public static bool doubleClickStartTracks = true;
    public static bool tooltipsToggle = true;
    public static bool checkUpdateToggle = true;
    public static float scrollSens = 1f;

    // Все файлы папки и её подпапок с указанными расширениями
    public static List<string> FindAllExtFiles(string folder, params string[] exts)
    {
        // A null, empty or missing folder gives an empty list instead of an exception.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return new List<string>();

        // Callers may pass "kfn", ".kfn" or ".KFN". All become ".kfn", and file extensions are
        // lowercased too, so the match ignores case.
        var extensions = exts.Select(e => "." + e.TrimStart('.').ToLowerInvariant()).ToHashSet();
        // Searches every subfolder. The ordinal sort gives the same order on every run, whatever
        // order the file system returns; uppercase names sort before lowercase.
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
    }
}
