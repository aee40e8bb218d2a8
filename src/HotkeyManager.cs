using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyManager : MonoBehaviour
{
    [Serializable]
    public class Hotkey
    {
        public string actionName;
        public KeyCode primaryKey;
        public KeyCode alternateKey;
        public Action action;

        public Hotkey(string name, KeyCode primary, Action callback, KeyCode alternate = KeyCode.None)
        {
            actionName = name;
            primaryKey = primary;
            alternateKey = alternate;
            action = callback;
        }
    }
    [SerializeField] private GameObject mainCanvas;
    [SerializeField] private GameObject hotkeyElementPrefab;
    
    public List<Hotkey> hotkeys = new List<Hotkey>();
    /// <summary>
    /// Null means not recorded yet, kept apart from KeyCode.None.
    /// </summary>
    private KeyCode? firstKey = null;
    private KeyCode? secondKey = null;
    private bool isRecording = false;
    private Hotkey currentHotkey;
    private TextMeshProUGUI currentTmPRO;
    
    void Update()
    {
        if (isRecording && currentHotkey != null && currentTmPRO != null)
        {
            // Escape is tested before capture, so it can cancel but never be bound; the hotkey
            // keeps its old keys.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ResetRecording();
                return;
            }
            
            if (firstKey == null)
            {
                // Scans every KeyCode each frame; if several go down together, the first in enum
                // order wins.
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    if (Input.GetKeyDown(key))
                    {
                        firstKey = key;
                        break;
                    }
                }
            }
            else if (secondKey == null)
            {
                foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                {
                    // The second key counts only while the first is still held, because releasing
                    // the first alone ends recording as a single key.
                    if (Input.GetKeyDown(key) && key != firstKey)
                    {
                        secondKey = key;
                        break;
                    }
                }
            }
                
            if(firstKey != null)
            {
                currentTmPRO.text = firstKey.ToString();
                if (secondKey != null)
                {
                    currentTmPRO.text += " + " + secondKey;
                }
            }
            
            // Commits once every recorded key is released. A lone key stores KeyCode.None as the
            // alternate, which the check below treats as a single-key binding.
            if (AllKeysUp() && (firstKey != null || secondKey != null))
            {
                // Hotkey is a class, so this changes the entry in hotkeys itself and the new keys
                // apply from the next frame.
                currentHotkey.primaryKey = firstKey.GetValueOrDefault(); 
                currentHotkey.alternateKey = secondKey.GetValueOrDefault();
                ApplicationData.StringInfo.text = "Успешно";
                ResetRecording();
            }
        }
        else
        {
            // Bound actions do not fire while a key is being recorded.
            foreach (var hotkey in hotkeys)
            {
                // A single key fires on the frame it goes down. A pair fires when the alternate
                // goes down while the primary is held. With LeftControl + F, pressing F with
                // Control held fires once, while pressing F before Control does not.
                bool primaryDown = hotkey.alternateKey == KeyCode.None ? Input.GetKeyDown(hotkey.primaryKey) : Input.GetKey(hotkey.primaryKey);
                bool alternatePressed = hotkey.alternateKey != KeyCode.None ? Input.GetKeyDown(hotkey.alternateKey) : false;
                if (primaryDown && (hotkey.alternateKey == KeyCode.None || alternatePressed))
                {
                    // Entries without a callback are skipped.
                    hotkey.action?.Invoke();
                }
            }
        }
    }


    // Логика
    private void CheckLetterOrDigitPress()
    {
        if(Input.GetKeyDown(KeyCode.Tab)) return;
        
        // Space jumps to the search field only when it is not already focused, settings are closed
        // and activeSearchfocus is set.
        if (InitUIToolkit.Instance.root.focusController.focusedElement != InitUIToolkit.Instance.searchField &&
            !ApplicationData.nowInSettings && ApplicationData.activeSearchfocus){
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (Input.GetKeyDown(KeyCode.Space) &&
                    InitUIToolkit.Instance.root.focusController.focusedElement !=
                    InitUIToolkit.Instance.searchField)
                {
                    InitUIToolkit.Instance.searchField.Focus();
                    InitUIToolkit.Instance.searchField.AddToClassList("focus");
                    InitUIToolkit.Instance.collectionList.RemoveFromClassList("focus");
                    InitUIToolkit.Instance.playlistList.RemoveFromClassList("focus");
                    
                    return;
                }
            }
        }
    }

    private string KeyCodeToString(KeyCode key)
    {
        // Letters map by offset from A: KeyCode.C gives 'a' + 2, that is "c". Space gives " " and
        // every other key an empty string.
        if (key >= KeyCode.A && key <= KeyCode.Z)
        {
            // Преобразуем KeyCode в символ
            return ((char)('a' + (key - KeyCode.A))).ToString();
        }


        return key switch
        {
            KeyCode.Space => " ",
            _ => string.Empty
        };
    }

    private bool IsLetterOrDigit(KeyCode key)
    {
        // Only A to Z return true; digit keys return false.
        if (key >= KeyCode.A && key <= KeyCode.Z)
        {
            return true;
        }


        return false;
    }

    private bool AllKeysUp()
    {
        // With nothing recorded this returns true; the caller also requires a recorded key.
        if (firstKey.HasValue && Input.GetKey(firstKey.Value))
            return false;

        if (secondKey.HasValue && Input.GetKey(secondKey.Value))
            return false;

        return true;
    }
    public void StartRecording(Hotkey hotkey, TextMeshProUGUI tmpro)
    {
        // Starting again discards any recording in progress without changing its hotkey.
        currentHotkey = hotkey;
        currentTmPRO = tmpro;
        firstKey = null;
        secondKey = null;
        isRecording = true;
        ApplicationData.StringInfo.text = "Нажмите клавишу или комбинацию...";
    }

    private void ResetRecording()
    {
        isRecording = false;
        currentHotkey = null;
        currentTmPRO = null;
        firstKey = null;
        secondKey = null;
    }

    private void Start()
    {
        hotkeys.Add(new Hotkey("StartTrack", KeyCode.Return, StartTrack));
        hotkeys.Add(new Hotkey("Collection/Playlist", KeyCode.Tab, () => StartCoroutine(TabCollectionPlaylist())));
        hotkeys.Add(new Hotkey("DeleteFromPlaylist", KeyCode.Delete, DeleteTrackFromPlaylist));
        hotkeys.Add(new Hotkey("AddToPlaylist", KeyCode.Insert, AddToPlaylist));
        hotkeys.Add(new Hotkey("AddToFavourites", KeyCode.F, AddTrackToFavourites));
        initHotkeys();
    }

    private void AddTrackToFavourites()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement == InitUIToolkit.Instance.collectionList &&
            InitUIToolkit.Instance.collectionList.selectedIndex >= 0)
        {
            var listView = InitUIToolkit.Instance.collectionList;
            // Also rejects an index past the end of itemsSource.
            if (listView.selectedIndex < 0 || listView.selectedIndex >= listView.itemsSource.Count)
            {
                Debug.Log("selectedIndex < 0");
                return;
            }

            var root = RowOf(listView, listView.selectedIndex);
            // Rows carry (path, name, index, created) in userData; any other row is ignored.
            if (root.userData is ValueTuple<string, string, int, string> item)
            {
                // Аудио
            }
            else
            {
                Debug.Log("item is bad");
                return;
            }

            (string path, string name, _, _) = item;
            ApplicationData.collectionController.AddTrackToFavourite(name, path, root);
        }
    }

    private System.Collections.IEnumerator TabCollectionPlaylist()
    {
        // Tab alternates between lists. From any focus other than the collection list it goes
        // there, and from the collection list it goes to the playlist. The selection resets to the
        // first row each time.
        if (InitUIToolkit.Instance.root.focusController.focusedElement != InitUIToolkit.Instance.collectionList)
        {
            // Focus moves on the next frame rather than the one the key went down in.
            yield return null;
            InitUIToolkit.Instance.collectionList.Focus();
            InitUIToolkit.Instance.collectionList.selectedIndex = 0;
            InitUIToolkit.Instance.collectionList.AddToClassList("focus");
            InitUIToolkit.Instance.playlistList.RemoveFromClassList("focus");
            InitUIToolkit.Instance.searchField.RemoveFromClassList("focus");
        }
        else
        {
            yield return null;
            
            InitUIToolkit.Instance.playlistList.Focus();
            InitUIToolkit.Instance.playlistList.selectedIndex = 0;
            InitUIToolkit.Instance.playlistList.AddToClassList("focus");
            InitUIToolkit.Instance.collectionList.RemoveFromClassList("focus");
            InitUIToolkit.Instance.searchField.RemoveFromClassList("focus");
        }
    }
    private void AddToPlaylist()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement == InitUIToolkit.Instance.collectionList &&
            InitUIToolkit.Instance.collectionList.selectedIndex >= 0)
        {
            var listView = InitUIToolkit.Instance.collectionList;

            if (listView.selectedIndex < 0 || listView.selectedIndex >= listView.itemsSource.Count)
            {
                Debug.Log("selectedIndex < 0");
                return;
            }

            var root = RowOf(listView, listView.selectedIndex);
            if (root.userData is ValueTuple<string, string, int, string> item)
            {
                // Аудио
            }
            else
            {
                Debug.Log("item is bad");
                return;
            }

            (string path, string name, _, string created) = item;
            ApplicationData.collectionController.AddToPlaylist(name, path, created);
        }
    }
    
    private void StartTrack()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement == InitUIToolkit.Instance.collectionList)
        {
            if (InitUIToolkit.Instance.collectionList.selectedIndex >= 0)
            {
                var listView = InitUIToolkit.Instance.collectionList;

                if (listView.selectedIndex < 0 || listView.selectedIndex >= listView.itemsSource.Count)
                {
                    Debug.Log("selectedIndex < 0");
                    return;
                }
            
                var root = RowOf(listView, listView.selectedIndex);
                if (root.userData is ValueTuple<string, string, int, string> item)
                {
                    // Аудио
                }
                else
                {
                    Debug.Log("item is bad");
                    return;
                }

                (string path, string name, _, _) = item;
                ApplicationData.KARAOKECONTROLLER.StartKFN(path);
            }
        }
        else if(InitUIToolkit.Instance.root.focusController.focusedElement ==
                InitUIToolkit.Instance.playlistList && InitUIToolkit.Instance.playlistList.selectedIndex >= 0)
        {
            var listView = InitUIToolkit.Instance.playlistList;

            if (listView.selectedIndex < 0 || listView.selectedIndex >= listView.itemsSource.Count)
            {
                Debug.Log("selectedIndex < 0");
                return;
            }
            var root = RowOf(listView, listView.selectedIndex);
            if (root.userData is ValueTuple<string, string, int, string> item)
            {
                // Аудио
            }
            else
            {
                Debug.Log("item is bad");
                return;
            }

            (string path, string name, int index, _) = item;
            ApplicationData.KARAOKECONTROLLER.StartKFN(path);
            ApplicationData.collectionController.RemoveTrackFromPlaylist(name, path, index);
        }
    }

    private void DeleteTrackFromPlaylist()
    {
        if (InitUIToolkit.Instance.root.focusController.focusedElement ==
            InitUIToolkit.Instance.playlistList && InitUIToolkit.Instance.playlistList.selectedIndex >= 0)
        {
            var listView = InitUIToolkit.Instance.playlistList;

            if (listView.selectedIndex < 0 || listView.selectedIndex >= listView.itemsSource.Count)
            {
                Debug.Log("selectedIndex < 0");
                return;
            }

            var root = RowOf(listView, listView.selectedIndex);
            if (root.userData is ValueTuple<string, string, int, string> item)
            {
                // Аудио
            }
            else
            {
                Debug.Log("item is bad");
                return;
            }


            // Получение данных
            (string path, string name, int index, _) = item;
            // Вызов метода с передачей данных
            ApplicationData.collectionController.RemoveTrackFromPlaylist(name, path, index);
        }
    }

    // Строка вне видимой части списка не создана: её данные даёт привязка списка
    private static UnityEngine.UIElements.VisualElement RowOf(UnityEngine.UIElements.ListView listView, int index)
    {
        var row = listView.GetRootElementForIndex(index);
        if (row == null)
        {
            // A row built here is not added to the ListView's hierarchy.
            row = listView.makeItem();
            listView.bindItem(row, index);
        }
        return row;
    }

    private void initHotkeys()
    {
        // Builds one UI row per entry present at Start; entries added later get none.
        foreach (var hotkey in hotkeys)
        {
            GameObject obj = Instantiate(hotkeyElementPrefab, mainCanvas.transform);
            Button button = obj.GetComponentInChildren<Button>();
            TextMeshProUGUI[] tmproS = obj.GetComponentsInChildren<TextMeshProUGUI>();
            // Each foreach iteration has its own hotkey variable, so every button records its own
            // entry. The prefab needs at least two TMP texts: the name first, then the binding.
            button.onClick.AddListener(() => StartRecording(hotkey, tmproS[1]));
            tmproS[0].text = hotkey.actionName;
            if (hotkey.alternateKey == KeyCode.None)
            {
                tmproS[1].text = hotkey.primaryKey.ToString();    
            }
            else
            {
                tmproS[1].text = hotkey.primaryKey.ToString() + " + " + hotkey.alternateKey.ToString();
            }
        }
    }
}
