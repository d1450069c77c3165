// Stand-in for the KSeF client library (see README): builds the offline QR verification links,
// the certificate link signed with the certificate's private key.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using KSeF.Client.Core.Interfaces;
using KSeF.Client.Core.Models.QRCode;
using KSeF.Client.DI;

namespace KSeF.Client.Api.Services;

public class VerificationLinkService(KSeFClientOptions options) : IVerificationLinkService
{
    public string BuildInvoiceVerificationUrl(string nip, DateTime issueDate, string invoiceHash) =>
        $"{options.BaseQRUrl}/invoice/{nip}/{issueDate:dd-MM-yyyy}/{Base64Url.EncodeToString(Convert.FromBase64String(invoiceHash))}";

    public string BuildCertificateVerificationUrl(string sellerNip, QRCodeContextIdentifierType contextType, string contextValue,
        string certificateSerial, string invoiceHash, X509Certificate2 certificate)
    {
        var url = $"{options.BaseQRUrl}/certificate/{contextType}/{contextValue}/{sellerNip}/{certificateSerial}/" +
                  Base64Url.EncodeToString(Convert.FromBase64String(invoiceHash));
        var signed = Encoding.UTF8.GetBytes(url.Replace("https://", ""));
        using var rsa = certificate.GetRSAPrivateKey();
        using var ecdsa = rsa == null ? certificate.GetECDsaPrivateKey() : null;
        var signature = rsa != null
            ? rsa.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
            : ecdsa!.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{url}/{Base64Url.EncodeToString(signature)}";
    }
}
