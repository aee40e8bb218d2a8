/*
 * Advances a queue of tracks held by the collection controller, where each entry is a tuple whose
 * Item2 is the file path. StartPlaylist marks playback active and calls NextTrack when nothing is
 * playing. NextTrack shows the title and either starts the head track at once or, when not forced,
 * waits playlistDelay milliseconds in ExecuteAfterDelay. Both starters skip missing files and
 * remove the started track from the head, so the head is then the next track. Update feeds the
 * next-track label and the Shift multi-select flag.
 */
using System;
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

public class PlaylistController : MonoBehaviour
{
    [SerializeField] Transform dialogCanvas;
    [SerializeField] GameObject dialogPrefab;
    [SerializeField] TextMeshProUGUI nextTrackNameTXT;
    string nextTrackTittle = "";

    /// <summary>
    /// forced true starts the head track now, while false defers it. StopAllCoroutines first
    /// cancels any pending delayed start, so two tracks are not launched.
    /// </summary>
    public void NextTrack(bool forced = true)
    {
        StopAllCoroutines();
        // When the queue is empty, the playlist is stopped only if nothing is playing; a warning
        // is shown and the start button loses its active style.
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            if (!ApplicationData.KARAOKECONTROLLER.isPlaying) StopPlaylist(true);
            GameObject newDialog = Instantiate(dialogPrefab, dialogCanvas.transform);
            var dialog = newDialog.GetComponent<Dialog>();
            dialog.Setup("Внимание!", "Плейлист пуст!", 2);
            InitUIToolkit.Instance.playlistStartBtn.RemoveFromClassList("active");
            return;
        }

        // The title shows the head file name without extension, with "=" turned into "-" and "·"
        // turned into a marked suffix.
        ApplicationData.tittleKaraoke.text = System.IO.Path.GetFileNameWithoutExtension(ApplicationData.collectionController._allTracksPlaylist[0].Item2).Replace("=", "-").Replace("·", " (БЭК)");

        if (ApplicationData.collectionController._allTracksPlaylist.Count > 1)
        {
            nextTrackTittle = "Следующй трек: " + Path.GetFileNameWithoutExtension(ApplicationData.collectionController._allTracksPlaylist[1].Item2).Replace("=", "-") + "; через ";
        }

        else
        {
            nextTrackNameTXT.text = "";
        }

        // Forces the canvas layout to update now, so the new title text is laid out immediately.
        Canvas.ForceUpdateCanvases();

        // Non-forced: the delay coroutine picks the track later. Because StopAllCoroutines ran
        // above, only this newest wait runs.
        if (forced == false)
        {
            StartCoroutine(ExecuteAfterDelay());
            return;

        }

