/*
 * Builds and opens CMS enveloped data over streams with BouncyCastle, keyed either by a password
 * (PKCS#5 scheme 2 with a random salt) or by an RSA certificate. The generator-based methods
 * return a stream that encrypts what is written to it into the given stream. The parser-based
 * methods return a stream that yields the decrypted content read from the given stream.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

partial class EnvelopeCipher
{
    public static Stream EncryptToPasswordStream(Stream stream, string password)
    {
        try
        {
            // Reads an existing envelope and returns its decrypted content. A
            // FileNotFoundException is rewrapped as DicomException 516, and other exceptions pass
            // through unchanged.
            return ProcessPasswordStream(stream, password);
        }
        catch (FileNotFoundException ex)
        {
            throw new WelroVo.DicomException(516, ex);
        }
    }

    /// <summary>
    /// Opens the content of a password-enveloped stream, with the key derived from the password
    /// and the salt and iteration count stored in the envelope.
    /// </summary>
    private static Stream ProcessPasswordStream(Stream stream, string password)
    {
        CmsEnvelopedDataParser parser = new CmsEnvelopedDataParser(stream);
        // The first password recipient is used and recipients of other kinds are skipped. The salt
        // and iteration count come from that recipient's key-derivation parameters, so the caller
        // supplies only the password.
        foreach (RecipientInformation recipient in parser.GetRecipientInfos().GetRecipients())
        {
            PasswordRecipientInformation passwordRecipient = recipient as PasswordRecipientInformation;
            if (passwordRecipient != null)
            {
                CmsPbeKey key = new Pkcs5Scheme2PbeKey(password.ToCharArray(), passwordRecipient.KeyDerivationAlgorithm);
                return passwordRecipient.GetContentStream(key).ContentStream;
            }
        }
        throw new CmsException("The stream has no password recipient");
    }

    public static Stream EncryptWithPassword(Stream stream, string password)
    {
        try
        {
            return CreatePasswordEnvelopeStream(stream, password);
        }
        catch (FileNotFoundException ex)
        {
            throw new WelroVo.DicomException(516, ex);
        }
    }

    private static Stream CreatePasswordEnvelopeStream(Stream stream, string password)
    {
        byte[] salt;
        CmsPbeKey kek;
        CmsEnvelopedDataStreamGenerator cmsEnvelopedDataStreamGenerator;

        // One SecureRandom feeds both the 16-byte salt and the generator, so each envelope gets a
        // fresh salt even for a repeated password.
        SecureRandom secureRandom = new SecureRandom();
        salt = DicomUtilities.AllocateBytes(16L);
        secureRandom.NextBytes(salt);
        cmsEnvelopedDataStreamGenerator = new CmsEnvelopedDataStreamGenerator(secureRandom);
        kek = new Pkcs5Scheme2PbeKey(password, salt, WelroVo.DicomGlobal.EncryptionInterations);
        cmsEnvelopedDataStreamGenerator.AddPasswordRecipient(kek, WelroVo.DicomGlobal.EncryptionOID);

        // The envelope is completed when the returned stream is closed, so callers must close it
        // after writing the plaintext.
        return cmsEnvelopedDataStreamGenerator.Open(stream, WelroVo.DicomGlobal.EncryptionOID);
    }

    public static Stream EncryptForCertificate(Stream stream, X509Certificate2 cert)
    {
        CmsEnvelopedDataStreamGenerator cmsEnvelopedDataStreamGenerator = new CmsEnvelopedDataStreamGenerator();
        // Only the certificate's public key is needed to add a key-transport recipient.
        cmsEnvelopedDataStreamGenerator.AddKeyTransRecipient(DotNetUtilities.FromX509Certificate(cert));
        return cmsEnvelopedDataStreamGenerator.Open(stream, WelroVo.DicomGlobal.EncryptionOID);
    }

    public static Stream DecryptWithCertificate(Stream stream, X509Certificate2 cert)
    {
        X509Certificate2Collection x509Certificate2Collection = default(X509Certificate2Collection);
        KeyTransRecipientInformation keyTransRecipientInformation = default(KeyTransRecipientInformation);
        X509Certificate2 certificate = default(X509Certificate2);
        X509Certificate2Enumerator enumerator = default(X509Certificate2Enumerator);
        X509Certificate2 current = default(X509Certificate2);
        Org.BouncyCastle.X509.X509Certificate x509Certificate = default(Org.BouncyCastle.X509.X509Certificate);
        System.Collections.IEnumerator enumerator2 = default(System.Collections.IEnumerator);
        KeyTransRecipientInformation keyTransRecipientInformation2 = default(KeyTransRecipientInformation);
        CmsEnvelopedDataParser cmsEnvelopedDataParser = new CmsEnvelopedDataParser(stream);
        // With no certificate given, each certificate in the current user's personal store is
        // tried as a candidate.
        if (cert == null)
        {
            X509Store x509Store = new X509Store(StoreName.My);
            x509Store.Open(OpenFlags.ReadOnly);
            x509Certificate2Collection = x509Store.Certificates;
        }
        else
        {
            x509Certificate2Collection = new X509Certificate2Collection();
            x509Certificate2Collection.Add(cert);
        }

        enumerator = x509Certificate2Collection.GetEnumerator();
        // Certificates are tried in collection order until one matches, and the recipient list is
        // enumerated afresh for each candidate.
        while (certificate == null && enumerator.MoveNext())
        {
            current = enumerator.Current;
            x509Certificate = DotNetUtilities.FromX509Certificate(current);
            enumerator2 = cmsEnvelopedDataParser.GetRecipientInfos().GetRecipients().GetEnumerator();
            try
            {
                while (enumerator2.MoveNext())
                {
                    keyTransRecipientInformation2 = enumerator2.Current as KeyTransRecipientInformation;
                    // Matching compares serial numbers alone, not issuers.
                    if (x509Certificate.SerialNumber.Equals(keyTransRecipientInformation2.RecipientID.SerialNumber))
                    {
                        keyTransRecipientInformation = keyTransRecipientInformation2;
                        certificate = current;
                        break;
                    }
                }
            }
            finally
            {
                IDisposable disposable = enumerator2 as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        // The matched certificate's private key must be an RSACryptoServiceProvider. That key
        // unwraps the content key for the returned decrypting stream.
        var keyPair = DotNetUtilities.GetRsaKeyPair(certificate.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider);
        return keyTransRecipientInformation.GetContentStream(keyPair.Private).ContentStream;
    }
}
