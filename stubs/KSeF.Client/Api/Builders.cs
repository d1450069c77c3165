// Stand-in for the KSeF client library (see README): the builders of the requests the program
// sends.
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;

namespace KSeF.Client.Api.Builders.Auth
{
    public class AuthTokenRequestBuilder
    {
        private string _challenge = "";
        private AuthenticationTokenContextIdentifierType _contextType;
        private string _contextValue = "";
        private AuthenticationTokenSubjectIdentifierTypeEnum _subjectType;

        public static AuthTokenRequestBuilder Create() => new();

        public AuthTokenRequestBuilder WithChallenge(string challenge)
        {
            _challenge = challenge;
            return this;
        }

        public AuthTokenRequestBuilder WithContext(AuthenticationTokenContextIdentifierType type, string value)
        {
            _contextType = type;
            _contextValue = value;
            return this;
        }

        public AuthTokenRequestBuilder WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum type)
        {
            _subjectType = type;
            return this;
        }

        public AuthenticationTokenRequest Build() => new(_challenge, _contextType, _contextValue, _subjectType);
    }
}

namespace KSeF.Client.Api.Builders.Online
{
    public class OpenOnlineSessionRequestBuilder
    {
        private FormCode _formCode = new("", "", "");
        private EncryptionInfo _encryption = new("", "");

        public static OpenOnlineSessionRequestBuilder Create() => new();

        public OpenOnlineSessionRequestBuilder WithFormCode(string systemCode, string schemaVersion, string value)
        {
            _formCode = new FormCode(systemCode, schemaVersion, value);
            return this;
        }

        public OpenOnlineSessionRequestBuilder WithEncryption(string encryptedSymmetricKey, string initializationVector)
        {
            _encryption = new EncryptionInfo(encryptedSymmetricKey, initializationVector);
            return this;
        }

        public OpenOnlineSessionRequest Build() => new(_formCode, _encryption);
    }

    public class SendInvoiceOnlineSessionRequestBuilder
    {
        private string _invoiceHash = "";
        private long _invoiceSize;
        private string _encryptedHash = "";
        private long _encryptedSize;
        private string _encryptedContent = "";
        private bool _offlineMode;

        public static SendInvoiceOnlineSessionRequestBuilder Create() => new();

        public SendInvoiceOnlineSessionRequestBuilder WithInvoiceHash(string hash, long size)
        {
            (_invoiceHash, _invoiceSize) = (hash, size);
            return this;
        }

        public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentHash(string hash, long size)
        {
            (_encryptedHash, _encryptedSize) = (hash, size);
            return this;
        }

        public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentContent(string base64Content)
        {
            _encryptedContent = base64Content;
            return this;
        }

        public SendInvoiceOnlineSessionRequestBuilder WithOfflineMode(bool offlineMode)
        {
            _offlineMode = offlineMode;
            return this;
        }

        public SendInvoiceRequest Build() =>
            new(_invoiceHash, _invoiceSize, _encryptedHash, _encryptedSize, _encryptedContent, _offlineMode);
    }
}
