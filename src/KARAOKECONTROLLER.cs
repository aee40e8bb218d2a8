using System.Collections.Generic;
using TMPro;
using UnityEngine;

// Караоке-плеер: трек KFN, его звук и строки текста
public class KARAOKECONTROLLER : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI tmp1KaraokeLine; // текущая строка
    [SerializeField] private TextMeshProUGUI tmp2KaraokeLine; // следующая строка
    [SerializeField] private TextMeshProUGUI textCountdown; // обратный отсчёт до первой строки
    public TextMeshProUGUI titleKaraoke; // название трека
    public GameObject panelTitle; // панель с названием

    public bool isPlaying;
    public bool isPaused;
    public List<AudioSource> _allAudioObjects = new List<AudioSource>();
    public string timeRemaning = "";

    private void Awake()
    {
        ApplicationData.KARAOKECONTROLLER = this;
        ApplicationData.tmp1KaraokeLine = tmp1KaraokeLine;
        ApplicationData.tmp2KaraokeLine = tmp2KaraokeLine;
        ApplicationData.textCountdown = textCountdown;
        ApplicationData.tittleKaraoke = titleKaraoke;
    }

    public void StartKFN(string path)
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void PlayPause(bool forced)
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void StopBtn(bool forced, bool fromEnd)
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void RestartKFN()
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void UpdateVolume()
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void TickerUpdateFontSize()
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void UpdateKaraokeMode()
    {
        // Заполняется в issue 5 (Karaoke player)
    }

    public void FadePanelTitle(float alpha, float seconds)
    {
        // Заполняется в issue 5 (Karaoke player)
    }
}
