public enum ADDRESSFAM
{
    IPv4,
    IPv6
}

// Адрес этой машины в сети
public static class IPManager
{
    public static string GetIP(ADDRESSFAM addressFamily)
    {
        // Заполняется в issue 9 (The web remote)
        return null;
    }
}
