using UnityEngine;

// Фон: видео и картинки во время песни и в перерыве
public class VideoPlayerBackground : MonoBehaviour
{
    private void Awake()
    {
        ApplicationData.videoPlayerBackground = this;
    }

    public void PlayBackgroundFolder()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void PlayCoffeeBreakeFolder()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void PlayNext()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void StopPlaylist()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void SetMode(int mode)
    {
        // Заполняется в issue 6 (Background media)
    }

    public int GetVideoPhoneModePlaying()
    {
        // Заполняется в issue 6 (Background media)
        return 0;
    }

    public void FadeIn(float seconds, float volume)
    {
        // Заполняется в issue 6 (Background media)
    }

    public void FadeOut(float seconds, bool onlyAudio)
    {
        // Заполняется в issue 6 (Background media)
    }

    public void ForceMute()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void ForceUnmute()
    {
        // Заполняется в issue 6 (Background media)
    }
}
