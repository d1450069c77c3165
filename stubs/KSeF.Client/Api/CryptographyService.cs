// Stand-in for the KSeF client library (see README): the symmetric keys and hashes of a session
// or an export; the key goes to the stand-in service encrypted under its public key.
using System.Security.Cryptography;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models.Sessions;

namespace KSeF.Client.Api.Services;

public class CryptographyService : ICryptographyService
{
    public EncryptionData GetEncryptionData()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(16);
        var encryptedKey = KSeFClient.ServiceKey.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        return new EncryptionData(key, iv, new EncryptionInfo(Convert.ToBase64String(encryptedKey), Convert.ToBase64String(iv)));
    }

    public FileMetadata GetMetaData(byte[] file) => new(Convert.ToBase64String(SHA256.HashData(file)), file.Length);

    public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(content, iv);
    }

    public byte[] DecryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(content, iv);
    }
}
