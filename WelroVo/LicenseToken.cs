/*
 * Verifies a signed license token and decodes its fields into the LicenseManager base. The
 * constructor has ComputeLicenseSignature unmix and RSA-check the token. It then reads a fixed
 * layout from the payload: a 12-byte product name, an 8-character machine ID compared with
 * GetPrimaryMachineId, a 4-byte flags field, an 8-byte start tick count and an 8-byte duration
 * tick count, with any remaining bytes read as text. At the end the instance is stored as current,
 * which GetLicenseFilePaths returns and GetMachineId clears. ReadLicense copies the decoded values
 * out.
 */
using System;
using System.Security.Cryptography;

internal class LicenseToken : WelroVo.LicenseManager
{
	private static LicenseToken current;

	private readonly byte[] token;

	// RSA public key blob used to verify license tokens (placeholder)
	private static readonly byte[] PublicKeyBlob = new byte[] { 0 };

	internal LicenseToken(byte[] A_0)
	{
		this.token = A_0;

		if (A_0 == null)
		{
			Fail(599, "Invalid License Token");
		}

		byte[] array = this.ComputeLicenseSignature(A_0);
		
		if (array == null)
		{
			Fail(599, "Invalid License Token");
		}
		
		int num = 0;
		
		if (Utf8Encoding.GetString(array, num, 12) != "WelroVo")
		{
			Fail(599, "Invalid License Token");
		}
		
		num += 12;

		if (Utf8Encoding.GetString(array, num, 8) != GetPrimaryMachineId())
		{
			Fail(599, "Invalid MachineID");
		}

		num += 8;
		this.Flags = (ushort)BitConverter.ToInt32(array, num);
		num += 4;
		this.CreatedAt = new DateTime(BitConverter.ToInt64(array, num));
		num += 8;
		
		// Allows two seconds of clock skew, so a token starting at 10:00:00 is accepted from
		// 09:59:58.
		if (DateTime.Now < this.CreatedAt.Subtract(new TimeSpan(0, 0, 2)))
		{
			Fail(599, "Start Time not yet reached.  Now=" + DateTime.Now + ".  Start Time=" + this.CreatedAt + ".");
		}
		
		// Expiry is the start plus the duration in ticks; a 10:00 start plus 36,000,000,000 ticks
		// (one hour) expires after 11:00.
		this.LastUpdated = this.CreatedAt + new TimeSpan(BitConverter.ToInt64(array, num));
		num += 8;
		
		if (DateTime.Now > this.LastUpdated)
		{
			Fail(599, "Expiry Time has already passed.  Now=" + DateTime.Now + ".  Expiry=" + this.LastUpdated + ".");
		}
		
		string machineid = Utf8Encoding.GetString(array, num, array.Length - num);
		LicenseToken.current = this;
	}

	public byte[] GetMachineIds()
	{
		return this.token;
	}

	public static void GetMachineId()
	{
		LicenseToken.current = null;
	}

	internal static LicenseToken CreateFromToken(byte[] A_0)
	{
		return new LicenseToken(A_0);
	}

	/// <summary>
	/// The first 128 bytes are the RSA signature and the rest is the payload. The payload is
	/// unmixed, then checked against the signature as a SHA-1 signature with the key from
	/// PublicKeyBlob. The payload is returned only when this check succeeds, otherwise null.
	/// </summary>
	public byte[] ComputeLicenseSignature(byte[] A_0)
	{
		RSACryptoServiceProvider rsa = DicomUtilities.CreateRsaProvider();
		rsa.ImportCspBlob(PublicKeyBlob);
		byte[] array = A_0.Clone() as byte[];
		int i;
		
		// Runs from the end down to index 128, so the bytes at i-10 and i-17 are still unchanged
		// when used. Running forward would mix in values already altered.
		for (i = array.Length - 1; i >= 128; i--)
		{
			array[i] = (byte)((int)array[i] ^ (int)array[i - 10] ^ (int)array[i - 17]);
		}
		
		byte[] result = DicomHelpers.CreateByteArray((long)(array.Length - 128));
		Array.Copy(array, 128, result, 0, array.Length - 128);
		byte[] array2 = DicomHelpers.CreateByteArray(128L);
		Array.Copy(array, 0, array2, 0, 128);
		
		if (rsa.VerifyData(result, new SHA1CryptoServiceProvider(), array2))
		{
			rsa.Clear();
			return result;
		}
		
		rsa.Clear();
		return null;
	}

	internal static LicenseToken[] GetLicenseFilePaths()
	{
		if (LicenseToken.current == null)
		{
			return new LicenseToken[0];
		}
		
		return new LicenseToken[]
		{
			LicenseToken.current
		};
	}

	/// <summary>
	/// A_7 receives the expiry (LastUpdated) and A_8 the start (CreatedAt). A_0 and A_3 are empty,
	/// and A_10 is the token bytes as passed in.
	/// </summary>
	internal override void ReadLicense(out string A_0, out ushort A_1, out ushort A_2, out string A_3, out WelroVo.Enums.LicensedFunctions A_4, out WelroVo.Enums.LicenseTypes A_5, out bool A_6, out DateTime A_7, out DateTime A_8, out LicenseDetails A_9, out byte[] A_10)
	{
		A_0 = "";
		A_1 = this.Counter;
		A_2 = this.Checksum;
		A_3 = "";
		A_4 = this.Functions();
		A_5 = this.LicenseType();
		A_6 = this.IsActive();
		A_7 = this.LastUpdated;
		A_8 = this.CreatedAt;
		A_9 = LicenseDetails.Ram;
		A_10 = this.GetMachineIds();
	}
}
