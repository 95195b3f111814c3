/*
 * Checks signing end to end: each request takes its signer from a PKCS#12 file, files are added by
 * path, as bytes and as Base64, and the service returns one result per file. Signed results are
 * decoded with .NET's SignedCms to check the signature, signer, digest and embedded content. Other
 * tests check the keyed errors for bad input and missing prerequisites, saving and Base64 output,
 * and that disposing the manager closes every SafeHandle it handed out.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;
using static obbeto.Tests.Fixtures;

namespace obbeto.Tests
{
    public class SigningTests
    {
        /// <summary>
        /// Result i is compared with Files[i], so results are expected in the order the files were
        /// added.
        /// </summary>
        private static readonly byte[][] Files =
        {
            Encoding.UTF8.GetBytes("first file"), Encoding.UTF8.GetBytes("second file"), Encoding.UTF8.GetBytes("third file"),
        };

        // Any bytes do: the stand-in keeps the image but draws no stamp.
        private static readonly byte[] Image = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// The '!' lies outside the Base64 alphabet, so decoding this fails with InvalidBase64.
        /// </summary>
        private const string NotBase64 = "not base64!";

        /// <summary>
        /// A request with the signer, from a PKCS#12 file, and Files added from a path, as bytes and
        /// as Base64, in that order.
        /// </summary>
        private static Request NewRequest(ValriFenResourceManager_UsingClauseRequired manager, X509Certificate2 signer)
        {
            var request = manager.CreateRequest();
            // WritePfx exports the key along with the certificate, so this signer can sign; a
            // key-less store copy gives NoPrivateKey instead.
            request.SetCertificate(manager.CreateCertStore().GetCertificatesFromFilePath(WritePfx(signer), Password).CertificatesAt(0));
            request.AddFileFromPath(WriteTemp(Files[0]));
            request.AddFile(Files[1]);
            request.AddFileBase64(Convert.ToBase64String(Files[2]));
            return request;
        }

        [Fact]
        public void BuildSigningRequest()
        {
            // The test never creates the missing folder under the temp path, so this path can be
            // neither found nor written.
            string missing = Path.Combine(Path.GetTempPath(), "missing", "file.pdf");
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var request = NewRequest(manager, Make("ANA"));
                // These configuration calls are only required to accept their input; their effect
                // on the output is not checked here.
                request.ConfigurationAdd("{\"reason\":\"test\"}");
                request.ConfigurationSetImage(Image);
                request.ConfigurationSetImageFromPath(WriteTemp(Image));
                request.ConfigurationSetImageBase64(Convert.ToBase64String(Image));
                request.ConfigurationAddPosition(10, 20, "1");
                request.ConfigurationAddAdvancedPosition(10, 20, 150, 50, 1.5, "1-3");
                request.ConfigurationUsePlaceHolder("SIGN_HERE", 0, 0, 150, 50, 1);
                // AddFile returns the added file, whose own configuration methods mirror the
                // request's; this is the request's fourth file.
                var file = request.AddFile(Files[0]);
                file.ConfigurationSetImage(Image);
                file.ConfigurationSetImageFromPath(WriteTemp(Image));
                file.ConfigurationSetImageBase64(Convert.ToBase64String(Image));
                file.ConfigurationAddPosition(10, 20, "1");
                file.ConfigurationAddAdvancedPosition(10, 20, 150, 50, 1.5, "1");
                file.ConfigurationUsePlaceHolder("SIGN_HERE", 0, 0, 150, 50, 1);

                Assert.Equal("FileNotFound", ErrorKey(() => request.AddFileFromPath(missing)));
                Assert.Equal("EmptyData", ErrorKey(() => request.AddFile(new byte[0])));
                Assert.Equal("InvalidBase64", ErrorKey(() => request.AddFileBase64(NotBase64)));
                Assert.Equal("FileNotFound", ErrorKey(() => request.ConfigurationSetImageFromPath(missing)));
                // A null image counts as empty data, just like an empty array.
                Assert.Equal("EmptyData", ErrorKey(() => request.ConfigurationSetImage(null)));
                Assert.Equal("InvalidBase64", ErrorKey(() => request.ConfigurationSetImageBase64(NotBase64)));
                Assert.Equal("FileNotFound", ErrorKey(() => file.ConfigurationSetImageFromPath(missing)));
                Assert.Equal("EmptyData", ErrorKey(() => file.ConfigurationSetImage(new byte[0])));
                // None of the failing calls above may leave a file behind, so processing yields
                // the three NewRequest files plus the one added here: four results.
                Assert.Equal("InvalidBase64", ErrorKey(() => file.ConfigurationSetImageBase64(NotBase64)));

                // The files that failed to be added are not part of the request.
                Assert.Equal(4, manager.CreateService().process(request).ResultsSize());
            }
        }

        [Fact]
        public void Sign()
        {
            var signer = Make("ANA");
            // The store gets a key-less PEM copy of the signer, which is used below to provoke
            // NoPrivateKey.
            FillStore(signer);
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var response = manager.CreateService().process(NewRequest(manager, signer));

                Assert.Equal(3, response.ResultsSize());
                for (int i = 0; i < Files.Length; i++)
                {
                    var cms = new SignedCms();
                    cms.Decode(response.ResultsAt(i).GetData());
                    // Passing true verifies only the signature and skips chain building, which
                    // would fail for this self-signed, untrusted signer.
                    cms.CheckSignature(true);
                    Assert.Equal(signer.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
                    Assert.Equal("2.16.840.1.101.3.4.2.1", cms.SignerInfos[0].DigestAlgorithm.Value); // SHA-256
                    // Content must hold the original bytes, so each signature is attached rather
                    // than detached.
                    Assert.Equal(Files[i], cms.ContentInfo.Content);
                }
                Assert.Equal("IndexOutOfRange", ErrorKey(() => response.ResultsAt(3)));

                var service = manager.CreateService();
                var unsigned = manager.CreateRequest();
                unsigned.AddFile(Files[0]);
                // Each missing prerequisite has its own Key: no certificate, then a certificate
                // without a key, then a keyed certificate with no files.
                Assert.Equal("NoCertificate", ErrorKey(() => service.process(unsigned)));
                unsigned.SetCertificate(manager.CreateCertStore().GetCertificates().CertificatesAt(0));
                Assert.Equal("NoPrivateKey", ErrorKey(() => service.process(unsigned)));
                var empty = manager.CreateRequest();
                empty.SetCertificate(manager.CreateCertStore().GetCertificatesFromFilePath(WritePfx(signer), Password).CertificatesAt(0));
                Assert.Equal("NoFiles", ErrorKey(() => service.process(empty)));
            }
        }

        [Fact]
        public void TakeSignedOutput()
        {
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var result = manager.CreateService().process(NewRequest(manager, Make("ANA"))).ResultsAt(0);
                // GetTempFileName creates the file, so SaveToFile must overwrite an existing one.
                string path = Path.GetTempFileName();

                result.SaveToFile(path);

                Assert.Equal(result.GetData(), File.ReadAllBytes(path));
                Assert.Equal(Convert.ToBase64String(result.GetData()), result.EncodeToBase64());
                // Writing into a folder that does not exist fails with WriteFailed.
                Assert.Equal("WriteFailed", ErrorKey(() => result.SaveToFile(Path.Combine(Path.GetTempPath(), "missing", "out.p7s"))));
            }
        }

        [Fact]
        public void FreeEverything()
        {
            SafeHandle[] handles;
            // The manager is kept outside the using block so that its state can be checked after
            // disposal.
            var manager = new ValriFenResourceManager_UsingClauseRequired();
            using (manager)
            {
                var store = manager.CreateCertStore();
                var certificates = store.GetCertificatesFromFilePath(WritePfx(Make("ANA")), Password);
                var certificate = certificates.CertificatesAt(0);
                var request = manager.CreateRequest();
                request.SetCertificate(certificate);
                var file = request.AddFile(Files[0]);
                var service = manager.CreateService();
                var response = service.process(request);
                // Every object this test obtained is a SafeHandle, including nested ones such as
                // the certificate's bytes and the response's result.
                handles = new SafeHandle[]
                {
                    store, certificates, certificate, certificate.GetBytes(), request, file, service, response, response.ResultsAt(0),
                };
                Assert.All(handles, handle => Assert.False(handle.IsClosed));
            }

            // Disposing the manager alone closed them all, though none was disposed one by one.
            Assert.All(handles, handle => Assert.True(handle.IsClosed));
            // A second Dispose must not throw, and afterwards the manager keeps no created
            // handles.
            manager.Dispose();
            Assert.Empty(manager._createdSafeHandles);
        }
    }
}
