/*
 * Manages a context menu of which only one can be open. On Start it destroys the previously
 * registered menu, registers itself in ApplicationData.currentDialog and takes focus from search.
 * Escape, or a left click outside its rectangle, closes it, and OnDestroy releases the
 * registration.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PrefabContextMenu : MonoBehaviour
{
    [Header("Configuration")]
    [SerializeField] private bool closeOnClickOutside = true;
    [SerializeField] private TextMeshProUGUI title;

    private RectTransform rectTransform;
    private bool isInitialized = false;

    private void Start()
    {
        Initialize();
    }

    public void SetTitle(string text)
    {
        if (title != null)
            title.text = text;
    }

    private void Initialize()
    {
        if (isInitialized) return;


        if (ApplicationData.currentDialog != null) Destroy(ApplicationData.currentDialog);

        ApplicationData.currentDialog = this.gameObject;

        ApplicationData.activeSearchfocus = false;

        rectTransform = GetComponent<RectTransform>();

        isInitialized = true;
    }

    private void Update()
    {
        HandleEscapeKey();
        if (closeOnClickOutside)
            HandleClickOutside();
    }

    private void HandleEscapeKey()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }
    }

    private void HandleClickOutside()
    {
        if (Input.GetMouseButtonDown(0))
        {
            if (rectTransform != null)
            {
                // A click inside the menu's rectangle keeps it open.
                bool mouseOverUI = RectTransformUtility.RectangleContainsScreenPoint(rectTransform, Input.mousePosition);

                if (!mouseOverUI)
                {
                    Close();
                }
            }
        }
    }

    public void Delete()
    {
        Close();
    }

    public void Close()
    {
        if (gameObject != null)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Only the registered menu clears the slot and restores search focus, so an older menu
    /// destroyed by a newer one leaves the newer registration intact.
    /// </summary>
    private void OnDestroy()
    {
        if (ApplicationData.currentDialog == this.gameObject)
        {
            ApplicationData.currentDialog = null;
            ApplicationData.activeSearchfocus = true;
        }
    }
}
