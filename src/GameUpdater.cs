using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;

public class GameUpdater : MonoBehaviour
{
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;

    // URLs for version checking and downloads
    private const string UpdateUrlDir =
        "https://downloads.example/versions/FREE/MAC/updates/updateOSX.zip";


    private const string UpdaterExe = "osx-x64/Updater";


    // Application paths
    private string _appRootPath;
    private string newVersionName = "";
    [SerializeField] private Button buttonForseUpdate;

    /// <summary>
    /// Built once when the component is created, so the file name follows the version known at that
    /// moment.
    /// </summary>
    private string VersionCheckUrl =
        "https://downloads.example/versions/FREE/MAC/" + ApplicationData.CurrentVersion + ".txt";

    private bool update = true;
    [SerializeField] private TextMeshProUGUI currentVersionTMP;
    [SerializeField] private TextMeshProUGUI changelogTMP;


    private void Start()
    {
        // Registers this instance so other code can start checks through ApplicationData.
        ApplicationData.GameUpdater = this;
        InitializePaths();
        currentVersionTMP.text = ApplicationData.CurrentVersion;
    }

    public void CheckUpdate()
    {
        StartCoroutine(CheckAndUpdateIfNeeded());
    }

    public void ForceUpdate()
    {
        // This progress dialog stays open; a failure adds a separate error dialog.
        var dialog = Instantiate(dialogPrefab, dialogCanvas);
        dialog.GetComponent<Dialog>()
            .Setup("Обновление", "Идет обновление...", 2);
        StartCoroutine(DownloadAndLaunchUpdater());
        return;
    }

    private void InitializePaths()
    {
        var dataPathParent = Directory.GetParent(Application.dataPath);
        if (dataPathParent != null)
        {
            // The root is two levels above Application.dataPath. If either parent is missing it
            // stays null, and the update aborts before launching the updater.
            _appRootPath = Directory.GetParent(dataPathParent.FullName)?.FullName;
        }

        if (string.IsNullOrEmpty(_appRootPath))
        {
            Debug.LogError("Не удалось определить корневую папку приложения");
            Debug.Log("Application.dataPath: " + Application.dataPath);
        }
        else
        {
            Debug.Log("Корневая папка приложения: " + _appRootPath);
        }
    }

    private IEnumerator CheckAndUpdateIfNeeded()
    {
        using var webRequest = UnityWebRequest.Get(VersionCheckUrl);
        yield return webRequest.SendWebRequest();

        // Any 200 response counts as an available update, and its body is shown as the changelog.
        // A 404 for the current version's file means nothing newer is published.
        if (webRequest.result == UnityWebRequest.Result.Success && webRequest.responseCode == 200)
        {
            changelogTMP.text = webRequest.downloadHandler.text;
            ShowUpdateDialog(true);
            // A successful check enables the forced update button.
            buttonForseUpdate.interactable = true;
        }
        else if (webRequest.responseCode == 404)
        {
            ShowUpdateDialog(false);
        }
        else
        {
            ShowUpdateError($"Не удалось проверить обновления: {webRequest.error}");
        }
    }

