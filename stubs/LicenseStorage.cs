// Stand-in for the store that keeps the product's licence on this computer; the licensing
// component behind it is not in this tree. It holds no licence: reading gives null, so nothing is
// ever written back, and what is stored is kept in this process only.
public static class LicenseStorage
{
    static byte[] license;

    public static byte[] ReadLicense()
    {
        return license;
    }

    public static void StoreLicenseBytes(byte[] bytes)
    {
        license = bytes;
    }

    /// <summary>
    /// Writes the licence held back to the store; with no licence held there is nothing to write.
    /// </summary>
    public static void PersistLicense()
    {
        var held = ReadLicense();
        if (held != null)
            StoreLicenseBytes(held);
    }
}
