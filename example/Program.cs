/*
 * Loads every certificate of a PKCS#12 file and prints each one's holder name, CPF, CNPJ, issuer,
 * validity and fingerprint. It then signs one file with the first certificate and saves the single
 * result. Exit code 2 means a wrong argument count, 1 an engine error shown with its Key, and 0
 * success.
 */
using System;
using obbeto;

// Signs a file with the first certificate of a PKCS#12 file, and saves the signed result.
if (args.Length != 4)
{
    Console.Error.WriteLine("usage: example PKCS12_FILE PASSWORD FILE_TO_SIGN OUTPUT");
    return 2;
}

try
{
    // Disposing the manager closes every handle it created, so nothing made from it may be used
    // after this block.
    using (var manager = new ValriFenResourceManager_UsingClauseRequired())
    {
        var certificates = manager.CreateCertStore().GetCertificatesFromFilePath(args[0], args[1]);
        for (int i = 0; i < certificates.CertificatesSize(); i++)
        {
            var certificate = certificates.CertificatesAt(i);
            Console.WriteLine("Name: " + certificate.Name);
            Console.WriteLine("CPF: " + certificate.Cpf);
            Console.WriteLine("CNPJ: " + certificate.Cnpj);
            Console.WriteLine("Issuer: " + certificate.IssuerName);
            Console.WriteLine("Valid from " + certificate.ValidityNotBefore + " to " + certificate.ValidityNotAfter);
            Console.WriteLine("Fingerprint: " + certificate.GetFingerprint());
        }

        var request = manager.CreateRequest();
        request.SetCertificate(certificates.CertificatesAt(0));
        request.AddFileFromPath(args[2]);
        var result = manager.CreateService().process(request).ResultsAt(0);
        result.SaveToFile(args[3]);
        Console.WriteLine("Signed: " + args[3] + " (" + result.GetData().Length + " bytes)");
    }
    return 0;
}
catch (ValriFenException e)
{
    Console.Error.WriteLine(e.Message + " (Key: " + e.Key + ")");
    return 1;
}
