/*
 * Splits its parent rect between two panels at a point the user drags. Each drag event maps the
 * pointer into the parent's local space, turns it into a clamped fraction of the parent's width or
 * height, and writes that fraction into the anchors of both panels and of the bar.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform), typeof(UnityEngine.UI.Image))]
public class CanvasDivider : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    [Header("Resize Settings")]
    [SerializeField] private bool _isVertical = true;
    private float _dividerSize = 10f;       // Размер разделителя в пикселях.

    [Header("Canvas References")]
    [SerializeField] private RectTransform _topOrLeftCanvas;
    [SerializeField] private RectTransform _bottomOrRightCanvas;

    private RectTransform _rectTransform;
    private RectTransform _parentRect;
    private bool _isDragging;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        // The cast gives null if the parent is not a RectTransform, and OnDrag needs it as the
        // pointer's space.
        _parentRect = _rectTransform.parent as RectTransform;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _isDragging = true;
    }

    public void OnDrag(PointerEventData eventData)
    {
        Vector2 localPoint;
        // If the pointer can't be mapped onto the parent's plane, the event is skipped and the
        // layout stays as it was.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _parentRect, eventData.position, eventData.pressEventCamera, out localPoint))
        {
            return;
        }

        if (!_isVertical)
        {
            float parentWidth = _parentRect.rect.width;
            // Adding half the width assumes a centred pivot: width 800 and x = 200 give (200 +
            // 400) / 800 = 0.75, while x = -400 gives 0, clamped to 0.05.
            float normalizedPosition = Mathf.Clamp((localPoint.x + parentWidth / 2f) / parentWidth, 0.05f, 0.95f);
            UpdateVerticalLayout(normalizedPosition);
        }

        else
        {
            float parentHeight = _parentRect.rect.height;
            float normalizedPosition = Mathf.Clamp((localPoint.y + parentHeight / 2f) / parentHeight, 0.05f, 0.95f);
            UpdateHorizontalLayout(normalizedPosition);
        }
    }

    private void UpdateVerticalLayout(float normalizedPosition)
    {
        _topOrLeftCanvas.anchorMin = new Vector2(0f, 0f);
        _topOrLeftCanvas.anchorMax = new Vector2(normalizedPosition, 1f);

        _rectTransform.anchorMin = new Vector2(normalizedPosition, 0f);
        _rectTransform.anchorMax = new Vector2(normalizedPosition, 1f);
        _rectTransform.anchoredPosition = Vector2.zero;
        // Both anchors sit on the split line, so the bar spans the full height and sizeDelta x
        // sets its pixel width.
        _rectTransform.sizeDelta = new Vector2(_dividerSize, 0f);

        _bottomOrRightCanvas.anchorMin = new Vector2(normalizedPosition, 0f);
        _bottomOrRightCanvas.anchorMax = new Vector2(1f, 1f);
    }

    private void UpdateHorizontalLayout(float normalizedPosition)
    {
        // Local y grows upward, so dragging higher raises the fraction and shrinks the first
        // panel.
        _topOrLeftCanvas.anchorMin = new Vector2(0f, normalizedPosition);
        _topOrLeftCanvas.anchorMax = new Vector2(1f, 1f);

        _rectTransform.anchorMin = new Vector2(0f, normalizedPosition);
        _rectTransform.anchorMax = new Vector2(1f, normalizedPosition);
        _rectTransform.anchoredPosition = Vector2.zero;
        _rectTransform.sizeDelta = new Vector2(0f, _dividerSize);

        _bottomOrRightCanvas.anchorMin = new Vector2(0f, 0f);
        _bottomOrRightCanvas.anchorMax = new Vector2(1f, normalizedPosition);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _isDragging = false;
    }
}
