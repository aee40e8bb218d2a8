/*
 * Pairs buttons with tab canvases by order and shows one tab at a time. Start collects both sets
 * and wires each click to SetActiveTab, which hides the other tabs through CanvasGroup settings
 * and colours the buttons.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TabsController : MonoBehaviour
{
    [SerializeField] private Canvas canvasOfTabs;
    [SerializeField] private GameObject canvasOfButtons;
    [SerializeField] private GameObject settingsCanvas;
    Button[] buttons;
    Canvas[] tabs;
    Color activeColor = new Color(0.84f, 0.84f, 0.84f);
    Color disableColor = new Color(0.79f, 0.79f, 0.79f);

    void Start()
    {
        // Получаем все кнопки и вкладки
        buttons = canvasOfButtons.GetComponentsInChildren<Button>(true);
        Canvas[] allCanvases = canvasOfTabs.GetComponentsInChildren<Canvas>(true);
        // Only direct children count as tabs, so canvases nested inside a tab don't shift the
        // pairing with buttons.
        tabs = allCanvases.Where(canvas => canvas.transform.parent == canvasOfTabs.transform).ToArray();

        // Проверяем, что количество кнопок соответствует количеству вкладок
        if (buttons.Length != tabs.Length)
        {
            Debug.LogError("В настройках число кнопок не соответтвует числу вкладок");
            // On a count mismatch, no click is wired and no tab is shown.
            return;
        }

        // Привязка кнопок
        for (int i = 0; i < buttons.Length; i++)
        {
            // A copy per pass gives each lambda its own index; capturing i would hand every button
            // the final value.
            int currentIndex = i; // Важно захватить индекс
            buttons[i].onClick.AddListener(() => SetActiveTab(currentIndex));
        }

        // Показываем первую вкладку по умолчанию
        SetActiveTab(0);
    }

    void SetActiveTab(int index)
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            bool isActive = i == index;
            // Tabs stay active and are hidden by alpha 0 and blocked raycasts instead.
            tabs[i].gameObject.SetActive(true); // Всегда активируем Canvas
            CanvasGroup group = tabs[i].GetComponent<CanvasGroup>();
            if (group == null) group = tabs[i].gameObject.AddComponent<CanvasGroup>();
            group.alpha = isActive ? 1 : 0;
            group.interactable = isActive;
            group.blocksRaycasts = isActive;

            // Подсвечиваем кнопку активной вкладки
            buttons[i].image.color = isActive ? activeColor : disableColor;
        }
    }
}
