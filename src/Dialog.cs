/*
 * Shows a single title-and-message popup that closes itself after three seconds, on Escape, or
 * through its button. Start wires drag events on movingPanel, removes any other Dialog and takes
 * focus from search. OnDestroy gives focus back only when no other Dialog is found. Callers fill
 * the texts and bind the button through Setup.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Dialog : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI messageText;
    public Button cancelButton;
    public GameObject movingPanel;

    private bool isDragging = false;
    /// <summary>
    /// Difference between the dialog position and the pointer at drag start, so the dialog moves
    /// without jumping to the cursor.
    /// </summary>
    private Vector3 offset;

    private void Start()
    {
        AddDragHandlers();
        DestroyAllOtherInstances();
        ApplicationData.activeSearchfocus = false;
        // Timed destroy: the dialog disappears after 3 seconds even if the user does nothing.
        Destroy(gameObject, 3f);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }
    }

    public void DestroyAllOtherInstances()
    {
        GameObject thisObject = gameObject;

        Dialog[] allInstances = FindObjectsByType<Dialog>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (Dialog instance in allInstances)
        {
            if (instance != null && instance.gameObject != thisObject)
            {
                Destroy(instance.gameObject);
            }
        }
    }

    /// <summary>
    /// typeDialog 2, the default, labels the button Ok and binds Close. Any other value leaves the
    /// button with no listeners, because all of them were removed first.
    /// </summary>
    public void Setup(string title, string message, int typeDialog = 2)
    {
        titleText.text = title;
        messageText.text = message;
        cancelButton.onClick.RemoveAllListeners();
        if (typeDialog == 2)
        {
            cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ok";
            cancelButton.onClick.AddListener(() => Close());
        }
    }

    public void Close()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// All returns true when every Dialog found is this one, and also when none is found.
    /// </summary>
    public void OnDestroy()
    {
        // поиск снова в фокусе, когда не осталось других диалогов
        ApplicationData.activeSearchfocus = FindObjectsByType<Dialog>(FindObjectsInactive.Include, FindObjectsSortMode.None).All(d => d == this);
    }

    /// <summary>
    /// Reuses an existing EventTrigger or adds one, then appends begin-drag, drag and end-drag
    /// entries.
    /// </summary>
    private void AddDragHandlers()
    {
        EventTrigger trigger = movingPanel.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = movingPanel.AddComponent<EventTrigger>();
        }

        EventTrigger.Entry beginDragEntry = new EventTrigger.Entry();
        beginDragEntry.eventID = EventTriggerType.BeginDrag;
        beginDragEntry.callback.AddListener((data) => OnBeginDrag((PointerEventData)data));
        trigger.triggers.Add(beginDragEntry);

        EventTrigger.Entry dragEntry = new EventTrigger.Entry();
        dragEntry.eventID = EventTriggerType.Drag;
        dragEntry.callback.AddListener((data) => OnDrag((PointerEventData)data));
        trigger.triggers.Add(dragEntry);

        EventTrigger.Entry endDragEntry = new EventTrigger.Entry();
        endDragEntry.eventID = EventTriggerType.EndDrag;
        endDragEntry.callback.AddListener((data) => OnEndDrag((PointerEventData)data));
        trigger.triggers.Add(endDragEntry);
    }

    private void OnBeginDrag(PointerEventData eventData)
    {
        isDragging = true;
        // With the dialog at (500, 300) and the pointer at (520, 310), offset is (-20, -10).
        // Moving the pointer to (600, 400) then puts the dialog at (580, 390).
        offset = transform.position - (Vector3)eventData.position;
    }

    private void OnDrag(PointerEventData eventData)
    {
        if (isDragging)
        {
            transform.position = (Vector3)eventData.position + offset;
        }
    }

    private void OnEndDrag(PointerEventData eventData)
    {
        isDragging = false;
    }
}
