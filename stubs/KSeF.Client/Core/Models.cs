// Stand-in for the KSeF client library (see README): the requests and answers the program
// exchanges with the service, with the members it sets and reads.
using System.Xml.Linq;
using KSeF.Client.Core.Models.Sessions;

namespace KSeF.Client.Core.Models
{
    public record OperationStatusInfo(int Code, string Description);

    public record AuthStatus(OperationStatusInfo Status);

    public record OperationResponse(string ReferenceNumber);
}

namespace KSeF.Client.Core.Models.Authorization
{
    public enum AuthenticationTokenContextIdentifierType { Nip }

    public enum AuthenticationTokenSubjectIdentifierTypeEnum { CertificateSubject }

    public record AuthenticationTokenRequest(string Challenge, AuthenticationTokenContextIdentifierType ContextIdentifierType,
        string ContextIdentifierValue, AuthenticationTokenSubjectIdentifierTypeEnum SubjectIdentifierType);

    public static class AuthenticationTokenRequestSerializer
    {
        private static readonly XNamespace Namespace = "http://ksef.mf.gov.pl/auth/token/2.0";

        public static string SerializeToXmlString(AuthenticationTokenRequest request)
        {
            var subjectType = request.SubjectIdentifierType.ToString();
            return new XElement(Namespace + "AuthTokenRequest",
                new XElement(Namespace + "Challenge", request.Challenge),
                new XElement(Namespace + "ContextIdentifier",
                    new XElement(Namespace + request.ContextIdentifierType.ToString(), request.ContextIdentifierValue)),
                new XElement(Namespace + "SubjectIdentifierType", char.ToLowerInvariant(subjectType[0]) + subjectType[1..]))
                .ToString(SaveOptions.DisableFormatting);
        }
    }

    public record AuthenticationChallengeResponse(string Challenge);

    public record OperationToken(string Token);

    public record SignatureResponse(string ReferenceNumber, OperationToken AuthenticationToken);

    public record TokenInfo(string Token, DateTimeOffset ValidUntil);

    public record AuthenticationOperationStatusResponse(TokenInfo AccessToken, TokenInfo RefreshToken);

    public record RefreshTokenResponse(TokenInfo AccessToken);
}

namespace KSeF.Client.Core.Models.Invoices
{
    public enum DateType { Invoicing }

    public enum InvoiceSubjectType { Subject1, Subject2 }

    public class DateRange
    {
        public DateTimeOffset From { get; set; }
        public DateTimeOffset To { get; set; }
        public DateType DateType { get; set; }
    }

    public class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; } = new();
        public bool? IsSelfInvoicing { get; set; }
    }

    public class InvoiceExportRequest
    {
        public EncryptionInfo Encryption { get; set; } = new("", "");
        public InvoiceQueryFilters Filters { get; set; } = new();
    }

    public record InvoiceExportPackagePart(int OrdinalNumber, string Method, string Url);

    public record InvoiceExportPackage(int InvoiceCount, DateTimeOffset? LastInvoicingDate, DateTimeOffset? LastPermanentStorageDate,
        List<InvoiceExportPackagePart> Parts);

    public record InvoiceExportStatusResponse(OperationStatusInfo Status, InvoiceExportPackage Package);

    public record InvoiceSummary(string KsefNumber);

    public record PagedInvoiceResponse(List<InvoiceSummary> Invoices, bool HasMore);
}

namespace KSeF.Client.Core.Models.Permissions
{
    public record PersonalPermission;
}

namespace KSeF.Client.Core.Models.Permissions.Person
{
    public enum PersonPermissionState { Inactive }

    public class PersonalPermissionsQueryRequest
    {
        public PersonPermissionState? PermissionState { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Permissions.Search
{
    public record PagedPermissionsResponse<T>(List<T> Permissions, bool HasMore);
}

namespace KSeF.Client.Core.Models.QRCode
{
    public enum QRCodeContextIdentifierType { Nip }
}

namespace KSeF.Client.Core.Models.Sessions
{
    public record EncryptionInfo(string EncryptedSymmetricKey, string InitializationVector);

    public record EncryptionData(byte[] CipherKey, byte[] CipherIv, EncryptionInfo EncryptionInfo);

    public record FileMetadata(string HashSHA, long FileSize);

    public record FormCode(string SystemCode, string SchemaVersion, string Value);

    public record SendInvoiceRequest(string InvoiceHash, long InvoiceSize, string EncryptedInvoiceHash, long EncryptedInvoiceSize,
        string EncryptedInvoiceContent, bool OfflineMode);

    public record SessionInvoice(string ReferenceNumber, string? KsefNumber, string? InvoiceNumber, string InvoiceHash,
        string InvoicingMode, DateTimeOffset AcquisitionDate, OperationStatusInfo Status);
}

namespace KSeF.Client.Core.Models.Sessions.OnlineSession
{
    public record OpenOnlineSessionRequest(FormCode FormCode, EncryptionInfo Encryption);

    public record OpenOnlineSessionResponse(string ReferenceNumber);

    public record SendInvoiceResponse(string ReferenceNumber);
}
