/*
 * Covers login, logging and the offline QR links by running the program through ConsoleProcess
 * with certificates made on the fly. The certificates' subject carries the NIP as TINPL-<NIP> and
 * their keys are PEM encrypted with the shared password. The QR test recomputes the invoice hash
 * and checks the certificate link's signature with the certificate's RSA public key.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using static KSeFConsole.Tests.ConsoleProcess;

namespace KSeFConsole.Tests;

public class SignInTests
{
    [Fact]
    public void LoginWithCaretPasswordThenPermissionsSucceeds_AndANipTheCertificateDoesNotNameIsRefused()
    {
        using var program = new ConsoleProcess();
        // No answer is read before Finish, so the output holds all of standard output. It must
        // start with the 403 for the last login, so the caret-prefixed login and the permissions
        // command print nothing first.
        program.Login(Seller, "^" + Password);
        program.Send("permissions");
        // Overwrites the seller's key and PEM files with a new pair whose subject still names the
        // seller; the next login claims a different NIP with them.
        var (keyPath, cerPath) = program.Certificate(Seller);
        program.Send($"login 1111111111 {keyPath} {cerPath} {Password}");

        var (output, error) = program.Finish();

        Assert.Equal("", error);
        Assert.StartsWith("403, Opis: ", output);
    }

    [Fact]
    public void LoginWithLogWritesItsLogFile()
    {
        using var program = new ConsoleProcess();
        // Appending " -log" puts the flag at the end of the login line, after the password.
        program.Login(Seller, Password + " -log");
        // Finish closes the input and waits for the process to exit before the log file is read.
        program.Finish();

        var log = Assert.Single(Directory.GetFiles(Path.Combine(program.Folder, "KSefConsole"), "console*.log"));
        Assert.Contains($"Login, context: {Seller}", File.ReadAllText(log));
    }

    [Fact]
    public void QrOfflinePrintsBothLinks_TheCertificateLinkSignedWithTheCertificate()
    {
        using var program = new ConsoleProcess();
        var (keyPath, cerPath) = program.Certificate(Seller);
        var xml = Invoice(Seller, Buyer, Today);
        // Argument order is base64 XML, NIP, certificate path, key path, password and issue date:
        // the certificate comes before the key, unlike in login.
        program.Send($"qroffline {xml} {Seller} {cerPath} {keyPath} {Password} {Today}");

        var links = program.Read().Split(' ');

        // The expected hash is SHA-256 of the decoded invoice bytes, in base64url.
        var hash = Base64Url.EncodeToString(SHA256.HashData(Convert.FromBase64String(xml)));
        // The invoice link carries the issue date as dd-MM-yyyy.
        Assert.Equal($"https://qr-test.ksef.mf.gov.pl/invoice/{Seller}/{DateTime.Today:dd-MM-yyyy}/{hash}", links[0]);
        var signatureStart = links[1].LastIndexOf('/');
        var signed = links[1][..signatureStart];
        // Only the start and end of the signed part are checked; the segment between the repeated
        // NIP and the hash is not asserted.
        Assert.StartsWith($"https://qr-test.ksef.mf.gov.pl/certificate/Nip/{Seller}/{Seller}/", signed);
        Assert.EndsWith("/" + hash, signed);
        using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(cerPath));
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData(Encoding.UTF8.GetBytes(signed["https://".Length..]),
            Base64Url.DecodeFromChars(links[1].AsSpan(signatureStart + 1)), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    [Fact]
    public void QrOfflineWithoutDateAsksForIt()
    {
        using var program = new ConsoleProcess();
        var xml = Invoice(Seller, Buyer, Today);
        // The line stops after the password. The missing date is reported even though cert.pem and
        // key.pem do not exist.
        program.Send($"qroffline {xml} {Seller} cert.pem key.pem {Password}");

        Assert.Equal("Brak daty wystawienia faktury. Podaj poprawną datę.", program.Read());
    }
}
