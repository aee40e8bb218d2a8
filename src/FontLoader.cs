/*
 * Turns a font path into a TextMesh Pro font asset. A null or empty path returns null. Otherwise a
 * Unity Font built from the path goes to TMP_FontAsset.CreateFontAsset, and a null at either step
 * is logged and returned as null.
 */
using Unity.VisualScripting;
using UnityEngine;
using TMPro;

public static class FontLoader
{
    public static TMP_FontAsset LoadTTF(string fontPath)
    {
        if (string.IsNullOrEmpty(fontPath))
            return null;

        // Загружаем шрифт из файла
        Font dynamicFont = new Font(fontPath);
        if (dynamicFont == null)
        {
            Debug.LogError($"Не удалось загрузить шрифт из {fontPath}");
            return null;
        }

        // Создаём TMP Font Asset
        TMP_FontAsset tmpFontAsset = TMP_FontAsset.CreateFontAsset(dynamicFont);
        if (tmpFontAsset == null)
        {
            Debug.LogError($"Не удалось создать TMP Font Asset из {fontPath}");
            return null;
        }

        return tmpFontAsset;
    }
}
