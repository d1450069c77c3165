// Stand-in for the KSeF client library's client and for the KSeF service behind it (see README).
// The service runs in this process: its state (challenges, sign-ins, tokens, sessions, invoices,
// exports) lives in memory for the life of the process, and each answer is computed from what
// it was sent. Export parts are served over HTTP from 127.0.0.1.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Permissions;
using KSeF.Client.Core.Models.Permissions.Person;
using KSeF.Client.Core.Models.Permissions.Search;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;

namespace KSeF.Client.Api.Services;

public class KSeFClient : IKSeFClient
{
    /// <summary>The service's key pair: session and export keys come encrypted under its public key.</summary>
    internal static readonly RSA ServiceKey = RSA.Create(2048);

    private const int ExportPartSize = 64 * 1024;
    /// <summary>15 minutes, or the seconds that the KSEF_ACCESS_TOKEN_SECONDS variable gives.</summary>
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromSeconds(
        int.TryParse(Environment.GetEnvironmentVariable("KSEF_ACCESS_TOKEN_SECONDS"), out var seconds) ? seconds : 15 * 60);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(7);

    private readonly CryptographyService _cryptography = new();
    private readonly HashSet<string> _challenges = new();
    private readonly Dictionary<string, AuthOperation> _authOperations = new();
    private readonly Dictionary<string, (string Nip, DateTimeOffset ValidUntil)> _accessTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly Dictionary<string, OnlineSession> _sessions = new();
    private readonly List<InvoiceRecord> _invoices = new();
    private readonly Dictionary<string, InvoiceExportStatusResponse> _exports = new();
    private readonly Dictionary<string, byte[]> _exportParts = new();
    private HttpListener? _listener;

    private sealed record AuthOperation(string ReferenceNumber, string Nip, OperationStatusInfo Status);

    private sealed record OnlineSession(string Nip, byte[] Key, byte[] Iv)
    {
        public bool Open { get; set; } = true;
    }

    private sealed class InvoiceRecord
    {
        public required string SessionReferenceNumber { get; init; }
        public required string ReferenceNumber { get; init; }
        public required string SellerNip { get; init; }
        public required string InvoiceHash { get; init; }
        public required bool OfflineMode { get; init; }
        public DateTimeOffset AcquisitionDate { get; } = DateTimeOffset.Now;
        public OperationStatusInfo Status { get; set; } = new(200, "Faktura przyjęta");
        public string? KsefNumber { get; set; }
        public string? Xml { get; set; }
        public string? BuyerNip { get; set; }
        public string? InvoiceNumber { get; set; }
        public bool SelfBilling { get; set; }
    }

