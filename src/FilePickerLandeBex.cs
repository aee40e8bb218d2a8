/*
 * Opens a native file or folder picker and returns the chosen path with backslashes turned into
 * forward slashes. Application.platform chooses the branch. On Windows, StandaloneFileBrowser runs
 * inside a thread-pool task. On macOS, an osascript process runs an AppleScript "choose" command,
 * and its trimmed standard output is the POSIX path. On any other platform the result is an empty
 * string.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using SFB;
using Debug = UnityEngine.Debug;
using Tasks = System.Threading.Tasks.Task;

public static class FilePickerLandeBex
{
    public static async Task<string> OpenFileDialogAsync(string fileExt = "kfn")
    {
        return (await OpenSystemFileDialogAsync(false, fileExt))?.Replace("\\", "/");
    }
    
    /// <summary>
    /// Neither folder branch uses fileExt for filtering. On Windows it is ignored, and on the Mac
    /// both folder prompts are the same.
    /// </summary>
    public static async Task<string> OpenFolderDialogAsync(string fileExt = "kfn")
    {
        return (await OpenSystemFileDialogAsync(true, fileExt))?.Replace("\\", "/");
    }

    /// <summary>
    /// On Windows the extensions travel as one comma-joined string that OpenWindowsFileDialog
    /// splits again: {"mp3","wav"} becomes "mp3,wav" and then one filter with both. On the Mac they
    /// go straight to ExecuteAppleScriptAsync.
    /// </summary>
    public static async Task<string> OpenFileDialogAsync(string[] fileExts)
    {
        string selectedFile = string.Empty;
        if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor ||
            UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer)
        {
            selectedFile = await Tasks.Run(() => OpenWindowsFileDialog(false, string.Join(",", fileExts)));
        }
        else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor ||
                 UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer)
        {
            selectedFile = await ExecuteAppleScriptAsync(fileExts);
        }

        return selectedFile?.Replace("\\", "/");
    }
    
    private static async Task<string> OpenSystemFileDialogAsync(bool chooseFolder, string fileExt)
    {
        string selectedPath = string.Empty;

        if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor ||
            UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer)
        {
            selectedPath = await Tasks.Run(() => OpenWindowsFileDialog(chooseFolder, fileExt));
        }
        else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor ||
                 UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer)
        {
            selectedPath = await Tasks.Run(() => OpenMacFileDialog(chooseFolder, fileExt));
        }

        return selectedPath;
    }
    
    private static string OpenWindowsFileDialog(bool chooseFolder, string fileExt)
    {
        string[] paths;
        if (chooseFolder)
        {
            paths = StandaloneFileBrowser.OpenFolderPanel("Choose folder", "", false);
        }
        else
        {
            string[] extensions;
            string filterName = "Supported Files";
            // Any extension string that contains "ttf", such as "mp3,ttf", replaces the whole list
            // with ttf and otf under a font label. An "All Files" filter is always added second.
            if (fileExt.Contains("ttf"))
            {
                extensions = new string[]{"ttf","otf"};
                filterName = "Font Files";
            }
            else
            {
                extensions = fileExt.Split(',');
            }
            var extensionsFilter = new[]
            {
                new ExtensionFilter(filterName, extensions),
                new ExtensionFilter("All Files", "*")
            };
            paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensionsFilter, false);
        }

        // Cancelling gives an empty array and so an empty string. Multiselect is off, so only the
        // first path is used.
        if (paths.Length == 0)
        {
            return "";
        }
        return paths[0];
    }

    /// <summary>
    /// Keeps only letters, digits, '.', '-' and '_' before an extension is put into AppleScript
    /// text. For example, "k\"fn" becomes "kfn", and null becomes an empty string.
    /// </summary>
    private static string SanitizeExtension(string ext)
    {
        if (ext == null)
            return string.Empty;
        return new string(ext.Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_').ToArray());
    }

    private static string OpenMacFileDialog(bool chooseFolder, string fileExt)
    {
        string result = string.Empty;
        string of;
        if (fileExt.Contains("ttf"))
        {
            of = chooseFolder ? 
                "choose folder with prompt \"Выберите папку\"" : 
                "choose file with prompt \"Выберите файл шрифта\" of type {\"public.font\", \"ttf\", \"otf\"}";
        }
        else
        {
            string safeExt = SanitizeExtension(fileExt);
            of = chooseFolder ? 
            "choose folder with prompt \"Выберите папку\"" : "choose file with prompt \"Выберите файл ."+safeExt+"\" of type {\""+safeExt+"\"}";
        }
        
        // The statement is passed inside single quotes to the first -e. The second -e turns the
        // chosen item into a POSIX path, which osascript prints to standard output.
        var startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = "-e 'set theItem to " + of + "' -e 'POSIX path of theItem'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        try
        {
            using (var process = Process.Start(startInfo))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    // ReadToEnd blocks until osascript closes its output; the caller runs this
                    // inside Task.Run. Trim removes the trailing newline.
                    result = reader.ReadToEnd().Trim();
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("Ошибка при открытии диалогового окна: " + e.Message);
        }

        return result;
    }
    
    public static async Task<string> ExecuteAppleScriptAsync(string[] fileExts)
    {
        // Builds an AppleScript list: {"kfn","mp3"} becomes {"kfn", "mp3"}.
        string fileExtArray = "{" + string.Join(", ", System.Linq.Enumerable.Select(fileExts, ext => $"\"{SanitizeExtension(ext)}\"")) + "}";

        string script = $@"
            choose file of type {fileExtArray} with prompt ""Выберите файл""
            set chosenFile to result
            POSIX path of chosenFile
        ";
        
        var startInfo = new ProcessStartInfo
        {
            FileName = "osascript",
            Arguments = $"-e '{script}'",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        
        try
        {
            using (var process = Process.Start(startInfo))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    // Any exception, including a failure to start osascript, returns an empty
                    // string without logging.
                    return (await reader.ReadToEndAsync()).Trim();
                }
            }
        }
        catch
        {
            return string.Empty;
        }
    }
}
