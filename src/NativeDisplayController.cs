/*
 * Wraps two native functions from the UnityDisplayController plugin, one hiding the second display
 * window and one showing all displays, as public static calls.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;

public static class NativeDisplayController
{
    [DllImport("UnityDisplayController")]
    private static extern void HideSecondDisplayWindow();

    [DllImport("UnityDisplayController")]
    private static extern void ShowAllDisplays();
    public static void HideSecondDisplayUnity()
    {
        HideSecondDisplayWindow();
    }

    public static void ShowAllDisplaysUnity()
    {
        ShowAllDisplays();
    }
}