    private IEnumerator DownloadAndLaunchUpdater()
    {
        // Скачиваем архив с новой версией
        var updateArchivePath = Path.Combine(Application.persistentDataPath, "update.zip");

        using (var updateWebRequest = UnityWebRequest.Get(UpdateUrlDir + newVersionName))
        {
            yield return updateWebRequest.SendWebRequest();

            if (updateWebRequest.result != UnityWebRequest.Result.Success)
            {
                ShowUpdateError($"Ошибка загрузки обновления: {updateWebRequest.error}");
                yield break;
            }

            // Сохраняем архив
            try
            {
                // Overwrites any update.zip left by an earlier attempt.
                File.WriteAllBytes(updateArchivePath, updateWebRequest.downloadHandler.data);
            }
            catch (Exception e)
            {
                ShowUpdateError($"Ошибка сохранения обновления: {e.Message}");
                yield break;
            }
        }

        // Проверяем и скачиваем Updater.exe если нужно
        var updaterPath = Path.Combine(Application.streamingAssetsPath, UpdaterExe);
        // An existing updater is reused as it is; it is downloaded only when the file is absent.
        if (!File.Exists(updaterPath))
        {
            Debug.LogWarning("Updater не найден. Скачиваю новый по ссылке...");
            string updaterUrl = "https://downloads.example/versions/Updater.exe";
            string updaterFolder = Path.GetDirectoryName(updaterPath);
            if (!Directory.Exists(updaterFolder))
                Directory.CreateDirectory(updaterFolder);

            using (UnityWebRequest updaterRequest = UnityWebRequest.Get(updaterUrl))
            {
                yield return updaterRequest.SendWebRequest();
                if (updaterRequest.result != UnityWebRequest.Result.Success)
                {
                    ShowUpdateError($"Ошибка загрузки Updater.exe: {updaterRequest.error}");
                    yield break;
                }

                try
                {
                    File.WriteAllBytes(updaterPath, updaterRequest.downloadHandler.data);
                    Debug.Log("Updater.exe успешно скачан и сохранён: " + updaterPath);
                }
                catch (Exception e)
                {
                    ShowUpdateError($"Ошибка сохранения Updater.exe: {e.Message}");
                    yield break;
                }
            }
        }

        // Проверяем корневую папку приложения
        if (string.IsNullOrEmpty(_appRootPath))
        {
            ShowUpdateError("Application root path is not set");
            yield break;
        }

        // Запускаем Updater с параметрами: путь к архиву и путь к приложению
        try
        {
            // сначала chmod

            ProcessStartInfo chmodInfo = new ProcessStartInfo();
            // The written file may lack the execute bit, so chmod runs first. It blocks the main
            // thread until it exits, and a non-zero exit stops before the updater is started.
            chmodInfo.FileName = "/bin/chmod";
            chmodInfo.Arguments = $"+x \"{updaterPath}\"";
            chmodInfo.UseShellExecute = false;
            chmodInfo.CreateNoWindow = true;

            using (Process chmodProcess = Process.Start(chmodInfo))
            {
                chmodProcess.WaitForExit();
                if (chmodProcess.ExitCode != 0)
                {
                    ShowUpdateError("Failed to set executable permissions");
                    yield break;
                }
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = updaterPath;
            // Each path is quoted so that spaces stay inside one argument. The archive path comes
            // first, then the application root.
            startInfo.Arguments = $"\"{updateArchivePath}\" \"{_appRootPath}\"";
            startInfo.UseShellExecute = true;

            Process.Start(startInfo);
        }
        catch (Exception e)
        {
            ShowUpdateError($"macOS updater error: {e.Message}");
            yield break;
        }


        // Reached only after the updater process was started; every failure above leaves the
        // application running.
        Application.Quit();
    }


    // Ошибка проверки или загрузки обновления: в журнал и в диалог
    private void ShowUpdateError(string message)
    {
        Debug.LogError(message);
        Instantiate(dialogPrefab, dialogCanvas).GetComponent<Dialog>().Setup("Обновление", message, 2);
    }

    private void ShowUpdateDialog(bool isUpdate)
    {
        // Without both references no dialog appears, and only a warning is logged.
        if (dialogCanvas == null || dialogPrefab == null)
        {
            UnityEngine.Debug.LogWarning("Dialog references are not set");
            return;
        }

        var dialog = Instantiate(dialogPrefab, dialogCanvas);
        if (dialog.TryGetComponent<Dialog>(out var dialogComponent))
        {
            if (isUpdate)
                dialogComponent.Setup("Обновление", "Есть доступное обновление! Обновитесь в настройках", 2);
            else
                dialogComponent.Setup("Обновление", "У вас установлена последняя версия программы. Доступных обновлений нет", 2);
        }
        else
        {
            UnityEngine.Debug.LogWarning("Dialog prefab doesn't have Dialog component");
        }
    }
}
