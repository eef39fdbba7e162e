/*
 * Wraps array allocation so callers get zero-filled uint or byte arrays of a requested length.
 */
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using WelroVo;

static class ArrayFactory
{
    internal static uint[] NewUIntArray(int length) { return new uint[length]; }
    internal static byte[] NewByteArray(int length) { return new byte[length]; }
}
