/*
 * Validates a signed token bound to this machine and exposes its limits and time window.
 * BuildLicenseData first undoes a XOR chain over the token, then checks an RSA/SHA-1 signature and
 * returns the payload. The constructor then reads the payload in a fixed order: 12-byte product,
 * 8-byte machine ID, 4-byte limit, 8-byte start ticks and 8-byte duration ticks. A static field
 * holds the last constructed token, which LicenseFilePaths returns and LicenseDirectoryPath
 * clears.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using WelroVo.Enums;

internal class LicenseToken : MachineLicense
{
    // Placeholder: the licensing public key blob (CSP format) belongs here.
    private static readonly byte[] PublicKeyBlob = new byte[0];

    internal LicenseToken(byte[] token)
    {
        // The raw token is kept unchanged so PrimaryMachineId and ReadLicenseFields can hand back
        // the original bytes.
        this.tokenData = token;
        if (token == null)
        {
            MachineLicense.ThrowLicenseError(599, "Invalid License Token");
        }
        // A null result means the signature check failed.
        byte[] array = this.BuildLicenseData(token);
        bool flag = array != null;
        if (!flag)
        {
            MachineLicense.ThrowLicenseError(599, "Invalid License Token");
        }
        int num = 0;
        string product = MachineLicense.Utf8Encoding.GetString(array, num, 12);
        num += 12;
        if (product != "WelroVo")
        {
            MachineLicense.ThrowLicenseError(599, "Invalid License Token");
        }
        string @string = MachineLicense.Utf8Encoding.GetString(array, num, 8);
        num += 8;
        bool flag2 = @string != MachineLicense.PrimaryMachineId();
        if (flag2)
        {
            MachineLicense.ThrowLicenseError(599, "Invalid MachineID");
        }
        ((LicenceLimits)this).h = (ushort)BitConverter.ToInt32(array, num);
        num += 4;
        this.i = new DateTime(BitConverter.ToInt64(array, num));
        num += 8;
        // Allows two seconds of clock skew: with a start of 10:00:00, a time of 09:59:59 passes
        // and 09:59:57 fails.
        bool flag3 = DateTime.Now < this.i.Subtract(new TimeSpan(0, 0, 2));
        if (flag3)
        {
            MachineLicense.ThrowLicenseError(599, "Start Time not yet reached.  Now=" + DateTime.Now.ToString() + ".  Start Time=" + this.i.ToString() + ".");
        }
        // Expiry is the start plus the duration, which is stored as ticks rather than as an
        // absolute date.
        this.j = this.i + new TimeSpan(BitConverter.ToInt64(array, num));
        num += 8;
        bool flag4 = DateTime.Now > this.j;
        if (flag4)
        {
            MachineLicense.ThrowLicenseError(599, "Expiry Time has already passed.  Now=" + DateTime.Now.ToString() + ".  Expiry=" + this.j.ToString() + ".");
        }
        MachineLicense.Utf8Encoding.GetString(array, num, array.Length - num);
        LicenseToken.activeToken = this;
    }

    internal static LicenseToken Create(byte[] token)
    {
        return new LicenseToken(token);
    }

    [SpecialName]
    public byte[] PrimaryMachineId()
    {
        return this.tokenData;
    }

    internal static LicenseToken[] LicenseFilePaths()
    {
        bool flag = LicenseToken.activeToken == null;
        LicenseToken[] result;
        if (flag)
        {
            result = new LicenseToken[0];
        }
        else
        {
            result = new LicenseToken[]
            {
                LicenseToken.activeToken
            };
        }
        return result;
    }

    public static void LicenseDirectoryPath()
    {
        LicenseToken.activeToken = null;
    }

    /// <summary>
    /// The first 128 bytes are the signature and the remainder is the payload, which is returned
    /// only if it verifies.
    /// </summary>
    public byte[] BuildLicenseData(byte[] token)
    {
        RSACryptoServiceProvider rsacryptoServiceProvider = DicomUtilities.CreateRsaProvider();
        rsacryptoServiceProvider.ImportCspBlob(LicenseToken.PublicKeyBlob);
        byte[] array2 = token.Clone() as byte[];
        int num2 = array2.Length - 1;
        // Walking down from the end means that indexes num2-10 and num2-17, which are always at
        // least 111, still hold their unmodified values when read.
        while (num2 >= 128)
        {
            array2[num2] ^= (byte)(array2[num2 - 10] ^ array2[num2 - 17]);
            num2--;
        }
        byte[] array3 = DicomUtilities.AllocateBytes((long)(array2.Length - 128));
        Array.Copy(array2, 128, array3, 0, array2.Length - 128);
        byte[] array4 = DicomUtilities.AllocateBytes(128L);
        Array.Copy(array2, 0, array4, 0, 128);
        bool flag2 = rsacryptoServiceProvider.VerifyData(array3, new SHA1CryptoServiceProvider(), array4);
        if (flag2)
        {
            rsacryptoServiceProvider.Clear();
            return array3;
        }
        rsacryptoServiceProvider.Clear();
        return null;
    }

    /// <summary>
    /// The holder and reference are always empty and the origin is always d; only the limits,
    /// dates, functions and raw token come from this instance.
    /// </summary>
    internal override void ReadLicenseFields(out string holder, out ushort limitA, out ushort limitB, out string reference, out LicensedFunctions functions, out LicenseTypes licenseType, out DateTime expiry, out DateTime start, out LicenceOrigin origin, out byte[] token)
    {
        holder = "";
        limitA = this.k;
        limitB = this.l;
        reference = "";
        functions = this.Functions();
        licenseType = this.LicenseType();
        expiry = this.j;
        start = this.i;
        origin = LicenceOrigin.d;
        token = this.PrimaryMachineId();
    }

    private static LicenseToken activeToken;

    private byte[] tokenData;
}
