/*
 * Plays a playlist of background files on a RawImage and registers itself in ApplicationData on
 * Awake. PlayFolder selects a file list, and PlayNext advances the index by the current mode
 * through AudioSourceBackground.NextIndex. Each file is shown either as a still picture, timed
 * down in Update, or as a video rendered into the RenderTexture. A finished video and an expired
 * picture both call PlayNext, so the list keeps cycling until StopPlaylist empties it. Fades run
 * one coroutine each for audio volume and image alpha, and a new fade replaces the running one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public enum VideoPhonePlayingMode
{
    InOrder,
    Shuffle,
    RepeatOne
}

// Фон: видео и картинки во время песни (backgroundFiles) и в перерыве (backgroundCoffeeBreakeFiles)
public class VideoPlayerBackground : MonoBehaviour
{
    [SerializeField] private RawImage rawImage; // на чём показывается фон
    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private AudioSource videoAudio; // звук ролика
    [SerializeField] private RenderTexture renderTexture; // кадр ролика

    private VideoPhonePlayingMode _mode = VideoPhonePlayingMode.InOrder;
    private List<string> _files = new List<string>();
    /// <summary>
    /// -1 means no file from _files has been picked yet; PlayFolder treats any index of 0 or more
    /// on the same list as already playing.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Seconds the current picture has left; any negative value turns the countdown in Update off,
    /// as while a video plays.
    /// </summary>
    private float _pictureLeft = -1f;
    private Coroutine _fadeAudio;
    private Coroutine _fadePicture;

    private void Awake()
    {
        ApplicationData.videoPlayerBackground = this;
        videoPlayer.targetTexture = renderTexture;
        videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
        videoPlayer.SetTargetAudioSource(0, videoAudio);
        videoPlayer.loopPointReached += _ => PlayNext();
        videoAudio.volume = 0f;
    }

    private void Update()
    {
        // Картинка показывается videoPhoneDurationPicture секунд
        if (_pictureLeft < 0f)
            return;
        _pictureLeft -= Time.deltaTime;
        if (_pictureLeft <= 0f)
            PlayNext();
    }

    public void PlayBackgroundFolder()
    {
        PlayFolder(ApplicationData.backgroundFiles);
    }

    public void PlayCoffeeBreakeFolder()
    {
        PlayFolder(ApplicationData.backgroundCoffeeBreakeFiles);
    }

    private void PlayFolder(List<string> files)
    {
        if (files.Count == 0)
        {
            Debug.LogWarning("В папке фона нет видео и картинок: фон не показывается");
            StopPlaylist();
            return;
        }
        // This is a reference comparison: the same list object that is already playing keeps
        // running, so a repeated PlayBackgroundFolder doesn't restart it, while a different list
        // object, even with equal contents, restarts it.
        if (_files == files && _index >= 0)
            return;

        _files = files;
        _index = -1;
        PlayNext();
    }

    public void PlayNext()
    {
        if (_files.Count == 0)
            return;

        _index = AudioSourceBackground.NextIndex((int)_mode, _index, _files.Count);
        string file = _files[_index];
        // Lowercasing makes .PNG and .Jpg count as pictures; every other extension is handed to
        // the VideoPlayer as a video.
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (rawImage.texture is Texture2D shown)
            Destroy(shown); // картинка прежнего файла больше не показывается
        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
        {
            videoPlayer.Stop();
            // LoadImage resizes the 2×2 placeholder to the decoded image; if decoding fails, only
            // a warning is logged and the texture is still shown.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(file)))
                Debug.LogWarning($"Не удалось загрузить картинку {file}");
            rawImage.texture = texture;
            // Pictures stay up for at least 1 second: a setting of 0 or less becomes 1, while 7
            // stays 7.
            _pictureLeft = Math.Max(ApplicationData.videoPhoneDurationPicture, 1);
        }
        else
        {
            _pictureLeft = -1f;
            videoPlayer.url = file;
            videoPlayer.Play();
            // The RenderTexture is not a Texture2D, so the Destroy in the next PlayNext or
            // StopPlaylist leaves it alone.
            rawImage.texture = renderTexture;
        }
    }

    public void StopPlaylist()
    {
        // A fresh empty list rather than a folder list, so a later PlayFolder with any folder list
        // fails the same-list check and starts over.
        _files = new List<string>();
        _index = -1;
        _pictureLeft = -1f;
        videoPlayer.Stop();
        if (rawImage.texture is Texture2D shown)
            Destroy(shown);
        rawImage.texture = null;
    }

    public void SetMode(int mode)
    {
        _mode = (VideoPhonePlayingMode)mode;
    }

    public int GetVideoPhoneModePlaying()
    {
        return (int)_mode;
    }

    public void ForceMute()
    {
        // Mute leaves the volume untouched, so running fades continue and unmuting restores the
        // faded level.
        videoAudio.mute = true;
        InitUIToolkit.Instance.videophoneMuteBtn.AddToClassList("active");
    }

    public void ForceUnmute()
    {
        videoAudio.mute = false;
        InitUIToolkit.Instance.videophoneMuteBtn.RemoveFromClassList("active");
    }

    // Звук ролика и картинка плавно появляются
    public void FadeIn(float seconds, float volume)
    {
        // The fades start from the current volume and alpha, so one that interrupts another
        // continues from where that one stopped instead of jumping.
        Fade(ref _fadeAudio, a => videoAudio.volume = a, videoAudio.volume, volume, seconds);
        Fade(ref _fadePicture, a => rawImage.color = new Color(1f, 1f, 1f, a), rawImage.color.a, 1f, seconds);
    }

    // Звук ролика плавно гаснет; onlyAudio — картинка остаётся
    public void FadeOut(float seconds, bool onlyAudio)
    {
        Fade(ref _fadeAudio, a => videoAudio.volume = a, videoAudio.volume, 0f, seconds);
        if (!onlyAudio)
            Fade(ref _fadePicture, a => rawImage.color = new Color(1f, 1f, 1f, a), rawImage.color.a, 0f, seconds);
    }

    private void Fade(ref Coroutine running, Action<float> apply, float from, float to, float seconds)
    {
        if (running != null)
            StopCoroutine(running);
        running = StartCoroutine(FadeValue(apply, from, to, seconds));
    }

    private static IEnumerator FadeValue(Action<float> apply, float from, float to, float seconds)
    {
        // Elapsed is 0 on the first frame, so the start value is applied at once; over 2 seconds
        // at 60 fps the value moves about 1/120 of the span per frame, and the final apply sets
        // the exact target. With seconds of 0 or less the loop is skipped and only the target is
        // set.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.deltaTime)
        {
            apply(Mathf.Lerp(from, to, elapsed / seconds));
            yield return null;
        }
        apply(to);
    }
}
