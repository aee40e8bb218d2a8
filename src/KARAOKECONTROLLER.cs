using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;

// Караоке-плеер: трек KFN, его звук и строки текста
public class KARAOKECONTROLLER : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI tmp1KaraokeLine; // текущая строка
    [SerializeField] private TextMeshProUGUI tmp2KaraokeLine; // следующая строка
    [SerializeField] private TextMeshProUGUI tmp3KaraokeLine; // строка в режиме тикера
    [SerializeField] private TextMeshProUGUI textCountdown; // обратный отсчёт до первой строки
    public TextMeshProUGUI titleKaraoke; // название трека
    public GameObject panelTitle; // панель с названием
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;
    [SerializeField] private ScoreKarManager scoreKarManager;
    [SerializeField] private Image logoImage; // лого
    [SerializeField] private GameObject marqueeContainer; // контейнер бегущей строки
    [SerializeField] private Image darkBackgroundKarContainer; // фон под строками караоке
    [SerializeField] private VideoPlayer videoPlayerKFN; // ролик из папки трека

    public bool isPlaying;
    public bool isPaused;
    public List<AudioSource> _allAudioObjects = new List<AudioSource>();
    public string timeRemaning = "";

    private KfnFile _kfn;
    private string _currentPath;
    private bool _audioStarted;
    private Coroutine _fadeTitle;

    private void Awake()
    {
        ApplicationData.KARAOKECONTROLLER = this;
        ApplicationData.tmp1KaraokeLine = tmp1KaraokeLine;
        ApplicationData.tmp2KaraokeLine = tmp2KaraokeLine;
        ApplicationData.textCountdown = textCountdown;
        ApplicationData.tittleKaraoke = titleKaraoke;
        SFTPHelper.ClearTempFolder(); // копии, скачанные с SFTP при прошлых запусках
    }

    public async void StartKFN(string path)
    {
        // Трек с SFTP сначала скачивается (новый трек отменяет прежнее скачивание), относительный путь (web-коллекции) — от базового пути
        SFTPHelper.CancelCurrentDownload();
        if (path.StartsWith("sftp://"))
        {
            try
            {
                path = await SFTPHelper.DownloadFileAsync(path);
            }
            catch (OperationCanceledException)
            {
                // Cancelled by a newer track or by the user: nothing to report.
                return;
            }
            if (path == null)
                return;
        }
        else if (!Path.IsPathRooted(path))
        {
            // Rooted paths are used as they are; relative ones are joined to the base path.
            path = Path.Combine(ApplicationData.basePath, path);
        }

        KfnFile kfn;
        try
        {
            // The file is read and parsed before StopPlayback. A bad file shows a dialog and the
            // current track keeps playing.
            kfn = new KfnFile(File.ReadAllBytes(path), ApplicationData.findAllTabs);
            if (kfn.AudioFiles.Count == 0)
                throw new InvalidDataException("в треке нет звука");
        }
        catch (Exception e)
        {
            ShowDialog("Ошибка!", $"Не удалось открыть трек {path}: {e.Message}");
            return;
        }

        // _currentPath must be set before ApplySongState, which looks for a video next to it.
        StopPlayback();
        _kfn = kfn;
        _currentPath = path;
        isPlaying = true;
        isPaused = false;
        titleKaraoke.text = string.IsNullOrEmpty(kfn.Artist) ? kfn.Title : $"{kfn.Artist} - {kfn.Title}";
        ApplySongState(true);
        // Started after StopPlayback, whose StopAllCoroutines would otherwise end it.
        StartCoroutine(LoadAudio(kfn));
    }

    // Звук трека: каждый файл — свой AudioSource (канал)
    private IEnumerator LoadAudio(KfnFile kfn)
    {
        // Audio entries are written to files so UnityWebRequest can load them by file URL. A file
        // of the same name from an earlier track is overwritten.
        string folder = Path.Combine(Application.persistentDataPath, "TempKFN");
        Directory.CreateDirectory(folder);
        var clips = new List<AudioClip>();
        foreach (var name in kfn.AudioFiles)
        {
            byte[] bytes = kfn.Read(name);
            // Unreadable entries and failed loads are skipped, so there may be fewer clips than
            // audio files.
            if (bytes == null)
                continue;
            string file = Path.Combine(folder, Path.GetFileName(name));
            File.WriteAllBytes(file, bytes);
            using var request = UnityWebRequestMultimedia.GetAudioClip("file://" + file, AudioType.MPEG);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
                clips.Add(DownloadHandlerAudioClip.GetContent(request));
        }

        // Another track or a stop replaced or cleared this one during loading; its clips are
        // dropped.
        if (_kfn != kfn)
            yield break;
        if (clips.Count == 0)
        {
            ShowDialog("Ошибка!", $"Не удалось загрузить звук трека {_currentPath}");
            // Download is not cancelled here and no score is shown.
            StopBtn(false, false, false);
            yield break;
        }

        foreach (var clip in clips)
        {
            var audioObject = new GameObject("Audio " + clip.name);
            audioObject.transform.SetParent(transform);
            var source = audioObject.AddComponent<AudioSource>();
            source.clip = clip;
            _allAudioObjects.Add(source);
        }
        // Channel volumes are set before playback, so sound starts at the slider levels.
        UpdateVolume();
        StartAudio();
        if (isPaused)
            foreach (var source in _allAudioObjects) source.Pause(); // пауза, нажатая во время загрузки
        // Counted only once the audio has actually started.
        PlayLogManager.Instance.IncrementPlayCount(titleKaraoke.text, _currentPath);
    }

    // Задержка караоке: музыка начинается на столько мс позже фона, отрицательная — с этого места трека
    private void StartAudio()
    {
        foreach (var source in _allAudioObjects)
        {
            if (ApplicationData.karaokeDelay >= 0)
            {
                // For example, 500 starts the music 0.5 s late; -1500 (below) starts it 1.5 s into
                // the track.
                source.PlayDelayed(ApplicationData.karaokeDelay / 1000f);
            }
            else
            {
                source.Play();
                source.time = -ApplicationData.karaokeDelay / 1000f;
            }
        }
        _audioStarted = true;
    }

    private void Update()
    {
        // A paused source is not playing, so the end-of-track check must not run while paused.
        if (_kfn == null || !_audioStarted || isPaused)
            return;

        // The first channel drives timing and track end for all channels.
        var main = _allAudioObjects[0];
        if (!main.isPlaying)
        {
            // Трек закончился
            StopBtn(false, true, false);
            // The track is stopped first, so the next one starts from the break state.
            if (ApplicationData.playPlaylist)
                ApplicationData.playlistController.NextTrack(false);
            return;
        }

        float t = main.time;
        // Clip length 185.4 s at t = 60 leaves 125.4 s, shown as "2:05".
        var left = TimeSpan.FromSeconds(Math.Max(0f, main.clip.length - t));
        timeRemaning = $"{(int)left.TotalMinutes}:{left.Seconds:00}";
        ShowLines(t);
    }

    // Текущая строка — последняя начавшаяся (до первой — первая), следующая — за ней
    private void ShowLines(float t)
    {
        var lines = _kfn.Lines;
        if (lines.Count == 0)
            return;

        // FindLastIndex gives -1 before the first line starts; Max shows the first line then.
        int current = Math.Max(0, lines.FindLastIndex(l => l.Start <= t));
        var syllables = lines[current].syllables.Select(s => ApplicationData.upperCase ? s.text.ToUpper() : s.text).ToList();
        // Counts syllables whose time has passed; this relies on syllables being in time order.
        int sung = lines[current].syllables.Count(s => s.time <= t);

        if (ApplicationData.useTickerMode)
        {
            // Тикер: строка бежит от спетого слога
            int from = Math.Max(0, sung - 1);
            tmp1KaraokeLine.text = "";
            tmp3KaraokeLine.text = Paint(sung > 0 ? syllables[from] : "", ApplicationData.colorPast)
                                   + Paint(string.Concat(syllables.Skip(sung > 0 ? from + 1 : 0)), ApplicationData.colorFuture);
        }
        else
        {
            string past = string.Concat(syllables.Take(sung));
            if (ApplicationData.astPaintMode && sung > 0)
            {
                // По буквам внутри слога: доля слога, прошедшая до следующего слога (или строки)
                var line = lines[current];
                float start = line.syllables[sung - 1].time;
                // The syllable ends at the next syllable, else at the next line's start, else 1 s
                // later.
                float end = sung < line.syllables.Count ? line.syllables[sung].time
                    : current + 1 < lines.Count ? lines[current + 1].Start : start + 1f;
                string syllable = syllables[sung - 1];
                // The syllable "love" from 10.0 to 10.8 at t = 10.4 gives round(4 × 0.5) = 2
                // letters, "lo". The 0.01 floor avoids dividing by zero when two times are equal.
                int chars = Mathf.Clamp(Mathf.RoundToInt(syllable.Length * (t - start) / Math.Max(end - start, 0.01f)), 0, syllable.Length);
                past = string.Concat(syllables.Take(sung - 1)) + syllable.Substring(0, chars);
            }
            string all = string.Concat(syllables);
            // Substring needs past to be a prefix of all. Both are built from the same syllables,
            // with the same case applied.
            tmp1KaraokeLine.text = Paint(past, ApplicationData.colorPast) + Paint(all.Substring(past.Length), ApplicationData.colorFuture);
            tmp3KaraokeLine.text = "";
        }

        string next = current + 1 < lines.Count ? string.Concat(lines[current + 1].syllables.Select(s => s.text)) : "";
        tmp2KaraokeLine.text = Paint(ApplicationData.upperCase ? next.ToUpper() : next, ApplicationData.colorNext);
        // Whole seconds rounded up: 2.3 s before the first line shows "3". After that it is blank.
        textCountdown.text = t < lines[0].Start ? Mathf.CeilToInt(lines[0].Start - t).ToString() : "";
    }

    private static string Paint(string text, Color color)
    {
        // Empty text gets no colour tags at all.
        return text == "" ? "" : $"<color=#{ColorUtility.ToHtmlStringRGBA(color)}>{text}</color>";
    }

    // Что видно во время песни и что в перерыве: фон строк, лого, бегущая строка, фон и музыка
    private void ApplySongState(bool song)
    {
        darkBackgroundKarContainer.GetComponent<CanvasGroup>().alpha = song ? 1 : 0;
        logoImage.color = (song ? ApplicationData.logoToggle : ApplicationData.logoCoffeeBreakeToggle) ? Color.white : Color.clear;
        marqueeContainer.GetComponent<CanvasGroup>().alpha = (song ? ApplicationData.marqueeToggle : ApplicationData.marqueeCoffeeBreakeToggle) ? 1 : 0;

        if (song)
        {
            panelTitle.GetComponent<CanvasGroup>().alpha = ApplicationData.hideTittle ? 0 : 1;
            // Background music and video fade out for the song.
            ApplicationData.audioSourceBackground.FadeOut(1f);
            ApplicationData.videoPlayerBackground.FadeOut(0.3f, true);
            // Looks for a video with the track's base name, trying .mp4 before .mov.
            string video = ApplicationData.videoFromKFNPlaying
                ? new[] { ".mp4", ".mov" }.Select(ext => Path.ChangeExtension(_currentPath, ext)).FirstOrDefault(File.Exists)
                : null;
            if (video != null)
            {
                ApplicationData.videoPlayerBackground.StopPlaylist();
                videoPlayerKFN.url = video;
                videoPlayerKFN.Play();
            }
            else
            {
                ApplicationData.videoPlayerBackground.PlayBackgroundFolder();
            }
            return;
        }

        // Read before Stop. The background folder is restarted only if a track video had replaced
        // it.
        bool kfnVideo = videoPlayerKFN.isPlaying;
        videoPlayerKFN.Stop();
        if (ApplicationData.videoPhoneCoffeeBreakeToggle)
            ApplicationData.videoPlayerBackground.PlayCoffeeBreakeFolder();
        else if (kfnVideo)
            ApplicationData.videoPlayerBackground.PlayBackgroundFolder();
        // Background volumes come back to 0.8 only when their break toggles are on.
        if (ApplicationData.videoPhoneAudioToggle)
            ApplicationData.videoPlayerBackground.FadeIn(0.3f, 0.8f);
        if (ApplicationData.audioPhoneCoffeeBreakeToggle)
            ApplicationData.audioSourceBackground.FadeIn(1f, 0.8f);
    }

    // Пауза и продолжение; forcePause только ставит на паузу
    public void PlayPause(bool forcePause)
    {
        // A stopped track (neither playing nor paused) is left alone. With forcePause, a paused
        // track is never resumed.
        if (isPlaying)
        {
            foreach (var source in _allAudioObjects) source.Pause();
            isPlaying = false;
            isPaused = true;
        }
        else if (isPaused && !forcePause)
        {
            foreach (var source in _allAudioObjects) source.UnPause();
            isPaused = false;
            isPlaying = true;
        }
    }

    // Остановка трека: состояние перерыва; stopPlaylist — и плейлиста, showScore — показать очки, cancelDownload — и скачивания (остановка пользователем)
    public void StopBtn(bool stopPlaylist, bool showScore, bool cancelDownload = true)
    {
        // End-of-track and load-failure calls pass false.
        if (cancelDownload)
            SFTPHelper.CancelCurrentDownload();
        StopPlayback();
        ApplySongState(false);
        if (stopPlaylist)
            ApplicationData.playlistController.StopPlaylist(true);
        if (showScore)
            scoreKarManager.ShowScore();
    }

    private void StopPlayback()
    {
        // Also stops LoadAudio and any title fade.
        StopAllCoroutines();
        foreach (var source in _allAudioObjects)
        {
            source.Stop();
            // Channel objects are destroyed; each track creates its own.
            Destroy(source.gameObject);
        }
        _allAudioObjects.Clear();
        _kfn = null;
        _audioStarted = false;
        isPlaying = false;
        isPaused = false;
        timeRemaning = "";
        tmp1KaraokeLine.text = "";
        tmp2KaraokeLine.text = "";
        tmp3KaraokeLine.text = "";
        textCountdown.text = "";
    }

    public void RestartKFN()
    {
        // Only after audio has started. Every channel restarts from the beginning, with the
        // karaoke delay applied again.
        if (_kfn == null || !_audioStarted)
            return;
        isPlaying = true;
        isPaused = false;
        StartAudio();
    }

    // Громкость канала (ползунки дорожек) умножается на общую
    public void UpdateVolume()
    {
        var channels = new[] { InitUIToolkit.Instance.track1VolumeSlider, InitUIToolkit.Instance.track2VolumeSlider, InitUIToolkit.Instance.track3VolumeSlider };
        for (int i = 0; i < _allAudioObjects.Count; i++)
            _allAudioObjects[i].volume = (i < channels.Length ? channels[i].value : 1f) * ApplicationData.masterVolume;
    }

    public void TickerUpdateFontSize()
    {
        tmp3KaraokeLine.fontSize = ApplicationData.fontSize;
    }

    public void UpdateKaraokeMode()
    {
        tmp1KaraokeLine.text = "";
        tmp3KaraokeLine.text = "";
        TickerUpdateFontSize();
    }

    public void FadePanelTitle(float alpha, float seconds)
    {
        if (_fadeTitle != null)
            StopCoroutine(_fadeTitle);
        _fadeTitle = StartCoroutine(FadeTitle(panelTitle.GetComponent<CanvasGroup>(), alpha, seconds));
    }

    private IEnumerator FadeTitle(CanvasGroup group, float alpha, float seconds)
    {
        float from = group.alpha;
        // With seconds at 0 or less, the alpha is set at once.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.deltaTime)
        {
            group.alpha = Mathf.Lerp(from, alpha, elapsed / seconds);
            yield return null;
        }
        group.alpha = alpha;
    }

    private void ShowDialog(string title, string message)
    {
        Instantiate(dialogPrefab, dialogCanvas).GetComponent<Dialog>().Setup(title, message, 2);
    }
}
