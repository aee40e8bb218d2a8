using UnityEngine;

// Музыка перерыва: mp3 из папки музыки
public class AudioSourceBackground : MonoBehaviour
{
    private void Awake()
    {
        ApplicationData.audioSourceBackground = this;
    }

    public void StartPlaylist()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void NextTrack()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void StopPlay()
    {
        // Заполняется в issue 6 (Background media)
    }

    public void SetMode(int mode)
    {
        // Заполняется в issue 6 (Background media)
    }

    public int GetAudioPhoneModePlaying()
    {
        // Заполняется в issue 6 (Background media)
        return 0;
    }

    public void SetVolume(float volume)
    {
        // Заполняется в issue 6 (Background media)
    }

    public float GetVolume()
    {
        // Заполняется в issue 6 (Background media)
        return 0f;
    }

    public void FadeIn(float seconds, float volume)
    {
        // Заполняется в issue 6 (Background media)
    }

    public void FadeOut(float seconds)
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
