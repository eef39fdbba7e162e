/*
 * Defines a catalogue of file-type signatures as shared static instances, each wrapping the byte
 * sequence it is identified by, with lengths from two to nine bytes. Nothing in the class reads or
 * matches files; it only stores the sequences.
 */
namespace WelroVo;

public class FileSignature
{
    public static readonly FileSignature MZ = new FileSignature(77, 90);

    /// <summary>
    /// ZM holds the same two bytes as MZ in reverse order, just as the MachOReverse pair reverse
    /// the bytes of MachO_32 and MachO_64.
    /// </summary>
    public static readonly FileSignature ZM = new FileSignature(90, 77);

    public static readonly FileSignature ELF = new FileSignature(69, 76, 70);

    public static readonly FileSignature PE = new FileSignature(80, 69);

    public static readonly FileSignature Hunk = new FileSignature(36, 48, 48, 48, 48, 48, 51, 102, 51);

    public static readonly FileSignature Zip = new FileSignature(80, 75, 5, 6);

    public static readonly FileSignature Rar = new FileSignature(82, 97, 114, 33, 26, 7);

    public static readonly FileSignature Bz2 = new FileSignature(66, 90, 104);

    public static readonly FileSignature JavaClass = new FileSignature(202, 254, 186, 190);

    public static readonly FileSignature MachO_32 = new FileSignature(254, 237, 250, 206);

    public static readonly FileSignature MachO_64 = new FileSignature(254, 237, 250, 207);

    public static readonly FileSignature MachOReverse_32 = new FileSignature(206, 250, 237, 254);

    public static readonly FileSignature MachOReverse_64 = new FileSignature(207, 250, 237, 254);

    public static readonly FileSignature Tar = new FileSignature(117, 115, 116, 97, 114);

    public static readonly FileSignature Zip_7z = new FileSignature(55, 122, 188, 175, 39, 28);

    public static readonly FileSignature Xar = new FileSignature(120, 97, 114, 33);

    public static readonly FileSignature Xz = new FileSignature(253, 55, 122, 88, 90, 0, 0);

    public static readonly FileSignature MSCabinet = new FileSignature(77, 83, 67, 70);

    public static readonly FileSignature Deb = new FileSignature(33, 60, 97, 114, 99, 104, 62);

    public static readonly FileSignature Lua = new FileSignature(27, 76, 117, 97);

    public static readonly FileSignature Zst = new FileSignature(40, 181, 47, 253);

    private byte[] magicNumber;

    public byte[] MagicNumber
    {
        get
        {
            return magicNumber;
        }
        internal set
        {
            magicNumber = value;
        }
    }

    /// <summary>
    /// The params array is stored as received, not copied, and the getter returns that same array,
    /// so changing its elements alters the signature for every holder of the instance, the static
    /// ones included.
    /// </summary>
    public FileSignature(params byte[] ByteFormat)
    {
        MagicNumber = ByteFormat;
    }
}
