/*
 * Builds a square QR code texture: QRCoder encodes the text at error-correction level Q, each
 * module of the matrix becomes one pixel written into a flat array with rows flipped bottom-up,
 * and the array is uploaded to the texture once.
 */
using QRCoder;
using UnityEngine;

// QR-код адреса веб-пульта: модуль — пиксель, чёрное на белом
public static class QRTextureGenerator
{
    public static Texture2D GenerateQRCodeTexture(string text)
    {
        var matrix = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q).ModuleMatrix;
        int size = matrix.Count;
        var pixels = new Color32[size * size];
        var black = new Color32(0, 0, 0, 255);
        var white = new Color32(255, 255, 255, 255);
        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                // У текстуры Unity строка 0 — нижняя
                pixels[(size - 1 - row) * size + column] = matrix[row][column] ? black : white;
            }
        }

        // Point filtering keeps module edges sharp when this one-pixel-per-module texture is
        // stretched on screen.
        var texture = new Texture2D(size, size) { filterMode = FilterMode.Point };
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }
}
