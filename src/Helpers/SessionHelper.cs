/*
 * Opens an online session: gets encryption data from the cryptography service, builds an
 * open-session request with the form code and the encrypted symmetric key and initialization
 * vector, and sends it with the access token held in the shared ClientStatus. The encryption data
 * and the response both go into ClientStatus for later calls, and any failure is logged, printed
 * and reported as false rather than thrown.
 */
using System;
using System.Threading.Tasks;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models.Sessions;
using Serilog;

namespace KSeFConsole.Helpers
{
    public static class SessionHelper
    {
        public static async Task<bool> OpenSession(ICryptographyService cryptographyService, IKSeFClient ksefClient)
        {
            var encryptionData = cryptographyService.GetEncryptionData();

            // Stored before the request is sent, so it stays in ClientStatus even when opening the
            // session fails.
            ClientStatus.EncryptionData = encryptionData;

            // otwarcie sesji interaktywnej
            Log.Information("Otwieranie sesji online...");
            var openSessionRequest = OpenOnlineSessionRequestBuilder
                .Create()
                .WithFormCode(systemCode: "FA (3)",
                                    schemaVersion: "1-0E",
                                    value: "FA")
                .WithEncryption(
                    encryptedSymmetricKey: encryptionData.EncryptionInfo.EncryptedSymmetricKey,
                    initializationVector: encryptionData.EncryptionInfo.InitializationVector)
                .Build();

            try
            {
                // ClientStatus.AccessToken must already be set before this call.
                ClientStatus.OpenOnlineSessionResponse = await ksefClient.OpenOnlineSessionAsync(openSessionRequest, ClientStatus.AccessToken);
                Log.Information("Otwarta sesja online: {referenceNumber}", ClientStatus.OpenOnlineSessionResponse.ReferenceNumber);
            }
            catch (KsefApiException apiException)
            {
                // API errors also carry a status code; this catch must come before the general
                // one.
                Log.Error("Błąd przy otwieraniu sesji interaktywnej: {statusCode}: {message}", apiException.StatusCode, apiException.Message);
                Console.WriteLine($"Błąd przy otwieraniu sesji interaktywnej: {apiException.StatusCode}: {apiException.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Nieoczekiwany błąd przy otwieraniu sesji interaktywnej: {message}", ex.Message);
                Console.WriteLine($"Nieoczekiwany błąd przy otwieraniu sesji interaktywnej: {ex.Message}");
                return false;
            }

            return true;
        }
    }
}
