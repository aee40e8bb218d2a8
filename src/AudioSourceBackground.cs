using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

/// <summary>
/// Stored and passed around as int (0, 1, 2), so the member order must not change.
/// </summary>
public enum AudioPhonePlayingMode
{
    InOrder,
    Shuffle,
    RepeatOne
}

// Музыка перерыва: mp3 из папки музыки (ApplicationData.audioBackgroundFiles)
public class AudioSourceBackground : MonoBehaviour
{
    [SerializeField] private AudioSource audioSource;

    private AudioPhonePlayingMode _mode = AudioPhonePlayingMode.InOrder;
    /// <summary>
    /// -1 means nothing has played yet, so in order mode the first call gives (−1 + 1) % count = 0.
    /// </summary>
    private int _index = -1;
    private float _volume = 0.8f;
    private bool _playlist;
    private bool _loading;
    private bool _paused;
    private Coroutine _fade;
    private Coroutine _load;
    private UnityWebRequest _request; // загрузка файла: освобождается и тогда, когда её корутину остановили

    private void Awake()
    {
        ApplicationData.audioSourceBackground = this;
        audioSource.playOnAwake = false;
        // Starts silent so the first FadeIn ramps up from zero.
        audioSource.volume = 0f;
    }

    private void Update()
    {
        // Трек доиграл — следующий по режиму
        if (_playlist && !_loading && !_paused && !audioSource.isPlaying)
            NextTrack();
    }

    public void StartPlaylist()
    {
        _index = -1;
        _playlist = true;
        NextTrack();
    }

    public void NextTrack()
    {
        var files = ApplicationData.audioBackgroundFiles;
        if (files.Count == 0)
        {
            Debug.LogWarning("В папке музыки нет mp3: музыка перерыва не играет");
            StopPlay();
            return;
        }

        // The list is known to be non-empty here, so the modulo and Random.Range below are valid.
        _index = NextIndex((int)_mode, _index, files.Count);
        _playlist = true;
        // The previous load is stopped and its request disposed, so an older file cannot finish
        // later and replace this clip.
        if (_load != null)
            StopCoroutine(_load);
        _request?.Dispose();
        _load = StartCoroutine(PlayFile(files[_index]));
    }

    // Следующий файл по режиму (у фона те же режимы): по порядку, случайный другой, повтор того же
    public static int NextIndex(int mode, int index, int count)
    {
        switch ((AudioPhonePlayingMode)mode)
        {
            case AudioPhonePlayingMode.Shuffle:
                // Random.Range with ints excludes the upper bound. For 5 files at index 2, it
                // draws 0..3, and values from 2 up shift by one, giving {0,1,3,4}: never the same
                // track twice. With one file or no current index, any file may come.
                int next = Random.Range(0, count - (count > 1 && index >= 0 ? 1 : 0));
                return index >= 0 && count > 1 && next >= index ? next + 1 : next;
            case AudioPhonePlayingMode.RepeatOne:
                // Clamp turns the starting -1 into 0, and an index past a shrunk list into the
                // last file.
                return Mathf.Clamp(index, 0, count - 1);
            default:
                // Wraps around: 3 files at index 2 gives 0.
                return (index + 1) % count;
        }
    }

    private IEnumerator PlayFile(string file)
    {
        _loading = true;
        using var request = UnityWebRequestMultimedia.GetAudioClip("file://" + file, AudioType.MPEG);
        _request = request;
        yield return request.SendWebRequest();
        // Cleared before the result check. After a failed file, if nothing is playing, Update
        // moves on to the next one.
        _loading = false;
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning($"Не удалось загрузить {Path.GetFileName(file)}: {request.error}");
            yield break;
        }

        audioSource.clip = DownloadHandlerAudioClip.GetContent(request);
        audioSource.Play();
        // Keeps the pause if FadeOut finished while the file was loading.
        if (_paused)
            audioSource.Pause();
    }

    public void StopPlay()
    {
        _playlist = false;
        _paused = false;
        // This also stops any fade, so the volume stays where it was.
        StopAllCoroutines();
        _request?.Dispose();
        _loading = false;
        audioSource.Stop();
    }

    public void SetMode(int mode)
    {
        _mode = (AudioPhonePlayingMode)mode;
    }

    public int GetAudioPhoneModePlaying()
    {
        return (int)_mode;
    }

    public void SetVolume(float volume)
    {
        _volume = volume;
        audioSource.volume = volume;
        InitUIToolkit.Instance.audioPhoneSliderVolume.SetValueWithoutNotify(volume);
    }

    public float GetVolume()
    {
        return _volume;
    }

    // Плавно до громкости volume; музыка запускается или продолжается
    public void FadeIn(float seconds, float volume)
    {
        if (!_playlist)
            StartPlaylist();
        _paused = false;
        audioSource.UnPause();
        // Stored as the target right away, so GetVolume and the slider show it during the fade.
        _volume = volume;
        InitUIToolkit.Instance.audioPhoneSliderVolume.SetValueWithoutNotify(volume);
        Fade(volume, seconds, false);
    }

    // Плавно до тишины, затем пауза
    public void FadeOut(float seconds)
    {
        Fade(0f, seconds, true);
    }

    private void Fade(float to, float seconds, bool pauseAtEnd)
    {
        if (_fade != null)
            StopCoroutine(_fade);
        _fade = StartCoroutine(FadeVolume(to, seconds, pauseAtEnd));
    }

    private IEnumerator FadeVolume(float to, float seconds, bool pauseAtEnd)
    {
        float from = audioSource.volume;
        // With seconds at 0 or less, the loop is skipped and the volume is set at once.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.deltaTime)
        {
            audioSource.volume = Mathf.Lerp(from, to, elapsed / seconds);
            yield return null;
        }
        audioSource.volume = to;
        if (pauseAtEnd)
        {
            // Marked paused so Update does not take the paused source for a finished track.
            _paused = true;
            audioSource.Pause();
        }
    }

    public void ForceMute()
    {
        audioSource.mute = true;
        InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active");
    }

    public void ForceUnmute()
    {
        audioSource.mute = false;
        InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active");
    }
}
