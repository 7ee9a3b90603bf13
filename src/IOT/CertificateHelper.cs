/*
 * Combines an X.509 certificate with a PEM private key into a PKCS#12 bundle through BouncyCastle,
 * then reloads it as a .NET X509Certificate2 carrying a friendly name. Two entry points read the
 * inputs from files or from byte arrays and otherwise follow the same steps. Certificates can then
 * be added to a store named "Telrefen" under the current user and looked up there by friendly
 * name.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;

namespace BrakeCheckConnected.IOT
{
    public class CertificateHelper
    {
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetPKCS12Certificate(string CertificateFileName, string PrivateKeyFileName, string FriendlyName)
        {
            AsymmetricCipherKeyPair keyPair = null;

            Org.BouncyCastle.X509.X509Certificate myCert;
            X509Certificate2 myCert2 = new X509Certificate2();            
         
            // Paths are checked in order, certificate first and then key, and the first failure
            // throws ApplicationException before any file is read.
            if(string.IsNullOrEmpty(CertificateFileName))
            {
                throw new ApplicationException("No Certificate was provided");
            }
            if (!File.Exists(CertificateFileName))
            {
                throw new ApplicationException("Invalid Certificate provided");
            }
            if (string.IsNullOrEmpty(PrivateKeyFileName))
            {
                throw new ApplicationException("No Private Key was provided");
            }
            if (!File.Exists(PrivateKeyFileName))
            {
                throw new ApplicationException("Invalid Private Key provided");
            }
                       
            myCert2.Import(CertificateFileName);
            // X509CertificateEntry takes a BouncyCastle certificate, hence the conversion from the
            // .NET form.
            myCert = DotNetUtilities.FromX509Certificate(myCert2);

            var certEntry = new X509CertificateEntry(myCert);

            using (StreamReader sr = new StreamReader(PrivateKeyFileName))
            {
                // The cast needs the PEM's first object to be a key pair; a PEM that reads as any
                // other type makes the cast throw InvalidCastException.
                keyPair = (AsymmetricCipherKeyPair)new PemReader(sr).ReadObject();               
            }
            var privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private);
            var asn1 = privateKeyInfo.ToAsn1Object().GetEncoded();

            var asymmetricKeyEntry = new AsymmetricKeyEntry(keyPair.Private);
            var builder = new Pkcs12StoreBuilder();
            Pkcs12Store store = builder.Build();
            // The bundle holds one entry: the private key under a fixed alias with a
            // one-certificate chain.
            store.SetKeyEntry("some-alias", asymmetricKeyEntry, new[] { certEntry });
            MemoryStream ms = new MemoryStream();
            // The bundle is written with an empty password and read back without one.
            store.Save(ms, new char[0], new SecureRandom());

            // The key is persisted, so a copy put in a certificate store keeps a usable private key.
            return new X509Certificate2(ms.ToArray(), (string)null, X509KeyStorageFlags.PersistKeySet) {FriendlyName = FriendlyName };
        }
        /// <summary>
        /// Same steps as the file-based method but without its null and existence checks, so bad
        /// input fails inside the later calls rather than with ApplicationException.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetPKCS12CertificateBinary(byte[] CertificateBytes, byte[] PrivateKeyBytes, string FriendlyName)
        {
            AsymmetricCipherKeyPair keyPair = null;
            Org.BouncyCastle.X509.X509Certificate myCert;
            X509Certificate2 myCert2 = new X509Certificate2();

            myCert2.Import(CertificateBytes);
            myCert = DotNetUtilities.FromX509Certificate(myCert2);

            var certEntry = new X509CertificateEntry(myCert);

            using (StreamReader sr = new StreamReader(new MemoryStream(PrivateKeyBytes)))
            {
                keyPair = (AsymmetricCipherKeyPair)new PemReader(sr).ReadObject();
            }
            var privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private);
            var asn1 = privateKeyInfo.ToAsn1Object().GetEncoded();

            var asymmetricKeyEntry = new AsymmetricKeyEntry(keyPair.Private);
            var builder = new Pkcs12StoreBuilder();
            Pkcs12Store store = builder.Build();
            store.SetKeyEntry("some-alias", asymmetricKeyEntry, new[] { certEntry });
            MemoryStream ms = new MemoryStream();
            store.Save(ms, new char[0], new SecureRandom());
            
            return new X509Certificate2(ms.ToArray(), (string)null, X509KeyStorageFlags.PersistKeySet) { FriendlyName = FriendlyName };
        }        
        public static void SaveCertificateToCertificateStore(System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate)
        {
            // Both store methods use the same custom store name under the current user, so a
            // certificate saved here is one the lookup below can find.
            using (var store = new X509Store("Telrefen", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(Certificate);
                store.Close();
            }
        }
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificateFromCertificateStore(string FriendlyName)
        {
            X509Certificate2 cert = null;
            using (var store = new X509Store("Telrefen", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                
                // The loop does not stop on a match, so with duplicate friendly names the last one
                // enumerated is returned; the comparison is case-sensitive, and null is returned
                // when nothing matches.
                foreach (var c in store.Certificates)
                {
                    if (c.FriendlyName.Equals(FriendlyName))
                    {
                        cert = c;
                    }
                }
                store.Close();
            }
            return cert;
        }
    }
}
