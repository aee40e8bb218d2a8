/*
 * Collects connection details from a form and turns them into a new karaoke collection.
 * SendRequest picks one of four sources from the toggle and the URL text: an SFTP scan, a
 * name-only playlist when the URL is empty, an http(s) login, or otherwise a local path. Each
 * branch builds a Playlist and awaits its initialization, then WaitForLoading polls the playlist's
 * complete flag, rejects duplicate names and adds the collection to the global list. Start and
 * Destroy keep a single form open and switch search focus off and back on.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SQL;
using System.IO;

public class AddExtCollectionFromPrefab : MonoBehaviour
{
    [SerializeField] private TMP_InputField urlTmpro;
    [SerializeField] private TMP_InputField nameTmpro;
    [SerializeField] private TMP_InputField loginTmpro;
    [SerializeField] private TMP_InputField passwordTmpro;
    [SerializeField] private Toggle sftpToggle;
    [SerializeField] private Button folderBtn;
    /// <summary>
    /// Built by SendRequest and read by WaitForLoading; each new request replaces it.
    /// </summary>
    private Playlist karaokeList;
    [SerializeField] private TextMeshProUGUI urlTMProTextTittle;
    [SerializeField] private TextMeshProUGUI loginTMProTextTittle;
    [SerializeField] private TextMeshProUGUI passwordTMProTextTittle;

    /// <summary>
    /// This is async void, so callers get no task to await. Each early return (bad port, null scan,
    /// failed login) skips WaitForLoading and leaves the form open.
    /// </summary>
    public async void SendRequest()
    {
        if (sftpToggle.isOn)
        {
            karaokeList = new Playlist(urlTmpro.text, loginTmpro.text, passwordTmpro.text, nameTmpro.text, true);
            // The port is the text after the first colon. "host:2222" gives host "host" and port
            // 2222, while a plain "host" keeps the default 22. A non-numeric port stops here with
            // a status message.
            var hostPort = urlTmpro.text.Split(':');
            int port = 22;
            if (hostPort.Length > 1 && !int.TryParse(hostPort[1], out port))
            {
                ApplicationData.StringInfo.text = $"Неверный порт: {hostPort[1]}";
                return;
            }
            var files = await SFTPHelper.ScanAllFilesAsync(hostPort[0], port, loginTmpro.text, passwordTmpro.text);
            // A null scan result ends the request without a message from this method.
            if (files == null)
                return;
            karaokeList.list = PlaylistStatic.GetNewList(files);
            await karaokeList.InitializePlaylistAsync();

        }
        else if (string.IsNullOrEmpty(urlTmpro.text))
        {
            // With no URL, the playlist is built from the name alone.
            karaokeList = new Playlist(nameTmpro.text);
            await karaokeList.InitializePlaylistAsync();
        }
        else
        {
            ApplicationData.StringInfo.text = "Отправляю запрос";
            // Any text containing an http or https scheme goes through login before
            // initialization. A null list after login means the login failed.
            if (urlTmpro.text.Contains("https://") || urlTmpro.text.Contains("http://"))
            {
                karaokeList = new Playlist(urlTmpro.text, loginTmpro.text, passwordTmpro.text, nameTmpro.text);
                await karaokeList.LoginAndLoadDataAsync();
                if (karaokeList.list == null)
                    return;
                await karaokeList.InitializePlaylistAsync();
            }
            else
            {
                // Any other text is treated as a local path, as OpenFolder fills it in.
                karaokeList = new Playlist(nameTmpro.text, urlTmpro.text);
                await karaokeList.InitializePlaylistAsync();
            }
        }

        // Only the branches that did not return early get here; the rest of the loading finishes
        // in the coroutine.
        StartCoroutine(WaitForLoading());

    }

    /// <summary>
    /// Polls once per frame until the playlist reports complete, so it never ends if complete stays
    /// false. A null list then counts as failure. Names are compared exactly and case-sensitively,
    /// and a duplicate leaves the form open.
    /// </summary>
    private IEnumerator WaitForLoading()
    {
        while (!karaokeList.complete)
        {
            yield return null;
        }

        if (karaokeList.list == null)
        {
            ApplicationData.StringInfo.text = "Не удалось добавить коллекцию";
            Debug.Log($"Не удалось добавить коллекцию");
            yield break;
        }

        Debug.Log($"Подписка : {karaokeList.playlistInfo.isOutDate}");
        Debug.Log($"Название коллекции: {karaokeList.playlistInfo.Name}");

        foreach (var i in ApplicationData.globalKaraokeLists)
        {
            if (i.playlistInfo.Name == karaokeList.playlistInfo.Name)
            {
                ApplicationData.StringInfo.text = $"База с названием {karaokeList.playlistInfo.Name}уже существует";
                yield break;
            }
        }

        // Only a loaded collection with a unique name is added. The external collection view is
        // then refreshed and the form closed.
        ApplicationData.globalKaraokeLists.Add(karaokeList);
        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
        ApplicationData.StringInfo.text = "Загрузка коллекции завершена!";
        Destroy();
    }

    public async void OpenFolder()
    {
        string selectedPath = await FilePickerLandeBex.OpenFolderDialogAsync("kfn");

        // Both fields are filled from the chosen folder. Separators are unified and a trailing one
        // trimmed, so GetFileName returns the last folder: "D:\Karaoke\Songs\" gives "Songs".
        urlTmpro.text = selectedPath;

        nameTmpro.text = Path.GetFileName(selectedPath.Replace('\\', Path.DirectorySeparatorChar)
                           .Replace('/', Path.DirectorySeparatorChar)
                           .TrimEnd(Path.DirectorySeparatorChar));
    }

    private void Update()
    {

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Destroy();
        }
    }

    private void Start()
    {
        // Any other open instance of this form is destroyed so only the newest stays, and search
        // loses keyboard focus while the form is open.
        DestroyAllOtherInstances();
        ApplicationData.activeSearchfocus = false;
    }

    public void DestroyAllOtherInstances()
    {
        GameObject thisObject = gameObject;

        AddExtCollectionFromPrefab[] allInstances = FindObjectsByType<AddExtCollectionFromPrefab>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (AddExtCollectionFromPrefab instance in allInstances)
        {
            if (instance != null && instance.gameObject != thisObject)
            {
                Destroy(instance.gameObject);
            }
        }
    }
    /// <summary>
    /// Parameterless close used by Escape, by a successful load and by the UI. Unity destroys the
    /// object at the end of the frame, so the focus flag set after the call is still applied.
    /// </summary>
    public void Destroy()
    {
        Destroy(gameObject);
        ApplicationData.activeSearchfocus = true;
    }

    /// <summary>
    /// Folder layout: login, password and the SFTP toggle are hidden, leaving the path, the name
    /// and the folder button.
    /// </summary>
    public void SetupForFolder()
    {
        loginTmpro.gameObject.SetActive(false);
        passwordTmpro.gameObject.SetActive(false);
        sftpToggle.gameObject.SetActive(false);
        loginTMProTextTittle.gameObject.SetActive(false);
        passwordTMProTextTittle.gameObject.SetActive(false);
        urlTMProTextTittle.text = "Путь:";
    }

    /// <summary>
    /// Forces the SFTP branch of SendRequest: the toggle is switched on and its component disabled,
    /// and the label asks for host and port.
    /// </summary>
    public void SetupForFTP()
    {
        folderBtn.gameObject.SetActive(false);
        sftpToggle.isOn = true;
        sftpToggle.enabled = false;
        urlTMProTextTittle.text = "URL:port:";

    }

    /// <summary>
    /// Leaves only URL and name, so SendRequest routes by whether the text carries an http(s)
    /// scheme.
    /// </summary>
    public void SetupForHTTP()
    {
        folderBtn.gameObject.SetActive(false);
        sftpToggle.gameObject.SetActive(false);
        urlTMProTextTittle.text = "URL:";
        loginTmpro.gameObject.SetActive(false);
        passwordTmpro.gameObject.SetActive(false);
        loginTMProTextTittle.gameObject.SetActive(false);
        passwordTMProTextTittle.gameObject.SetActive(false);

    }
}
