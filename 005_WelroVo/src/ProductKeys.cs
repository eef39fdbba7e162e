/// <summary>
/// Creates the shared KeyMaterial once, in the static constructor.
/// </summary>
internal class ProductKeys
{
    internal static KeyMaterial Key;
    static ProductKeys()
    {
        Key = new KeyMaterial(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
    }
}