    public Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default)
    {
        var challenge = NewReference("CR");
        _challenges.Add(challenge);
        return Task.FromResult(new AuthenticationChallengeResponse(challenge));
    }

    public Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, CancellationToken cancellationToken = default)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        XDocument request;
        try
        {
            document.LoadXml(signedXml);
            request = XDocument.Parse(signedXml);
        }
        catch (XmlException e)
        {
            throw new KsefApiException("Nieprawidłowy XML żądania uwierzytelnienia: " + e.Message, HttpStatusCode.BadRequest);
        }
        var nip = Find(request, "ContextIdentifier", "Nip") ?? "";
        var challenge = Find(request, "Challenge") ?? "";
        var certificate = SignerOf(document);
        // The outcome is fixed as soon as the request arrives, so GetAuthStatusAsync never finds
        // the operation still in progress, as a status query to the KSeF service can.
        var status = certificate == null
            ? new OperationStatusInfo(400, "Nieprawidłowy podpis żądania uwierzytelnienia")
            : !_challenges.Remove(challenge)
                ? new OperationStatusInfo(400, "Nieznane lub już użyte wyzwanie (challenge)")
                : !NamesNip(certificate, nip)
                    ? new OperationStatusInfo(403, $"Certyfikat nie wskazuje NIP {nip} z kontekstu uwierzytelnienia")
                    : new OperationStatusInfo(200, "Uwierzytelnianie zakończone sukcesem");
        var operation = new AuthOperation(NewReference("AU"), nip, status);
        var authenticationToken = NewToken();
        _authOperations[authenticationToken] = operation;
        return Task.FromResult(new SignatureResponse(operation.ReferenceNumber, new OperationToken(authenticationToken)));
    }

    public Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default)
    {
        if (!_authOperations.TryGetValue(authenticationToken, out var operation) || operation.ReferenceNumber != referenceNumber)
            throw new KsefApiException($"Nieznana operacja uwierzytelnienia {referenceNumber}", HttpStatusCode.NotFound);
        return Task.FromResult(new AuthStatus(operation.Status));
    }

    public Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default)
    {
        if (!_authOperations.Remove(authenticationToken, out var operation) || operation.Status.Code != 200)
            throw new KsefApiException("Uwierzytelnianie nie zakończyło się sukcesem lub token został już wykorzystany", HttpStatusCode.Unauthorized);
        var refreshToken = new TokenInfo(NewToken(), DateTimeOffset.Now + RefreshTokenLifetime);
        _refreshTokens[refreshToken.Token] = operation.Nip;
        return Task.FromResult(new AuthenticationOperationStatusResponse(IssueAccessToken(operation.Nip), refreshToken));
    }

    public Task<RefreshTokenResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // Only the token's presence is checked: its seven-day ValidUntil is never stored, so here
        // a refresh token stays usable for the life of the process, while the KSeF service rejects
        // it once expired.
        if (!_refreshTokens.TryGetValue(refreshToken ?? "", out var nip))
            throw new KsefApiException("Nieznany token odświeżający", HttpStatusCode.Unauthorized);
        return Task.FromResult(new RefreshTokenResponse(IssueAccessToken(nip)));
    }

    public Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        var nip = NipOf(accessToken);
        var (key, iv) = KeyOf(request.Encryption);
        var referenceNumber = NewReference("SO");
        _sessions[referenceNumber] = new OnlineSession(nip, key, iv);
        return Task.FromResult(new OpenOnlineSessionResponse(referenceNumber));
    }

    public Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken,
        CancellationToken cancellationToken = default)
    {
        var session = SessionOf(sessionReferenceNumber, accessToken);
        if (!session.Open)
            throw new KsefApiException($"Sesja {sessionReferenceNumber} jest zamknięta", HttpStatusCode.BadRequest);
        var invoice = new InvoiceRecord
        {
            SessionReferenceNumber = sessionReferenceNumber,
            ReferenceNumber = NewReference("EE"),
            SellerNip = session.Nip,
            InvoiceHash = request.InvoiceHash,
            OfflineMode = request.OfflineMode,
        };
        _invoices.Add(invoice);
        // The invoice is checked and gets its final status, 200 or 450, before the call returns;
        // the KSeF service processes it afterwards, so there the first status query can find it
        // still being processed.
        var error = Verify(invoice, request, session);
        if (error != null)
            invoice.Status = new OperationStatusInfo(450, error);
        else
            invoice.KsefNumber = $"{session.Nip}-{invoice.AcquisitionDate:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(7)).Insert(12, "-")}";
        return Task.FromResult(new SendInvoiceResponse(invoice.ReferenceNumber));
    }

    public Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default)
    {
        SessionOf(sessionReferenceNumber, accessToken).Open = false;
        return Task.CompletedTask;
    }

    public Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken,
        CancellationToken cancellationToken = default)
    {
        SessionOf(sessionReferenceNumber, accessToken);
        var invoice = _invoices.Find(i => i.SessionReferenceNumber == sessionReferenceNumber && i.ReferenceNumber == invoiceReferenceNumber)
            ?? throw new KsefApiException($"Nieznana faktura {invoiceReferenceNumber} w sesji {sessionReferenceNumber}", HttpStatusCode.NotFound);
        return Task.FromResult(new SessionInvoice(invoice.ReferenceNumber, invoice.KsefNumber, invoice.InvoiceNumber, invoice.InvoiceHash,
            invoice.OfflineMode ? "Offline" : "Online", invoice.AcquisitionDate, invoice.Status));
    }

    public Task<string> GetSessionInvoiceUpoByKsefNumberAsync(string sessionReferenceNumber, string ksefNumber, string accessToken,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Upo(sessionReferenceNumber, accessToken, i => i.KsefNumber == ksefNumber));

    public Task<string> GetSessionInvoiceUpoByReferenceNumberAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Upo(sessionReferenceNumber, accessToken, i => i.ReferenceNumber == invoiceReferenceNumber));

    public Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default)
    {
        var nip = NipOf(accessToken);
        var invoice = _invoices.Find(i => i.KsefNumber == ksefNumber && (i.SellerNip == nip || i.BuyerNip == nip))
            ?? throw new KsefApiException($"Nieznana faktura {ksefNumber}", HttpStatusCode.NotFound);
        return Task.FromResult(invoice.Xml!);
    }

    public Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int? pageOffset = null,
        int? pageSize = null, CancellationToken cancellationToken = default)
    {
        var invoices = Select(filters, NipOf(accessToken));
        var size = pageSize ?? 10;
        var skip = (pageOffset ?? 0) * size;
        var page = invoices.Skip(skip).Take(size).Select(i => new InvoiceSummary(i.KsefNumber!)).ToList();
        return Task.FromResult(new PagedInvoiceResponse(page, invoices.Count > skip + size));
    }

    public Task<OperationResponse> ExportInvoicesAsync(InvoiceExportRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        var invoices = Select(request.Filters, NipOf(accessToken));
        using var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var invoice in invoices)
            {
                using var entry = zip.CreateEntry(invoice.KsefNumber + ".xml").Open();
                entry.Write(Encoding.UTF8.GetBytes(invoice.Xml!));
            }
        }
        var (key, iv) = KeyOf(request.Encryption);
        var referenceNumber = NewReference("EX");
        // Each part is encrypted on its own, so that each can be decrypted as it is downloaded.
        var parts = archive.ToArray().Chunk(ExportPartSize)
            .Select((part, index) => new InvoiceExportPackagePart(index + 1, "GET",
                Serve($"{referenceNumber}/{index + 1}", _cryptography.EncryptBytesWithAES256(part, key, iv))))
            .ToList();
        var last = invoices.LastOrDefault()?.AcquisitionDate;
        // The package is ready when this call returns, so the first GetInvoiceExportStatusAsync
        // already reports status 200; the KSeF service builds the export in the background.
        _exports[referenceNumber] = new InvoiceExportStatusResponse(
            new OperationStatusInfo(200, "Eksport zakończony, paczka gotowa do pobrania"),
            new InvoiceExportPackage(invoices.Count, last, last, parts));
        return Task.FromResult(new OperationResponse(referenceNumber));
    }

    public Task<InvoiceExportStatusResponse> GetInvoiceExportStatusAsync(string referenceNumber, string accessToken, CancellationToken cancellationToken = default)
    {
        NipOf(accessToken);
        return Task.FromResult(_exports.GetValueOrDefault(referenceNumber)
            ?? throw new KsefApiException($"Nieznany eksport {referenceNumber}", HttpStatusCode.NotFound));
    }

    public Task<PagedPermissionsResponse<PersonalPermission>> SearchGrantedPersonalPermissionsAsync(PersonalPermissionsQueryRequest request,
        string accessToken, int? pageOffset = null, int? pageSize = null, CancellationToken cancellationToken = default)
    {
        NipOf(accessToken);
        // The service holds no personal permissions, so every page is empty.
        return Task.FromResult(new PagedPermissionsResponse<PersonalPermission>([], false));
    }

    private static string NewReference(string kind) =>
        $"{DateTime.Now:yyyyMMdd}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(10))}";

    /// <summary>
    /// Authentication, access and refresh tokens are all 64 hex digits with no content, not the
    /// JWTs the KSeF service issues, so nothing can be read from them.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The AES key, decrypted with the service's private key, and the IV of a session or an export.</summary>
    private static (byte[] Key, byte[] Iv) KeyOf(EncryptionInfo encryption) =>
        (ServiceKey.Decrypt(Convert.FromBase64String(encryption.EncryptedSymmetricKey), RSAEncryptionPadding.OaepSHA256),
            Convert.FromBase64String(encryption.InitializationVector));

    private TokenInfo IssueAccessToken(string nip)
    {
        var accessToken = new TokenInfo(NewToken(), DateTimeOffset.Now + AccessTokenLifetime);
        _accessTokens[accessToken.Token] = (nip, accessToken.ValidUntil);
        return accessToken;
    }

    private string NipOf(string accessToken) =>
        _accessTokens.TryGetValue(accessToken ?? "", out var token) && token.ValidUntil > DateTimeOffset.Now
            ? token.Nip
            : throw new KsefApiException("Brak, nieznany lub wygasły token dostępowy", HttpStatusCode.Unauthorized);

    private OnlineSession SessionOf(string sessionReferenceNumber, string accessToken)
    {
        var nip = NipOf(accessToken);
        return _sessions.TryGetValue(sessionReferenceNumber ?? "", out var session) && session.Nip == nip
            ? session
            : throw new KsefApiException($"Nieznana sesja {sessionReferenceNumber}", HttpStatusCode.NotFound);
    }

    /// <summary>The certificate whose key made a valid signature of the document, or null.</summary>
    private static X509Certificate2? SignerOf(XmlDocument document)
    {
        if (document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0] is not XmlElement signature)
            return null;
        var signedXml = new SignedXml(document);
        signedXml.LoadXml(signature);
        var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.OfType<X509Certificate2>()).FirstOrDefault();
        // Only the signature is checked, with the first certificate found in KeyInfo
        // (verifySignatureOnly: true), and not the certificate's chain, issuer or validity dates,
        // which the KSeF service checks before it accepts a sign-in.
        return certificate != null && signedXml.CheckSignature(certificate, verifySignatureOnly: true) ? certificate : null;
    }

    private static bool NamesNip(X509Certificate2 certificate, string nip) =>
        certificate.SubjectName.EnumerateRelativeDistinguishedNames()
            .Where(name => !name.HasMultipleElements)
            .Select(name => name.GetSingleElementType().Value + "=" + name.GetSingleElementValue())
            .Any(name => name == "2.5.4.5=TINPL-" + nip || name == "2.5.4.97=VATPL-" + nip);

    /// <summary>Checks a sent invoice as the service does after accepting it; null when it passes, else why not.</summary>
    private string? Verify(InvoiceRecord invoice, SendInvoiceRequest request, OnlineSession session)
    {
        var encrypted = Convert.FromBase64String(request.EncryptedInvoiceContent);
        if (_cryptography.GetMetaData(encrypted) != new FileMetadata(request.EncryptedInvoiceHash, request.EncryptedInvoiceSize))
            return "Skrót lub rozmiar zaszyfrowanej faktury nie zgadza się z przesłanym plikiem";
        byte[] content;
        try
        {
            content = _cryptography.DecryptBytesWithAES256(encrypted, session.Key, session.Iv);
        }
        catch (CryptographicException)
        {
            return "Nie można odszyfrować faktury kluczem sesji";
        }
        if (_cryptography.GetMetaData(content) != new FileMetadata(request.InvoiceHash, request.InvoiceSize))
            return "Skrót lub rozmiar faktury nie zgadza się z przesłanym plikiem";
        invoice.Xml = Encoding.UTF8.GetString(content);
        XDocument xml;
        try
        {
            xml = XDocument.Parse(invoice.Xml);
        }
        catch (XmlException e)
        {
            return "Faktura nie jest poprawnym dokumentem XML: " + e.Message;
        }
        // Apart from hashes, size, decryption and XML syntax, only the seller's NIP is checked;
        // the invoice is not validated against its XSD schema as the KSeF service validates it.
        if (Find(xml, "Podmiot1", "DaneIdentyfikacyjne", "NIP") != session.Nip)
            return $"Faktura nie wskazuje NIP sprzedawcy {session.Nip} (Podmiot1)";
        invoice.BuyerNip = Find(xml, "Podmiot2", "DaneIdentyfikacyjne", "NIP");
        invoice.InvoiceNumber = Find(xml, "Fa", "P_2");
        invoice.SelfBilling = Find(xml, "Fa", "Adnotacje", "P_17") == "1";
        return null;
    }

    /// <summary>The text of the first element found along the path of local names, each below the one before.</summary>
    private static string? Find(XContainer? node, params string[] path)
    {
        foreach (var name in path)
            node = node?.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        return (node as XElement)?.Value.Trim();
    }

    private List<InvoiceRecord> Select(InvoiceQueryFilters filters, string nip) =>
        _invoices.Where(i => i.KsefNumber != null
                && (filters.SubjectType == InvoiceSubjectType.Subject1 ? i.SellerNip : i.BuyerNip) == nip
                && i.AcquisitionDate >= filters.DateRange.From && i.AcquisitionDate <= filters.DateRange.To
                && (filters.IsSelfInvoicing == null || filters.IsSelfInvoicing == i.SelfBilling))
            .ToList();

    /// <summary>The receipt (UPO) of an accepted invoice of the session.</summary>
    private string Upo(string sessionReferenceNumber, string accessToken, Func<InvoiceRecord, bool> which)
    {
        SessionOf(sessionReferenceNumber, accessToken);
        var invoice = _invoices.Find(i => i.SessionReferenceNumber == sessionReferenceNumber && i.KsefNumber != null && which(i))
            ?? throw new KsefApiException("Brak UPO dla wskazanej faktury", HttpStatusCode.NotFound);
        // The receipt is a plain unsigned XML element, whereas a UPO from the KSeF service is a
        // document signed by the service.
        return new XElement("Potwierdzenie",
            new XElement("NumerReferencyjnySesji", sessionReferenceNumber),
            new XElement("NumerReferencyjnyFaktury", invoice.ReferenceNumber),
            new XElement("NumerKSeFDokumentu", invoice.KsefNumber),
            new XElement("NumerFaktury", invoice.InvoiceNumber),
            new XElement("SkrotDokumentu", invoice.InvoiceHash),
            new XElement("DataPrzyjecia", invoice.AcquisitionDate.ToString("O")),
            new XElement("NipSprzedawcy", invoice.SellerNip)).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Serves an export part over HTTP on a free port of 127.0.0.1 and returns its address.</summary>
    private string Serve(string path, byte[] content)
    {
        if (_listener == null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ServePartsAsync);
        }
        lock (_exportParts)
            _exportParts[path] = content;
        return _listener.Prefixes.First() + path;
    }

    private async Task ServePartsAsync()
    {
        while (true)
        {
            var context = await _listener!.GetContextAsync();
            byte[]? content;
            lock (_exportParts)
                content = _exportParts.GetValueOrDefault(context.Request.Url!.AbsolutePath.TrimStart('/'));
            context.Response.StatusCode = content == null ? 404 : 200;
            if (content != null)
                await context.Response.OutputStream.WriteAsync(content);
            context.Response.Close();
        }
    }
}
