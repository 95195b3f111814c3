using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The store folder is one for the whole run, so the tests that fill it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace obbeto.Tests
{
    /// <summary>
    /// Makes the tests' certificates with .NET, and the files the engine reads them from: PEM files in
    /// the store folder named by VALRIFEN_STORE (tests.runsettings), and PKCS#12 files.
    /// </summary>
    internal static class Fixtures
    {
        public const string Password = "secret";

        public static readonly string Store = Environment.GetEnvironmentVariable("VALRIFEN_STORE");

        private static readonly DateTimeOffset Today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);

        /// <summary>
        /// A certificate with its key: a self-signed authority, or one issued by issuer with a fixed serial number.
        /// </summary>
        public static X509Certificate2 Make(string commonName, X509Certificate2 issuer = null)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256);
            if (issuer == null)
            {
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return request.CreateSelfSigned(Today.AddDays(-1), Today.AddDays(365));
            }
            var serial = new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB };
            return request.Create(issuer, Today.AddDays(-1), Today.AddDays(365), serial).CopyWithPrivateKey(key);
        }

        /// <summary>
        /// Empties the store folder, then writes one PEM file a certificate, in order, without its key.
        /// </summary>
        public static void FillStore(params X509Certificate2[] certificates)
        {
            if (Directory.Exists(Store))
            {
                Directory.Delete(Store, true);
            }
            Directory.CreateDirectory(Store);
            for (int i = 0; i < certificates.Length; i++)
            {
                File.WriteAllText(Path.Combine(Store, i + ".pem"), certificates[i].ExportCertificatePem());
            }
        }

        public static string WritePfx(X509Certificate2 certificate)
        {
            return WriteTemp(certificate.Export(X509ContentType.Pkcs12, Password));
        }

        public static string WriteTemp(byte[] data)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// The Key of the ValriFenException that the action must throw.
        /// </summary>
        public static string ErrorKey(Action action)
        {
            return Assert.Throws<ValriFenException>(action).Key;
        }
    }
}
