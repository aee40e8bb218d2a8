// Stand-ins of the outside plug-ins the scripts use (not their makers' code): file browser (asks on the console),
// drag and drop (a feed for tests and tries), the Win32 POINT, the colour picker, and the namespaces used only by `using`.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions) { Name = filterName; Extensions = filterExtensions; }
    }

    // Диалог выбора на консоли: вопрос в stdout, одна строка из stdin, пустая — отмена.
    public static class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect) => Ask(title);

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
            => Ask($"{title} ({string.Join("; ", Array.ConvertAll(extensions, e => e.Name + ": " + string.Join(",", e.Extensions)))})");

        private static string[] Ask(string prompt)
        {
            Console.WriteLine(prompt + ":");
            string answer = Console.In.ReadLine();
            return string.IsNullOrWhiteSpace(answer) ? new string[0] : new[] { answer.Trim() };
        }
    }
}

namespace NKStudio
{
    public static class UDragAndDrop
    {
        public static event Action<List<string>> OnDragAndDropFilesPath;
        public static void Initialize() { }

        // Подача для тестов и проб: файлы, брошенные на окно.
        public static void Drop(List<string> paths) => OnDragAndDropFilesPath?.Invoke(paths);
    }
}

namespace NKStudio.DragDrop.Runtime { internal static class Namespace { } }
namespace NKStudio.DragDrop.Runtime.Collection { internal static class Namespace { } }
namespace NKStudio.DragDrop.Runtime.UInterface { internal static class Namespace { } }
namespace EasyTransition { internal static class Namespace { } }
namespace FMODUnity { internal static class Namespace { } }
namespace Unity.VisualScripting { internal static class Namespace { } }

namespace B83.Win32
{
    public struct POINT
    {
        public int x, y;
        public POINT(int x, int y) { this.x = x; this.y = y; }
    }
}

public class FlexibleColorPicker : MonoBehaviour
{
    [Serializable] public class ColorUpdateEvent : UnityEvent<Color> { }
    public ColorUpdateEvent onColorChange = new ColorUpdateEvent();
    private Color _color = Color.white;

    public Color color
    {
        get => _color;
        set
        {
            _color = value;
            onColorChange.Invoke(value);
        }
    }

    public void SetColor(Color newColor) => color = newColor;
}
