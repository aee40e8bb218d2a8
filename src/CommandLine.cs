/*
 * Runs once at startup to prepare the app. It sets Russian as the default culture and reads a
 * "-mode" value from the process arguments, which is only logged. It shows a welcome dialog once
 * per application version and then asks PlayLogManager to send its log. The two argument helpers
 * search the raw argument array case-insensitively.
 */
using System;
using System.Collections.Generic;
using Random = UnityEngine.Random;
using EasyTransition;
using UnityEngine;
using System.Globalization;

public class CommandLine : MonoBehaviour
{
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;

    [SerializeField] private GameObject _logoChooseBtn;
    [SerializeField] private GameObject _logoTooggle;
    [SerializeField] private GameObject _marqueeTooggle;
    [SerializeField] private GameObject _marqueeText;

    private List<GameObject> gameObjects;
    private void Start()
    {
        // Sets the default formatting and UI culture for threads that have not set one themselves,
        // so number and date text follows ru-RU.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ru-RU");
        // Get the command line arguments
        string[] args = Environment.GetCommandLineArgs();
        // Retrieve the value of a specific argument
        string mode = GetArgumentValue(args, "-mode");
        Debug.Log("Selected mode: " + mode);
        // The version string itself is the PlayerPrefs key, so each new version value shows the
        // dialog once more. The key is written right after the dialog is created, not when the
        // user closes it.
        if (!PlayerPrefs.HasKey(ApplicationData.CurrentVersion))
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas).GetComponent<Dialog>();
            dialog.Setup("Добро пожаловать в Vocalise " + ApplicationData.CurrentVersion, $"Однократное навязчивое приглашаение поддержать автора\n\rПриятного пользования!", 2);
            PlayerPrefs.SetInt(ApplicationData.CurrentVersion, 1);
        }
        
        // Runs on every start, whether or not the dialog was shown.
        PlayLogManager.Instance.SendLogToServer();
    }
    
    /// <summary>
    /// Matches whole arguments only, ignoring case: "-Mode" matches "-mode", but "-mode=x" does
    /// not.
    /// </summary>
    private bool ContainsArgument(string[] args, string argName)
    {
        foreach (string arg in args)
        {
            if (arg.Equals(argName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the argument after the first case-insensitive match of the name. With {"app",
    /// "-MODE", "kiosk"} and "-mode" it returns "kiosk". A match in the last position has nothing
    /// after it, so the loop skips it, and the method returns null if nothing else matches.
    /// </summary>
    private string GetArgumentValue(string[] args, string argName)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(argName, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
        }
        return null;
    }
}
