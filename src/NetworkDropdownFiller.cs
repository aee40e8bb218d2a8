/*
 * Fills a TextMeshPro dropdown with the host's network adapters that are up, are neither loopback
 * nor of unknown type, and have a usable IPv4 address, and it remembers the user's choice. Fill
 * rebuilds the visible options and a parallel list of adapter Ids. SelectedInterfaceId and the
 * getters read that list by dropdown index, so the two lists must always change together. Fill
 * runs once in Awake and again each time the pointer enters the dropdown. A user's change is saved
 * to PlayerPrefs and triggers a QR repaint; the getters query the system again so they reflect
 * current addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class NetworkDropdownFiller : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown networkChooseDdTMP;
    private const string PREF_KEY_SELECTED_NIC_ID = "NetworkDropdownFiller.SelectedNicId";

    // сохраняем опции по их порядку
    private readonly List<string> _idsByOptionIndex = new(); // NetworkInterface.Id по index dropdown

    // Свойство для получения выбранного ID
    public string SelectedInterfaceId
    {
        get
        {
            // Returns null when the dropdown is unassigned, its value is out of range, or the
            // selected option is the no-adapter placeholder, whose Id entry is null.
            if (networkChooseDdTMP != null && networkChooseDdTMP.value >= 0 && networkChooseDdTMP.value < _idsByOptionIndex.Count)
            {
                return _idsByOptionIndex[networkChooseDdTMP.value];
            }
            return null;
        }
    }

    private void Awake()
    {
        if (!networkChooseDdTMP)
        {
            Debug.LogError($"{nameof(NetworkDropdownFiller)}: networkChooseDdTMP is not assigned.");
            return;
        }

        // 2. Слушаем изменение выбора
        networkChooseDdTMP.onValueChanged.RemoveListener(OnDropdownValueChanged);
        // Removing the handler before adding it keeps it from being registered twice if Awake runs
        // again on the same object.
        networkChooseDdTMP.onValueChanged.AddListener(OnDropdownValueChanged);

        // 1. Перезаполняем список при наведении курсора
        var pe = networkChooseDdTMP.gameObject.GetComponent<EventTrigger>();
        // The PointerEnter hook needs an EventTrigger on the dropdown's own object, so one is
        // added when absent.
        if (pe == null) pe = networkChooseDdTMP.gameObject.AddComponent<EventTrigger>();

        pe.triggers ??= new List<EventTrigger.Entry>();
        
        // An existing PointerEnter entry is left as it is and no Fill hook is added, so repeated
        // Awake calls add at most one entry.
        if (!pe.triggers.Any(e => e.eventID == EventTriggerType.PointerEnter))
        {
            var enterEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enterEntry.callback.AddListener(_ => Fill());
            pe.triggers.Add(enterEntry);
        }
        
        // Начальное заполнение
        Fill();
    }

    /// <summary>
    /// Rebuilds everything on each call; the current selection is read first because clearing the
    /// Id list below makes SelectedInterfaceId return null.
    /// </summary>
    [ContextMenu("Refill Networks")]
    public void Fill()
    {
        // ВАЖНО: сохраняем ТЕКУЩИЙ выбор пользователя ДО любых изменений dropdown
        var prevSelectedId = SelectedInterfaceId;
        
        // Сохраненный id из PlayerPrefs
        var savedId = PlayerPrefs.GetString(PREF_KEY_SELECTED_NIC_ID, "");
        
        // Сырой список интерфейсов
        var nics = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Unknown
                        && n.OperationalStatus == OperationalStatus.Up
                        && TryGetValidIPv4(n, out _))
            .OrderBy((n => n.Name), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Options and Ids are cleared together so that dropdown index i keeps matching
        // _idsByOptionIndex[i].
        networkChooseDdTMP.ClearOptions();
        _idsByOptionIndex.Clear();
        
        var options = new List<TMP_Dropdown.OptionData>();

        // Временно отписываемся, чтобы не реагировать на временные состояния
        networkChooseDdTMP.onValueChanged.RemoveListener(OnDropdownValueChanged);

        // Если интерфейсов нет — ставим заглушку и выходим
        if (nics.Count == 0)
        {
            // With no qualifying adapter, a single placeholder with a null Id is shown and prefs
            // are not written, so the previously saved Id is picked again once that adapter
            // returns.
            options.Add(new TMP_Dropdown.OptionData("Нет активных интерфейсов с IPv4"));
            _idsByOptionIndex.Add(null);
            networkChooseDdTMP.AddOptions(options);
            networkChooseDdTMP.value = 0;
            networkChooseDdTMP.RefreshShownValue();
            // ✅ Снова подписываемся
            networkChooseDdTMP.onValueChanged.AddListener(OnDropdownValueChanged);
            return;
        }
        
        // 🧷 Заполняем показываемые опции
        foreach (var nic in nics)
        {
            // The filter above already required an address, so ipv4 is always set here; the call
            // repeats only to fetch it.
            TryGetValidIPv4(nic, out var ipv4);
            // Speed is in bits per second and integer-divided, so 1_000_000_000 shows 1000 Mbps
            // and 54_500_000 shows 54 Mbps; zero or negative shows n/a.
            var speed = nic.Speed > 0 ? $"{nic.Speed / 1_000_000} Mbps" : "n/a";
            var label = $"{nic.Name}  ({ipv4})  [{nic.NetworkInterfaceType}, {speed}]";

            options.Add(new TMP_Dropdown.OptionData(label));
            _idsByOptionIndex.Add(nic.Id);
        }
        networkChooseDdTMP.AddOptions(options);
        
        // 🎯 Определяем индекс для выбора (приоритет: сохраненный в PlayerPrefs > предыдущий выбор > предпочтительный)
        var preferredIndex = !string.IsNullOrEmpty(savedId) ? _idsByOptionIndex.FindIndex(id => id == savedId) : -1;
        // FindIndex gives -1 when an Id is not in the new list, for example when the saved adapter
        // is gone, which falls through to the next priority.
        var previousIndex = !string.IsNullOrEmpty(prevSelectedId) ? _idsByOptionIndex.FindIndex(id => id == prevSelectedId) : -1;
        
        int indexToSelect;
        if (preferredIndex >= 0)
        {
            // Приоритет 1: сохраненный выбор из PlayerPrefs
            indexToSelect = preferredIndex;
        }
        else if (previousIndex >= 0)
        {
            // Приоритет 2: предыдущий выбор пользователя
            indexToSelect = previousIndex;
        }
        else
        {
            // Приоритет 3: автоматически выбираем (Ethernet > WiFi > первый)
            indexToSelect = Mathf.Clamp(FindPreferredIndex(nics), 0, nics.Count - 1);
        }
        
        // The value is set while the handler is detached, so a refill that moves the selection
        // still saves it below but does not repaint the QR code.
        networkChooseDdTMP.value = indexToSelect;
        networkChooseDdTMP.RefreshShownValue();
        
        SaveCurrentSelectionToPrefs();
        // ✅ Снова подписываемся после всех изменений
        networkChooseDdTMP.onValueChanged.AddListener(OnDropdownValueChanged);

    }

    // ===== Вспомогательные методы =====

    // Возвращает true, если у интерфейса есть валидный IPv4
    private static bool TryGetValidIPv4(NetworkInterface nic, out string ipv4)
    {
        ipv4 = null;
        // Status is checked here too, so this helper rejects adapters that are not up even when
        // called outside Fill's filter.
        if (nic == null || nic.OperationalStatus != OperationalStatus.Up) return false;

        foreach (var ua in nic.GetIPProperties().UnicastAddresses)
        {
            if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue; // только IPv4
            if (IPAddress.IsLoopback(ua.Address)) continue;
            var addr = ua.Address.ToString();
            if (addr.StartsWith("169.254.")) continue; // APIPA
            if (addr == "0.0.0.0") continue;

            ipv4 = addr;
            return true;
        }
        return false;
    }

    // Эвристика выбора изначального пункта: сначала Ethernet, потом Wi-Fi, иначе первый
    private int FindPreferredIndex(List<NetworkInterface> nics)
    {
        // 1) Ethernet
        int idx = nics.FindIndex(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
        // The search runs over the name-sorted list, so among several Ethernet adapters the
        // alphabetically first one wins.
        if (idx >= 0) return idx;

        // 2) Wi-Fi
        idx = nics.FindIndex(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        if (idx >= 0) return idx;

        // Fill calls this only with a non-empty list, so 0 is always a valid option.
        return 0;
    }

    // Обработчик изменения выбора
    public void OnDropdownValueChanged(int index)
    {
        // Runs only for changes made while the handler is attached, such as user picks, not for
        // Fill's own changes; it saves the new Id and calls RepaintQR on
        // ApplicationData.WebServer.
        SaveCurrentSelectionToPrefs();
        ApplicationData.WebServer.RepaintQR();
    }

    // Сохранение текущего выбранного адаптера
    private void SaveCurrentSelectionToPrefs()
    {
        var id = SelectedInterfaceId;
        // A null Id, as from the placeholder, leaves the stored Id untouched rather than erasing
        // it.
        if (!string.IsNullOrEmpty(id))
        {
            PlayerPrefs.SetString(PREF_KEY_SELECTED_NIC_ID, id);
            PlayerPrefs.Save();
        }
    }

    // Получение выбранного сетевого интерфейса
    public NetworkInterface GetSelectedInterface()
    {
        var selectedId = SelectedInterfaceId;
        if (string.IsNullOrEmpty(selectedId)) return null;
        
        // Looks the adapter up again with a case-insensitive Id match; returns null if it has
        // disappeared since the last Fill.
        return NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Id, selectedId, StringComparison.OrdinalIgnoreCase));
    }

    // Получение IPv4 адреса выбранного интерфейса
    public string GetSelectedIPv4()
    {
        // Uses the same address filter as TryGetValidIPv4 but does not require the adapter to be
        // up.
        var selectedInterface = GetSelectedInterface();
        if (selectedInterface == null) return null;
        
        foreach (var ua in selectedInterface.GetIPProperties().UnicastAddresses)
        {
            if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
            if (IPAddress.IsLoopback(ua.Address)) continue;
            var addr = ua.Address.ToString();
            if (addr.StartsWith("169.254.")) continue;
            if (addr == "0.0.0.0") continue;
            return addr;
        }
        
        return null;
    }
    
    public List<string> GetSelectedIPv4s()
    {
        var selectedInterface = GetSelectedInterface();
        // Returns an empty list instead of null when nothing is selected; otherwise it returns
        // every qualifying IPv4 address once, in the adapter's order.
        if (selectedInterface == null) return new List<string>();
        
        return selectedInterface.GetIPProperties().UnicastAddresses
            .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(ua => ua.Address)
            .Where(ip => !IPAddress.IsLoopback(ip))
            .Select(ip => ip.ToString())
            .Where(s => s != "0.0.0.0" && !s.StartsWith("169.254."))
            .Distinct()
            .ToList();
    }
}