        ApplicationData.audioSourceBackground.FadeOut(1);
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject newDialog = Instantiate(dialogPrefab, dialogCanvas.transform);
            var dialog = newDialog.GetComponent<Dialog>();
            dialog.Setup("Внимание!", "Плейлист закончился!", 2);
            StopPlaylist(false);
            return;
        }
        // Each missing file is reported, dropped and the list redrawn, and the loop tries the new
        // head. The first existing file is started and removed. If every file is missing, the loop
        // ends with an empty list and nothing plays.
        while (ApplicationData.collectionController._allTracksPlaylist.Count != 0)
        {
            var track = ApplicationData.collectionController._allTracksPlaylist[0];

            if (!File.Exists(track.Item2))
            {
                GameObject newDialog = Instantiate(dialogPrefab, dialogCanvas.transform);
                var dialog = newDialog.GetComponent<Dialog>();
                dialog.Setup("Ошибка!", $"Файл {track.Item2} не найден", 2);
                ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
                ApplicationData.collectionController.ShowPlaylist();
            }
            else
            {
                ApplicationData.KARAOKECONTROLLER.StartKFN(track.Item2);
                ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
                ApplicationData.collectionController.ShowPlaylist();
                break;
            }
        }
    }

    /// <summary>
    /// An empty queue only produces a warning. Otherwise the flag and the active style are set, and
    /// the first track starts only if nothing is playing; a playing track continues.
    /// </summary>
    public void StartPlaylist()
    {
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject newDialog = Instantiate(dialogPrefab, dialogCanvas.transform);
            var dialog = newDialog.GetComponent<Dialog>();
            dialog.Setup("Внимание!", "Плейлист пуст!", 2);
            return;
        }
        Button btn = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = true;
        btn.AddToClassList("active");
        if (!ApplicationData.KARAOKECONTROLLER.isPlaying)
        {
            NextTrack(true);
        }
    }

    public void StopPlaylist(bool button)
    {
        Button btn = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = false;
        btn.RemoveFromClassList("active");
    }

    /// <summary>
    /// playlistDelay is in milliseconds. 7000 waits 7 seconds and, being above 5000, fades
    /// background music in during the wait; 5000 or less waits without it. After the wait the music
    /// fades out and the title panel is made fully opaque.
    /// </summary>
    private IEnumerator ExecuteAfterDelay()
    {
        if (ApplicationData.playlistDelay > 5000) ApplicationData.audioSourceBackground.FadeIn(1,0.8f);
        Debug.Log("Ждём");
        yield return new WaitForSeconds(ApplicationData.playlistDelay / 1000f);
        ApplicationData.audioSourceBackground.FadeOut(1);
        Debug.Log("Дождались");
        ApplicationData.KARAOKECONTROLLER.panelTitle.GetComponent<CanvasGroup>().alpha = 1;

        // The queue is checked again because it may have changed during the wait.
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject newDialog = Instantiate(dialogPrefab, dialogCanvas.transform);
            var dialog = newDialog.GetComponent<Dialog>();
            dialog.Setup("Внимание!", "Плейлист закончился!", 2);
            StopPlaylist(false);
            yield break;
        }
        // Same skip-missing loop as in NextTrack.
        while (ApplicationData.collectionController._allTracksPlaylist.Count != 0)
        {
            var track = ApplicationData.collectionController._allTracksPlaylist[0];

            if (!File.Exists(track.Item2))
            {
                GameObject newDialog = Instantiate(dialogPrefab, dialogCanvas.transform);
                var dialog = newDialog.GetComponent<Dialog>();
                dialog.Setup("Ошибка!", $"Файл {track.Item2} не найден", 2);
                ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
                ApplicationData.collectionController.ShowPlaylist();
            }
            else
            {
                ApplicationData.KARAOKECONTROLLER.StartKFN(track.Item2);
                ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
                ApplicationData.collectionController.ShowPlaylist();
                break;
            }
        }
    }

    /// <summary>
    /// Registers this instance globally so other code reaches it through ApplicationData.
    /// </summary>
    private void Start()
    {
        ApplicationData.playlistController = this;
    }

    private void Update()
    {
        // Holding Shift sets the multi-select flag each frame, and releasing it clears the flag.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            ApplicationData.multiSelect = true;
        }
        else
        {
            ApplicationData.multiSelect = false;
        }
        // Распаковка кортежа для отображения пути в nextTrackNameTXT
        if (ApplicationData.collectionController._allTracksPlaylist.Count > 0 && ApplicationData.showNextTrackTittle && ApplicationData.playPlaylist)
        {
            // Index 0 is shown as the next track because the playing track was already removed
            // when it started.
            var nextTrackPath = ApplicationData.collectionController._allTracksPlaylist[0].Item2;
            nextTrackNameTXT.text = "Следующий трек: " + Path.GetFileNameWithoutExtension(nextTrackPath).Replace("=", "-") + "; через " + ApplicationData.KARAOKECONTROLLER.timeRemaning;
        }
        else
        {
            // The label is cleared only when it is not already empty, which avoids writing the
            // text every frame.
            if (nextTrackNameTXT.text != "")
            {
                nextTrackNameTXT.text = "";
            }
        }
    }
}
