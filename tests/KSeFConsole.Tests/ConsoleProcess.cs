using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace KSeFConsole.Tests;

/// <summary>
/// The built program, started as its users start it, in a folder of its own: command lines go to
/// its standard input and its answers are read from its standard output.
/// </summary>
public sealed class ConsoleProcess : IDisposable
{
    public const string Password = "tajne";
    public const string Seller = "1234567890";
    public const string Buyer = "9876543210";
    public static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    private readonly Process _process;

    public string Folder { get; } = Directory.CreateTempSubdirectory("ksef-console").FullName;

    /// <param name="accessTokenSeconds">How long the stand-in's access tokens last, when not its 15 minutes.</param>
    public ConsoleProcess(int? accessTokenSeconds = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "KSeFConsole.dll"))
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (accessTokenSeconds != null) start.Environment["KSEF_ACCESS_TOKEN_SECONDS"] = accessTokenSeconds.ToString();
        _process = Process.Start(start)!;
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    public string Read() => _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result!;

    /// <summary>Ends the input, as at the end of a script, and returns what the program printed after that.</summary>
    public (string Output, string Error) Finish()
    {
        _process.StandardInput.Close();
        var output = _process.StandardOutput.ReadToEnd();
        var error = _process.StandardError.ReadToEnd();
        _process.WaitForExit();
        return (output, error);
    }

    /// <summary>Makes a certificate whose subject names the NIP, and its encrypted key, in the program's folder.</summary>
    public (string KeyPath, string CerPath) Certificate(string nip)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=Test {nip}, SERIALNUMBER=TINPL-{nip}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var paths = (Path.Combine(Folder, nip + ".key"), Path.Combine(Folder, nip + ".pem"));
        File.WriteAllText(paths.Item1, key.ExportEncryptedPkcs8PrivateKeyPem(Password,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000)));
        File.WriteAllText(paths.Item2, certificate.ExportCertificatePem());
        return paths;
    }

    public void Login(string nip, string password = Password)
    {
        var (keyPath, cerPath) = Certificate(nip);
        Send($"login {nip} {keyPath} {cerPath} {password}");
    }

    /// <summary>Sends an invoice and returns the session and invoice references it printed.</summary>
    public (string Session, string Reference) SendInvoice(string xml)
    {
        Send("invoice " + xml);
        var answer = Read().Split(' ');
        Assert.Equal("200:", answer[0]);
        return (answer[1], answer[2]);
    }

    public JsonElement Status((string Session, string Reference) sent)
    {
        Send($"invoicestatus {sent.Reference} {sent.Session}");
        return JsonDocument.Parse(Read()).RootElement;
    }

    /// <summary>An FA(3) invoice, in base64 as the invoice command takes it.</summary>
    public static string Invoice(string sellerNip, string buyerNip, string issueDate, bool selfBilling = false) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"""<Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/"><Podmiot1><DaneIdentyfikacyjne><NIP>{sellerNip}</NIP></DaneIdentyfikacyjne></Podmiot1><Podmiot2><DaneIdentyfikacyjne><NIP>{buyerNip}</NIP></DaneIdentyfikacyjne></Podmiot2><Fa><P_1>{issueDate}</P_1><P_2>FV/1</P_2><Adnotacje><P_17>{(selfBilling ? 1 : 2)}</P_17></Adnotacje></Fa></Faktura>"""));

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}
