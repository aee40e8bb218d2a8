/*
 * Picks a score, writes it with the matching Russian form of the word for points into a
 * TextMeshPro label, then fades the label's CanvasGroup in while a sound fades up, and hides both
 * after a delay. ShowScore works out the number and passes it to SetScore, which stops running
 * fades and starts new ones. HideScore cuts a pending show short. Every fade steps once per frame
 * from the current alpha or volume, so an interrupted fade picks up where it stopped.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class ScoreKarManager : MonoBehaviour {
    [Header("UI")]
    [SerializeField] private TextMeshProUGUI scoreContainer;
    [SerializeField] private CanvasGroup scoreCanvasGroup;
    [SerializeField] private TMP_Dropdown modeDropdown;
    [SerializeField] private TMP_InputField scoreInputdield;

    [Header("Score FX")]
    [SerializeField] private float autoHideDelay = 2.0f;

    [SerializeField] private AudioClip showScoreClip;
    [SerializeField] private float audioFadeDuration = 0.3f;
    [SerializeField] private float maxAudioVolume = 1.0f;

    private AudioSource audioSource;
    private Coroutine fadeCoroutine;
    private Coroutine audioFadeCoroutine;

    private void Awake() {
        // Uses an AudioSource already on the object, or adds one that does not play on its own.
        audioSource = GetComponent<AudioSource>();
        if(audioSource == null) {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
        }

        // Starts silent so the first clip can fade up from zero.
        audioSource.volume = 0f;
    }

    /// <summary>
    /// -1 for either argument means read it from the UI: the score comes from the input field, or
    /// 100 when the text is not an integer, and the mode comes from the dropdown.
    /// </summary>
    public void ShowScore(int _mode = -1, int _score = -1) {
        int score;
        if(_score == -1) {
            try {
                score = int.Parse(scoreInputdield.text);
            } catch {
                score = 100;
            }
        } else {
            score = _score;
        }
        int mode;
        if(_mode == -1) {
            // Dropdown entry 0 shows nothing. Later entries map to mode value-1, so entry 3 gives
            // mode 2.
            if(modeDropdown.value == 0) { return; }
            mode = modeDropdown.value - 1;
        } else {
            mode = _mode;
        }

        // Modes 1 to 4 replace the score with a random one whose upper bound is exclusive, so mode
        // 2 gives 76 to 85. Mode 0 and any other value keep the score worked out above.
        switch(mode) {
            case 1:
                score = Random.Range(50, 76);// 50 ..< 76
                break;
            case 2:
                score = Random.Range(76, 86); // 76 ..< 86
                break;
            case 3:
                score = Random.Range(86, 96); // 86 ..< 96
                break;
            case 4:
                score = Random.Range(96, 101); // 96 ..< 101
                break;
            case 0:
                break;
            default:
                break;
        }

        SetScore(score);

    }

    /// <summary>
    /// Stopping everything first cancels a pending auto-hide, so the fade-out starts from the
    /// label's and sound's current levels.
    /// </summary>
    public void HideScore() {
        StopAllCoroutines(); // и вложенные затухания прежнего показа
        if(fadeCoroutine != null)
            StopCoroutine(fadeCoroutine);

        fadeCoroutine = StartCoroutine(FadeOutUIAndAudio());
    }

    private void SetScore(int score) {
        string ending;

        // Endings 11 to 14 take "баллов" (112), a last digit of 1 takes "балл" (21), 2 to 4 take
        // "балла" (23), and the rest take "баллов". Zero and negatives have no positive remainder,
        // so they fall to "баллов".
        int mod100 = score % 100;
        int mod10 = score % 10;

        if((mod100 >= 11 && mod100 <= 14)) {
            ending = "баллов";
        } else if(mod10 == 1) {
            ending = "балл";
        } else if(mod10 >= 2 && mod10 <= 4) {
            ending = "балла";
        } else {
            ending = "баллов";
        }

        scoreContainer.text = $"{score} {ending}";

        StopAllCoroutines(); // и вложенные затухания прежнего показа
        if(audioFadeCoroutine != null)
            StopCoroutine(audioFadeCoroutine);

        if(showScoreClip != null) {
            audioSource.clip = showScoreClip;
            // Volume is reset before Play so the clip never starts at the level left by a previous
            // show.
            audioSource.volume = 0f;
            audioSource.Play();

            audioFadeCoroutine = StartCoroutine(FadeAudio(audioSource, 0f, maxAudioVolume, audioFadeDuration));
        }

        if(fadeCoroutine != null)
            StopCoroutine(fadeCoroutine);

        fadeCoroutine = StartCoroutine(FadeInAndAutoHide());
    }

    /// <summary>
    /// Lerp clamps once elapsed passes duration, and the final assignment lands exactly on the
    /// target. A zero or negative duration skips the loop and snaps.
    /// </summary>
    private IEnumerator FadeCanvasGroup(CanvasGroup cg, float from, float to, float duration) {
        float elapsed = 0f;

        while(elapsed < duration) {
            elapsed += Time.deltaTime;
            cg.alpha = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }

        cg.alpha = to;
    }

    /// <summary>
    /// With the defaults the label fades in over 0.3 s, stays fully visible for about 2 s, then
    /// fades out over 0.3 s.
    /// </summary>
    private IEnumerator FadeInAndAutoHide() {
        yield return StartCoroutine(FadeCanvasGroup(scoreCanvasGroup, scoreCanvasGroup.alpha, 1f, 0.3f));
        yield return new WaitForSeconds(autoHideDelay);

        yield return StartCoroutine(FadeOutUIAndAudio());
    }

    private IEnumerator FadeOutUIAndAudio() {
        // Canvas and audio fades run side by side, and waiting on both before Stop keeps the clip
        // from being cut while it is still audible.
        Coroutine canvasFade = StartCoroutine(FadeCanvasGroup(scoreCanvasGroup, scoreCanvasGroup.alpha, 0f, 0.3f));

        Coroutine audioFade = null;
        if(audioSource.isPlaying) {
            audioFade = StartCoroutine(FadeAudio(audioSource, audioSource.volume, 0f, audioFadeDuration));
        }

        if(canvasFade != null) yield return canvasFade;
        if(audioFade != null) yield return audioFade;

        if(audioSource.isPlaying)
            audioSource.Stop();
    }

    /// <summary>
    /// Uses the same per-frame linear step as the canvas fade, but writes the start volume at once.
    /// </summary>
    private IEnumerator FadeAudio(AudioSource source, float from, float to, float duration) {
        float elapsed = 0f;
        source.volume = from;

        while(elapsed < duration) {
            elapsed += Time.deltaTime;
            source.volume = Mathf.Lerp(from, to, elapsed / duration);
            yield return null;
        }

        source.volume = to;
    }
}
