/*
 * Checks the certificate store: listing the PEM files that Fixtures writes to the store folder,
 * finding a certificate by fingerprint, opening a PKCS#12 file and reading a certificate's fields.
 * Each test opens a manager in a using block and expects failures as ValriFenException, whose Key
 * ErrorKey returns. The last test checks that the Key appears in ToString and survives a
 * serialization round trip.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;
using static obbeto.Tests.Fixtures;

namespace obbeto.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void ListTheStore()
        {
            // FillStore writes 0.pem and then 1.pem, and the list is expected in that same order.
            FillStore(Make("ANA"), Make("BETO"));
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var certificates = manager.CreateCertStore().GetCertificates();

                Assert.Equal(2, certificates.CertificatesSize());
                Assert.Equal("ANA", certificates.CertificatesAt(0).Name);
                Assert.Equal("BETO", certificates.CertificatesAt(1).Name);
                // An index equal to the count is out of range and comes back as a keyed
                // ValriFenException, not as a .NET exception.
                Assert.Equal("IndexOutOfRange", ErrorKey(() => certificates.CertificatesAt(2)));

                Directory.Delete(Store, true);
                // With the folder gone, a new store must fail with StoreNotFound rather than
                // return an empty list.
                Assert.Equal("StoreNotFound", ErrorKey(() => manager.CreateCertStore().GetCertificates()));
            }
        }

        [Fact]
        public void FindByFingerprint()
        {
            var wanted = Make("ANA");
            FillStore(Make("BETO"), wanted);
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var store = manager.CreateCertStore();

                // .NET's Thumbprint is uppercase hex, so passing it lowercased checks that the
                // lookup ignores case, while GetFingerprint is expected to return uppercase.
                var found = store.GetCertificateByFingerprint(wanted.Thumbprint.ToLowerInvariant());

                Assert.Equal("ANA", found.Name);
                Assert.Equal(wanted.Thumbprint, found.GetFingerprint());
                Assert.Equal("CertificateNotFound", ErrorKey(() => store.GetCertificateByFingerprint(new string('0', 40))));
            }
        }

        [Fact]
        public void OpenPkcs12File()
        {
            var certificate = Make("ANA");
            string path = WritePfx(certificate);
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var store = manager.CreateCertStore();

                var certificates = store.GetCertificatesFromFilePath(path, Password);

                Assert.Equal(1, certificates.CertificatesSize());
                Assert.Equal(certificate.Thumbprint, certificates.CertificatesAt(0).GetFingerprint());
                // A wrong password and a missing file carry different Keys, so callers can tell
                // them apart.
                Assert.Equal("InvalidPassword", ErrorKey(() => store.GetCertificatesFromFilePath(path, "wrong")));
                Assert.Equal("FileNotFound", ErrorKey(() => store.GetCertificatesFromFilePath(path + ".missing", Password)));
            }
        }

        [Fact]
        public void ReadCertificate()
        {
            var authority = Make("AC TESTE");
            // The test expects Name to be the text before the colon, an 11-digit suffix to be read
            // as Cpf and a 14-digit one as Cnpj, with the other left null.
            var person = Make("MARIA DA SILVA:12345678909", authority);
            FillStore(person);
            string pfx = WritePfx(Make("EMPRESA LTDA:12345678000195", authority));
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                // The PEM copy in the store has no key while the PKCS#12 copy has one, which the
                // two HAS_PRIVATE_KEY asserts tell apart.
                var fromPem = manager.CreateCertStore().GetCertificates().CertificatesAt(0);
                var fromPfx = manager.CreateCertStore().GetCertificatesFromFilePath(pfx, Password).CertificatesAt(0);

                Assert.Equal("MARIA DA SILVA", fromPem.Name);
                Assert.Equal("12345678909", fromPem.Cpf);
                Assert.Null(fromPem.Cnpj);
                Assert.Equal("EMPRESA LTDA", fromPfx.Name);
                Assert.Equal("12345678000195", fromPfx.Cnpj);
                Assert.Null(fromPfx.Cpf);
                Assert.Equal("AC TESTE", fromPem.IssuerName);
                // Validity comes as UTC text in yyyy-MM-dd HH:mm:ss form; the Fixtures window,
                // from yesterday to a year on, is also why VALID holds.
                Assert.Equal(person.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), fromPem.ValidityNotBefore);
                Assert.Equal(person.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), fromPem.ValidityNotAfter);
                Assert.Equal(person.SerialNumber, fromPem.SerialNumber);
                Assert.Equal(person.Thumbprint, fromPem.GetFingerprint());
                Assert.False(fromPem.GetValueAsBoolean("HAS_PRIVATE_KEY"));
                Assert.True(fromPfx.GetValueAsBoolean("HAS_PRIVATE_KEY"));
                Assert.True(fromPem.GetValueAsBoolean("VALID"));
                // GetBytes returns the certificate's DER encoding, the same bytes as RawData.
                Assert.Equal(person.RawData, fromPem.GetBytes().GetData());
            }
        }

        [Fact]
        public void ReportEngineErrors()
        {
            using (var manager = new ValriFenResourceManager_UsingClauseRequired())
            {
                var error = Assert.Throws<ValriFenException>(() => manager.CreateCertStore().GetCertificatesFromFilePath("/missing.pfx", Password));

                Assert.Contains("(Key: FileNotFound)", error.ToString());

#pragma warning disable SYSLIB0050, SYSLIB0051 // the exception's own serialization members
                var info = new SerializationInfo(typeof(ValriFenException), new FormatterConverter());
                error.GetObjectData(info, new StreamingContext());
#pragma warning restore SYSLIB0050, SYSLIB0051
                // The (SerializationInfo, StreamingContext) constructor is not public, hence the
                // NonPublic binding; the copy must restore Key from what GetObjectData stored.
                var copy = (ValriFenException)System.Activator.CreateInstance(typeof(ValriFenException),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { info, new StreamingContext() }, null);

                Assert.Equal("FileNotFound", copy.Key);
                Assert.Equal(error.Message, copy.Message);
            }
        }
    }
}
