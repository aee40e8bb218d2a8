using UnityEngine;

// QR-код адреса веб-пульта
public static class QRTextureGenerator
{
    public static Texture2D GenerateQRCodeTexture(string text)
    {
        // Заполняется в issue 9 (The web remote)
        return null;
    }
}
