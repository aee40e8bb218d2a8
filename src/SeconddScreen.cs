using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UIElements;
using TMPro;
using System.Linq;

/// <summary>
/// Works in two modes. With several displays and a non-zero selection it shows or hides the
/// selected display. Otherwise it switches the window between full screen and windowed.
/// </summary>
public class SeconddScreen : MonoBehaviour
{
  int savedX; // последняя известная позиция окна slave по X
  int savedY; // последняя известная позиция окна slave по Y
  int savedWidth = 1;  // последняя рабочая ширина
  int savedHeight = 1; // последняя рабочая высота
  bool isSecondDisplayActive = false;
  bool firstActivate = true;


  [SerializeField] private Canvas canvasSecScreen;
  [SerializeField] private TMP_Dropdown ddChooseScreen;


  bool wasSecondDisplayActiveBeforeDisconnect = false;

  private int _lastDisplaysCount = -1;

  private int currentScreen;

  int oldScreenWidth;
  int oldScreenHeight;

  private float lastClickTime = 0f;
  private const float doubleClickThreshold = 0.3f; // Порог двойного клика (в секундах)

  bool fullscreen = false;

  private class DisplayInfo
  {
    private int height;
    private int width;
    private Display display;

    private bool isFirst = true;

    /// <summary>
    /// РАБОТАЕТ
    /// </summary>
    public DisplayInfo(Display _display)
    {
      display = _display;
      height = _display.systemHeight;
      width = _display.systemWidth;
    }

    public void ShowDisplay()
    {
      if (isFirst)
      {
        // Unity cannot deactivate a display once it is activated. So Activate runs only once, and
        // hiding shrinks the display to 1x1 instead.
        display.Activate();
        isFirst = false;
      }
      display.SetParams(width, height, 0, 0);
    }

    public void HideDisplay()
    {
      display.SetParams(1, 1, 0, 0);
    }
  }

  /// <summary>
  /// РАБОТАЕТ
  /// </summary>

  void CheckSecondDisplayStatus()
  {
    // The display count is checked every frame. Output that was active when the monitor
    // disappeared is turned on again once a monitor returns.
    if (Display.displays.Length > 1 && !isSecondDisplayActive && wasSecondDisplayActiveBeforeDisconnect)
    {
      wasSecondDisplayActiveBeforeDisconnect = false;
      ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
      return;
    }
    else if (Display.displays.Length <= 1 && isSecondDisplayActive)
    {
      // The flag is cleared before toggling so that the toggle runs from an inactive state.
      wasSecondDisplayActiveBeforeDisconnect = true;
      isSecondDisplayActive = false; // второго монитора нет: вывод уходит на первый
      ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }
  }


  readonly List<DisplayInfo> displayInfos = new();

  void InitScreenDropDown()
  {
    if (!ddChooseScreen)
    {
      Debug.LogWarning("SeconddScreen: ddChooseScreen is not assigned.");
      return;
    }

    // The listener is removed while the list is rebuilt so it is never added twice.
    ddChooseScreen.onValueChanged.RemoveListener(OnScreenDropdownChanged);

    ddChooseScreen.ClearOptions();
    displayInfos.Clear();

    var opts = new List<string>();
    for (int i = 0; i < Display.displays.Length; i++)
    {
      opts.Add($"Монитор {i + 1}");
      displayInfos.Add(new(Display.displays[i]));
    }

    ddChooseScreen.AddOptions(opts);

    currentScreen = PlayerPrefs.GetInt("NumSecondScreen", 0);
    // На случай, если мониторов стало меньше — ограничим диапазон:
    currentScreen = Mathf.Clamp(currentScreen, 0, Display.displays.Length - 1);

    // This sets the value without raising the change event, so it does not hide or show any
    // display.
    ddChooseScreen.SetValueWithoutNotify(currentScreen);

    ddChooseScreen.onValueChanged.AddListener(OnScreenDropdownChanged);

    // This is updated last so that Update rebuilds the list only when the display count changes.
    _lastDisplaysCount = Display.displays.Length;
  }

  void OnScreenDropdownChanged(int value)
  {
    if (value < 0 || value >= Display.displays.Length)
      return;

    // Index 0 is the main display and is never shrunk.
    if (currentScreen != 0 && currentScreen < displayInfos.Count)
      displayInfos[currentScreen].HideDisplay();

    currentScreen = value;
    PlayerPrefs.SetInt("NumSecondScreen", currentScreen);

    if (isSecondDisplayActive)
    {
      canvasSecScreen.targetDisplay = currentScreen;
      if (currentScreen != 0)
        displayInfos[currentScreen].ShowDisplay();
      else
      {
        // вывод вернулся на первый монитор: второй дисплей больше не активен
        isSecondDisplayActive = false;
        UpdateButtonColor(InitUIToolkit.Instance.secscreenBtn);
      }
    }

    Debug.Log($"Выбран экран: {currentScreen}");
  }



  void Update()
  {
    // 1) Проверяем, не изменилось ли количество мониторов
    if (_lastDisplaysCount != Display.displays.Length)
    {
      InitScreenDropDown();
    }

    CheckSecondDisplayStatus();

    if (Input.GetKey(KeyCode.Escape) && fullscreen)
    {
      ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }
  }

