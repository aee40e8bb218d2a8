/*
 * Track entry element with a path label and an image. It caches its RectTransform size in Awake
 * and lets callers remove it through Delete.
 */
using FMODUnity;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(CanvasGroup))]
public class prefabTrack : MonoBehaviour
{
    [Header("Display Settings")]
    public TextMeshProUGUI pathText;
    public Image image;
    private RectTransform rectTransform;
    private Vector2 originalSize;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        originalSize = rectTransform.sizeDelta;
        // originalSize keeps the measured height, but its width is overridden to 100 whatever the
        // prefab's layout.
        originalSize.x = 100;  // Устанавливаем ширину
    }

    public void Delete()
    {
        Destroy(gameObject);
    }
}
