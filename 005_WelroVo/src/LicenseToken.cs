/*
 * Parses and validates a license token. DecryptToken undoes a byte-mixing step on a copy of the
 * input, checks the first 128 bytes as a SHA-1 signature over the rest, and returns the rest as
 * the payload. The constructor reads that payload as a fixed layout and checks its fields. The
 * last token to finish construction is kept in a static field that GetCurrent exposes and
 * ResetCurrent clears.
 */
using WelroVo.Enums;
using System;
using System.Security.Cryptography;
using System.Text;


internal class LicenseToken : LicenseBase
{
    #region Members

    /// <summary>
    /// Most recently constructed token; assigned as the constructor's final step and read by
    /// GetCurrent.
    /// </summary>
    private static LicenseToken current;

    private readonly byte[] tokenBytes;

    /// <summary>
    /// Byte length of the signature at the front of an encrypted token; bytes from this offset on
    /// are the payload.
    /// </summary>
    private const int RsaModulusLength = 128;

    #endregion

    internal LicenseToken(byte[] token)
    {
        tokenBytes = token;
        if (token == null)
            LicenseBase.b(599, "Invalid License Token");

        var data = DecryptToken(token);

        if (data == null)
            LicenseBase.b(599, "Invalid License Token");

        var index = 0;

        // Payload layout by offset: 0–11 header text, 12–19 machine identifier, 20–23 format
        // version, 24–31 start ticks, 32–39 duration ticks, then the remainder from 40 on, which
        // is read but not kept.
        var text = LicenseBase.a.GetString(data, index, 12);
        index += 12;

        if (text != "WelroVo")
            LicenseBase.b(599, "Invalid License Token");

        text = LicenseBase.a.GetString(data, index, 8);
        index += 8;

        if (text != LicenseBase.d())
            LicenseBase.b(599, "Invalid MachineID");

        // Read as a 32-bit integer and narrowed to ushort, so only the low 16 bits survive.
        FormatVersion = (ushort)BitConverter.ToInt32(data, index);
        index += 4;

        StartTime = new DateTime(BitConverter.ToInt64(data, index));
        index += 8;

        // Allows two seconds of clock skew: a start time of 12:00:01 is accepted from 11:59:59
        // onward.
        if (DateTime.Now < StartTime.Subtract(new TimeSpan(0, 0, 2)))
            LicenseBase.b(599, string.Format("Start Time not yet reached.  Now={0}.  Start Time={1}.", DateTime.Now, StartTime));

        // The expiry field is a duration in ticks added to the start, not an absolute time;
        // 864000000000 ticks gives an expiry one day after the start.
        ExpiryTime = StartTime + new TimeSpan(BitConverter.ToInt64(data, index));
        index += 8;

        if (DateTime.Now > ExpiryTime)
            LicenseBase.b(599, string.Format("Expiry Time has already passed.  Now={0}.  Expiry={1}.", DateTime.Now, ExpiryTime));

        LicenseBase.a.GetString(data, index, data.Length - index);

        current = this;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public byte[] GetTokenBytes()
    {
        return tokenBytes;
    }

    public static void ResetCurrent()
    {
        current = null;
    }

    internal static LicenseToken Create(byte[] k)
    {
        return new LicenseToken(k);
    }

    public byte[] DecryptToken(byte[] encryptedBuffer)
    {
        byte[] dataToEncrypt;
        byte[] aesKeyRawValues;

        int index;

        var rsaPublicKeyWithExponent = new byte[]
        {
            0x00 // public key blob placeholder
        };

        using (var csp = ArrayFactory.b())
        {
            csp.ImportCspBlob(rsaPublicKeyWithExponent);

            // Works on a copy so the caller's buffer, also kept as tokenBytes, is not changed.
            dataToEncrypt = encryptedBuffer.Clone() as byte[];

            index = dataToEncrypt.Length - 1;

            // must do the xor part first
            while (index >= RsaModulusLength)
            {
                // Walking down from the end means the bytes at index-10 and index-17, being lower,
                // are still unchanged when read; bytes 0–127 are never altered.
                dataToEncrypt[index] = (byte)(dataToEncrypt[index] ^ dataToEncrypt[index - 10] ^ dataToEncrypt[index - 17]);
                index--;
            }

            // For a 200-byte buffer, bytes 128–199 become the 72-byte payload and bytes 0–127 the
            // signature.
            aesKeyRawValues = ArrayFactory.g(dataToEncrypt.Length - RsaModulusLength);
            Array.Copy(dataToEncrypt, RsaModulusLength, aesKeyRawValues, 0, dataToEncrypt.Length - RsaModulusLength);

            var signature = ArrayFactory.g(RsaModulusLength);
            Array.Copy(dataToEncrypt, 0, signature, 0, RsaModulusLength);

            // A failed check returns null, which the constructor treats as an invalid token.
            if (!csp.VerifyData(aesKeyRawValues, new SHA1CryptoServiceProvider(), signature))
            {
                csp.Clear();
                return null;
            }

            csp.Clear();
        }

        return aesKeyRawValues;
    }

    /// <summary>
    /// Empty array when no token has been constructed or after ResetCurrent, otherwise a
    /// one-element array.
    /// </summary>
    internal static LicenseToken[] GetCurrent()
    {
        if (current == null)
            return new LicenseToken[] { };

        return new LicenseToken[] { current };
    }

    internal override void GetLicenseInfo(
        out string owner,
        out ushort majorVersion,
        out ushort minorVersion,
        out string reference,
        out LicensedFunctions functions,
        out LicenseTypes licenseType,
        out bool enabled,
        out DateTime expiry,
        out DateTime start,
        out LicenseState state,
        out byte[] token)
    {
        owner = "";
        majorVersion = n;
        minorVersion = o;
        reference = "";
        functions = h();
        licenseType = i();
        enabled = g();

        expiry = ExpiryTime;
        start = StartTime;
        // State is OEM for every token, and owner and reference are always empty.
        state = LicenseState.OEM;
        token = GetTokenBytes();
    }
}