  // Переключение дифференцированного дисплея активности выводы окна по второму монитору
  public void ToggleSecondDisplay(UnityEngine.UIElements.Button _button)
  {
    // Index 0 means the main display, so this falls back to the full-screen switch.
    if (Display.displays.Length > 1 && currentScreen != 0)
    {
      // Ставим канвас на выбранный дисплей
      canvasSecScreen.targetDisplay = currentScreen;

      if (isSecondDisplayActive)
      {
        // По факту скрытия слейв экрана - делает его крошечным монитром: 
        // Чтобы ничего не отображалось
        displayInfos[currentScreen].HideDisplay();


        // Пытаемся включить задачу панели приложений
        NativeDisplayController.HideSecondDisplayUnity();
        Debug.Log("Дисплей скрыт.");
      }
      else
      {
        // Открываем слейв экран в свойствах монитора, указывающихся
        // в дропдауне
        displayInfos[currentScreen].ShowDisplay();

        // Пытаемся отключить задачу панели приложений 
        NativeDisplayController.ShowAllDisplaysUnity();
        Debug.Log("Дисплей активирован.");
      }
      // Переключаем состояние активации дисплея
      isSecondDisplayActive = !isSecondDisplayActive;

      // Без этой строки, если рабочее окно maximize - 
      // то при отключении второго монитора
      // появлялась вторая панель задач"       
      ToggleFullscreenWinFalse();
      Screen.fullScreen = false;


      // Обновляем вид кнопки
      UpdateButtonColor(_button);
      return;
    }

    else
    {
      if (fullscreen)
      {
        // On return to windowed mode, the canvas goes back to display 1.
        canvasSecScreen.targetDisplay = 1;
        // Вернуть в оконный режим:
        fullscreen = false;
        Screen.fullScreen = false;
        // These are the sizes saved when full screen was entered, so windowed mode gets its
        // previous size back.
        Screen.SetResolution(oldScreenWidth, oldScreenHeight, FullScreenMode.Windowed);
      }
      else
      {
        // Из оконного режима - в полноэкранный:
        // ставлю на первый дисплей, чтобы он разворачиялся на весь монитор
        canvasSecScreen.targetDisplay = 0;
        fullscreen = true;
        // The window size is saved before switching so it can be restored later.
        oldScreenWidth = Screen.width;
        oldScreenHeight = Screen.height;

        int w = Display.displays[0].systemWidth;
        int h = Display.displays[0].systemHeight;


        Screen.SetResolution(w, h, FullScreenMode.FullScreenWindow);
      }
    }

    // This is reached only by the full-screen fallback, after either direction of that switch.
    Debug.LogWarning("Второй дисплей не найден (или выбран Монитор 1).");
    UpdateButtonColor(_button);
  }

  

  IEnumerator KostylDlyaWindowWithBounds()
  {
    yield return null;
    ToggleFullscreenWinFalse();
    Screen.fullScreen = false;
  }


  void AttachDoubleClickHandler()
  {
    // The canvas needs a GraphicRaycaster to receive pointer clicks.
    if (canvasSecScreen.gameObject.GetComponent<GraphicRaycaster>() == null)
      canvasSecScreen.gameObject.AddComponent<GraphicRaycaster>();

    var trigger = canvasSecScreen.gameObject.GetComponent<EventTrigger>();
    if (trigger == null)
      trigger = canvasSecScreen.gameObject.AddComponent<EventTrigger>();

    // Entries are cleared so that repeated calls do not stack click handlers.
    trigger.triggers.Clear();

    // Добавляем событие на нажатие для обработки двойного клика
    EventTrigger.Entry entry = new()
    {
      eventID = EventTriggerType.PointerClick
    };
    entry.callback.AddListener((data) => OnPointerClickDelegate((PointerEventData)data));

    trigger.triggers.Add(entry);
  }


  // Обработчик событий клика
  void OnPointerClickDelegate(PointerEventData eventData)
  {
    // Clicks are ignored while the canvas targets a display that is not currently shown.
    if (canvasSecScreen.targetDisplay != 0 && !isSecondDisplayActive) return;
    // Clicks at 1.00 s and 1.20 s are 0.2 s apart, so they count as a double click.
    if (Time.time - lastClickTime < doubleClickThreshold)
    {
      HandleDoubleClick();
      // Resetting to 0 makes a third quick click start a new pair instead of toggling again.
      lastClickTime = 0f;
    }
    else
    {
      lastClickTime = Time.time;
    }
  }


  void HandleDoubleClick()
  {
    ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
  }


  private void UpdateButtonColor(UnityEngine.UIElements.Button _button)
  {
    if (_button == null) return;

    _button.RemoveFromClassList("active");
    _button.RemoveFromClassList("error");

    if (Display.displays.Length > 1 || fullscreen)
    {
      if (isSecondDisplayActive)
        _button.AddToClassList("active");
    }
    else
    {
      // Active output with only one display and no full screen is marked as an error.
      if (isSecondDisplayActive)
        _button.AddToClassList("error");
    }
  }

  void Start()
  {
    ApplicationData.secondScreen = this;
    Screen.fullScreen = false;

    AttachDoubleClickHandler();
    InitScreenDropDown();
  }


  public void ToggleFullscreenWinFalse()
  {
  }

  public void UpdateWindowStyle()
  {
  }
}
