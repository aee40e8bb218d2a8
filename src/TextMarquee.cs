/*
 * Scrolls a TextMeshProUGUI text leftward as a marquee. Awake measures the text and places its
 * anchored x at the rect's width; Update then moves it left while playing, counting down a shared
 * delay timer before moving. When the text passes the left threshold it either jumps back and
 * waits again (loop) or pauses. After changing text or size, SetText or UpdateTextDimensions
 * recompute the width used for the start position.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextMarquee : MonoBehaviour
{
    [Header("Настройки бегущей строки")]
    [SerializeField] private float scrollSpeed = 50f;
    [SerializeField] private float startDelay = 2f;
    [SerializeField] private float endDelay = 2f;
    [SerializeField] private bool loop = true;
    [SerializeField] private bool playOnAwake = true;
    
    private TextMeshProUGUI tmpText;
    private RectTransform textRectTransform;
    private string originalText;
    private float textWidth;
    private float containerWidth;
    private bool isPlaying = false;
    private float delayTimer = 0f;
    private bool isInDelay = false;
    
    void Awake()
    {
        tmpText = GetComponent<TextMeshProUGUI>();
        textRectTransform = tmpText.rectTransform;
        originalText = tmpText.text;

        CalculateTextDimensions();

        if (playOnAwake)
            Play();
        else
            Pause();
    }
    
    void Update()
    {
        // While paused, the delay countdown also freezes.
        if (!isPlaying) return;

        if (isInDelay)
        {
            delayTimer -= Time.deltaTime;
            if (delayTimer <= 0f)
            {
                isInDelay = false;
            }
            return;
        }

        // Двигаем текст влево
        textRectTransform.anchoredPosition -= new Vector2(scrollSpeed * Time.deltaTime, 0);

        // Если текст полностью вышел за левую границу
        if (textRectTransform.anchoredPosition.x <= -Mathf.Max(containerWidth, tmpText.preferredWidth))
        {
            if (loop)
            {
                ResetPosition();
                // ResetPosition has already armed startDelay, so a positive endDelay replaces it;
                // otherwise the wait after a pass is startDelay.
                if (endDelay > 0f)
                {
                    isInDelay = true;
                    delayTimer = endDelay;
                }
            }
            else
            {
                // One-shot: останавливаемся
                Pause();
            }
        }
    }
    
    /// <summary>
    /// Вычисление размеров текста и контейнера
    /// </summary>
    void CalculateTextDimensions()
    {    
        // Rebuilding the mesh first makes preferredWidth match the current text.
        tmpText.ForceMeshUpdate();
        textWidth = tmpText.preferredWidth;
        containerWidth = textRectTransform.rect.width;

        ResetPosition();
    }
    
    /// <summary>
    /// Сброс позиции текста
    /// </summary>
    void ResetPosition()
    {
        textRectTransform.anchoredPosition = new Vector2(containerWidth, textRectTransform.anchoredPosition.y);
        
        if (startDelay > 0f)
        {
            isInDelay = true;
            delayTimer = startDelay;
        }
    }
    
    /// <summary>
    /// Запуск анимации бегущей строки
    /// </summary>
    public void Play()
    {

        isPlaying = true;
    }
    
    /// <summary>
    /// Пауза анимации
    /// </summary>
    public void Pause()
    {

        isPlaying = false;
    }
    
    /// <summary>
    /// Остановка анимации
    /// </summary>
    public void Stop()
    {

        // Leaves the text at its start position with the start delay armed, ready for Play.
        Pause();
        ResetPosition();
    }
    
    /// <summary>
    /// Перезапуск анимации бегущей строки
    /// </summary>
    public void Restart()
    {
        Stop();
        Play();
    }
    
    /// <summary>
    /// Установить новый текст
    /// </summary>
    /// <param name="newText">Новый текст</param>
    public void SetText(string newText)
    {
        originalText = newText;
        tmpText.text = newText;
        CalculateTextDimensions();
    }
    
    /// <summary>
    /// Обновить размеры текста (вызывать после изменения текста или размера контейнера)
    /// </summary>
    public void UpdateTextDimensions()
    {
        CalculateTextDimensions();
    }
}
