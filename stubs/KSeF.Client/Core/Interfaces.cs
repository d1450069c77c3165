// Stand-in for the KSeF client library (see README): the interfaces the program calls.
using System.Security.Cryptography.X509Certificates;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Permissions;
using KSeF.Client.Core.Models.Permissions.Person;
using KSeF.Client.Core.Models.Permissions.Search;
using KSeF.Client.Core.Models.QRCode;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;

namespace KSeF.Client.Core.Interfaces
{
    public interface IVerificationLinkService
    {
        string BuildInvoiceVerificationUrl(string nip, DateTime issueDate, string invoiceHash);

        string BuildCertificateVerificationUrl(string sellerNip, QRCodeContextIdentifierType contextType, string contextValue,
            string certificateSerial, string invoiceHash, X509Certificate2 certificate);
    }
}

namespace KSeF.Client.Core.Interfaces.Services
{
    public interface ICryptographyService
    {
        EncryptionData GetEncryptionData();

        FileMetadata GetMetaData(byte[] file);

        byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv);

        byte[] DecryptBytesWithAES256(byte[] content, byte[] key, byte[] iv);
    }
}

namespace KSeF.Client.Core.Interfaces.Clients
{
    public interface IKSeFClient
    {
        Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default);

        Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, CancellationToken cancellationToken = default);

        Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default);

        Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default);

        Task<RefreshTokenResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default);

        Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default);

        Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken,
            CancellationToken cancellationToken = default);

        Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);

        Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken,
            CancellationToken cancellationToken = default);

        Task<string> GetSessionInvoiceUpoByKsefNumberAsync(string sessionReferenceNumber, string ksefNumber, string accessToken,
            CancellationToken cancellationToken = default);

        Task<string> GetSessionInvoiceUpoByReferenceNumberAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken,
            CancellationToken cancellationToken = default);

        Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default);

        Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int? pageOffset = null,
            int? pageSize = null, CancellationToken cancellationToken = default);

        Task<OperationResponse> ExportInvoicesAsync(InvoiceExportRequest request, string accessToken, CancellationToken cancellationToken = default);

        Task<InvoiceExportStatusResponse> GetInvoiceExportStatusAsync(string referenceNumber, string accessToken, CancellationToken cancellationToken = default);

        Task<PagedPermissionsResponse<PersonalPermission>> SearchGrantedPersonalPermissionsAsync(PersonalPermissionsQueryRequest request,
            string accessToken, int? pageOffset = null, int? pageSize = null, CancellationToken cancellationToken = default);
    }
}
