/*
 * Runs the console's KSeF commands. Each public Func property is a System.CommandLine handler that
 * reads and checks its options, then calls a private async method that works through the injected
 * IKSeFClient and returns 0 on success or 1 on failure. The handlers share login state through
 * ClientStatus. LoginAsync stores the access and refresh tokens with their expiry. Most
 * token-using methods refuse to run without an access token and refresh it first once its expiry
 * has passed. SendInvoiceAsync opens an online session there when none exists, and EndSession
 * closes it later; results go to standard output and details to the Serilog logger.
 */
using Microsoft.Extensions.DependencyInjection;
using System.CommandLine;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using KSeF.Client.Api.Builders.Auth;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Permissions.Person;
using KSeF.Client.Core.Models.Permissions.Search;
using KSeF.Client.Core.Models.QRCode;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeF.Client.Core.Models.Sessions;
using KSeFConsole.Helpers;
using Serilog;
using Serilog.Events;
using KSeF.Client.Core.Models.Permissions;

namespace KSeFConsole.Commands;

public partial class CommandActions
{
    /// <summary>
    /// The three services are injected once and kept for the object's life. _ksefClient carries the
    /// KSeF API calls, _cryptographyService does hashing and AES work, and _verificationLinkService
    /// builds the QR verification URLs. Export package parts are fetched with plain HttpClient, not
    /// through _ksefClient.
    /// </summary>
    private readonly IKSeFClient _ksefClient;
    private readonly ICryptographyService _cryptographyService;
    private readonly IVerificationLinkService _verificationLinkService;
    /// <summary>
    /// Konstruktor klasy <see cref="CommandActions"/>.
    /// </summary>
    /// <param name="ksefClient">
    /// Klient KSeF wykorzystywany do wysyłania i pobierania faktur.
    /// </param>
    public CommandActions(IKSeFClient ksefClient, ICryptographyService cryptographyService, IVerificationLinkService verificationLinkService)
    {
        _ksefClient = ksefClient;
        _cryptographyService = cryptographyService;
        _verificationLinkService = verificationLinkService;
    }
    
    /// <summary>
    /// Closes the online session recorded in ClientStatus. With no session recorded it returns
    /// without any call. The access token is used as stored, with no expiry check or refresh first.
    /// ClientStatus.OpenOnlineSessionResponse keeps its value after the call.
    /// </summary>
    public async Task EndSession()
    {
        if (ClientStatus.OpenOnlineSessionResponse == null) return;
        Log.Information("Closing online session with reference number {ReferenceNumber}", ClientStatus.OpenOnlineSessionResponse.ReferenceNumber);
        try
        {
            await _ksefClient.CloseOnlineSessionAsync(
                ClientStatus.OpenOnlineSessionResponse.ReferenceNumber,
                ClientStatus.AccessToken);
        }
        catch (Exception e)
        {
            // Any failure of the close call is logged with its message only and swallowed, so
            // callers of EndSession never see an exception from it.
            Log.Error("Error closing online session: {Message}", e.Message);
        }
    }

    #region BatchDownloadInvoice
            /// <summary>
            /// Handler for the batch export command. A malformed end date returns 1 before any
            /// network call, and an empty or missing end date leaves dateTo null, which later means
            /// "up to now".
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> BatchDownloadInvoiceAction => async (parseResult, cancellationToken) =>
            {
                // The cancellationToken supplied by System.CommandLine is passed down with no fixed
                // limit of its own, so the export can take the five minutes that its wait allows.
                // The date option is read as a DateTime, so System.CommandLine parses it. dateTo
                // is read as a string and parsed here with the current culture.
                var dateValue = parseResult.GetValue<DateTime>("date");
                var dateToValue = parseResult.GetValue<string?>("dateTo");
                DateTime? dateTo = null;
                if (!string.IsNullOrEmpty(dateToValue))
                {
                    // TryParse uses the current culture, so the same text can be accepted or
                    // rejected depending on the machine's regional settings.
                    if (!DateTime.TryParse(dateToValue, out var parsedDateTo))
                    {
                        Console.WriteLine("Niepoprawny format daty: " + dateToValue);
                        return 1;
                    }
                    dateTo = parsedDateTo;
                }
                // With -v the parsed command line is echoed to the console before the work starts.
                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());
                return await BatchDownloadInvoiceAsync(dateValue, dateTo, cancellationToken);
            };

            
            /// <summary>
            /// Exports invoices in bulk. It checks for a token and refreshes it if expired. It then
            /// asks KSeF to export Subject2 invoices by invoicing date, encrypted with a fresh key,
            /// and polls the export status. When the export is ready it downloads and decrypts
            /// every package part into one in-memory archive and writes that archive to a temporary
            /// ZIP file. The file's path is the command's output.
            /// </summary>
            private async Task<int> BatchDownloadInvoiceAsync(DateTime dateTime, DateTime? dateTo, CancellationToken cancellationToken)
            {
                if (string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępowego. Wykonaj najpierw logowanie.");
                    Log.Error("Brak tokenu dostępowego. Wykonaj najpierw logowanie.");
                    return 1;
                }

                // A null expiry skips the refresh entirely. RefreshAccessTokenAsync is not wrapped
                // in a try, so a refresh failure propagates out of the handler.
                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken,
                        cancellationToken);
                    // The new token and its expiry are written back to ClientStatus so later
                    // commands in the same process reuse them. ClientStatus.RefreshToken itself is
                    // left unchanged.
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }
            
                // Zakodowanie danych
                var encryptionData = _cryptographyService.GetEncryptionData();
                
                // Tworzenie zapytania o faktury
                InvoiceQueryFilters invoiceQueryFilters = new()
                {
                    DateRange = new DateRange
                    {
                        From = dateTime,
                        To = dateTo.HasValue ? new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day, 23, 59, 59) : DateTime.Now,
                        DateType = DateType.Invoicing
                    },
                    SubjectType = InvoiceSubjectType.Subject2
                };
                
                // Tworzenie żądania eksportu faktur
                InvoiceExportRequest invoiceExportRequest = new()
                {
                    Encryption = encryptionData.EncryptionInfo,
                    Filters = invoiceQueryFilters,
                };
                // The same encryptionData object must survive until the parts are decrypted. Its
                // EncryptionInfo goes out with the export request, and its CipherKey and CipherIv
                // decrypt the downloaded parts. The range end is cut to 23:59:59 of the dateTo
                // day, so an end value of 10:30 on some day still includes that whole day; without
                // dateTo the end is the current local time.
                Log.Information("Utworzono filtry zapytania o faktury: {@invoiceQueryFilters}", invoiceQueryFilters);
                
                // Wysyłanie zapytania o eksport faktur
                var invoiceExportResponse = await _ksefClient.ExportInvoicesAsync(
                    invoiceExportRequest,
                    ClientStatus.AccessToken,
                    cancellationToken);

                // Elapsed time is measured in UTC from the moment the export request has returned,
                // so the five minutes cover only the polling.
                DateTime startTime = DateTime.UtcNow;
                TimeSpan timeout = TimeSpan.FromMinutes(5); // maksymalny czas oczekiwania na zakończenie eksportu

                InvoiceExportStatusResponse exportStatus;

                // Ignoring request latency, five seconds pass per round and the loop stops once
                // 300 seconds have elapsed, so there are at most 60 status polls. Code 100 means
                // keep waiting; any other code ends the loop.
                do
                {
                    exportStatus = await _ksefClient.GetInvoiceExportStatusAsync(
                        invoiceExportResponse.ReferenceNumber,
                        ClientStatus.AccessToken,
                        cancellationToken);
                    // This line uses string interpolation, not a Serilog template. The elapsed
                    // TimeSpan is formatted as minutes and seconds with an escaped colon, e.g.
                    // 02:35 after two and a half minutes.
                    Log.Information($"Status: {exportStatus.Status.Code} - {exportStatus.Status.Description} | upłynęło: {DateTime.UtcNow - startTime:mm\\:ss}");
                    
                    // Every non-200 status waits five seconds before the loop condition is
                    // checked. A terminal error code therefore still waits once before the method
                    // reports it.
                    if (exportStatus.Status.Code != 200)
                        await Task.Delay(TimeSpan.FromSeconds(5));
                }
                while (exportStatus.Status.Code == 100 && DateTime.UtcNow - startTime < timeout);
                // A timeout at code 100 or an error code prints the status and leaves no package to read.
                if (exportStatus.Status.Code != 200)
                {
                    // The code and description are printed so the caller sees why no file path
                    // follows.
                    Console.WriteLine($"{exportStatus.Status.Code}, Opis: {exportStatus.Status.Description}");
                    return 1;
                }
                // Package is read only after code 200, when the export is finished; before that
                // the method never touches it.
                Log.Information("Informacje o eksporcie: Ilość faktur: {invoiceCount}, Ostatnia data fakturowania w paczce: {lastInvoicing}, Data trwałego przechowywania ostatniej faktury w paczce: {LastPermanentStorageDate}",
                    exportStatus.Package.InvoiceCount,
                    exportStatus.Package.LastInvoicingDate,
                    exportStatus.Package.LastPermanentStorageDate);
                Log.Information("Rozpoczęcie pobierania faktur: {Time}", DateTime.UtcNow);
                // Passing null as the factory makes DownloadPackagePartAsync create a new
                // HttpClient for each part. The whole decrypted archive is held in memory before
                // it reaches disk.
                using var decryptedArchiveStream = await DownloadAndDecryptPackagePartsAsync(exportStatus.Package.Parts,
                    encryptionData,
                    _cryptographyService,
                    null,
                    cancellationToken).ConfigureAwait(false);
                Log.Information("Zakończono pobieranie faktur: {Time}, rozmiar: {Size} bytes", DateTime.UtcNow, decryptedArchiveStream.Length);
                // GetRandomFileName plus .zip gives a new name in the user's temp folder on each
                // run, and this method does not delete the file afterwards.
                var tempZipPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
                await using var file = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write);
                // MemoryStream.WriteTo copies the whole buffer regardless of Position, so the
                // rewind done by the download helper does not matter here.
                decryptedArchiveStream.WriteTo(file);
                // The file is complete on disk before its path is printed.
                file.Flush();
                // The bare path is the only thing printed on success, which lets a calling script
                // read it directly.
                Console.WriteLine(tempZipPath);
                Log.Information("Zapisano tymczasowy plik ZIP: {TempPath}", tempZipPath);

                return 0;
            }
            
            /// <summary>
            /// Pobiera partycjonowany pakiet faktur (InvoiceExportPackagePart) z przygotowanych URL-i,
            /// deszyfruje każdą część i zwraca zdekryptowany MemoryStream.
            /// </summary>
            /// <param name="parts">Kolekcja części pakietu (URL, metoda, nagłówki, numer porządkowy).</param>
            /// <param name="encryptionData">Dane szyfrowania (CipherKey/CipherIv + InitializationVector).</param>
            /// <param name="crypto">Serwis deszyfrujący AES.</param>
            /// <param name="httpClientFactory">Opcjonalna fabryka HttpClient.</param>
            /// <param name="cancellationToken">Token anulowania.</param>
            /// <returns>MemoryStream ze zdekryptowaną zawartością archiwum.</returns>
            public static async Task<MemoryStream> DownloadAndDecryptPackagePartsAsync(
                IEnumerable<InvoiceExportPackagePart> parts,
                EncryptionData encryptionData,
                ICryptographyService crypto,
                Func<HttpClient>? httpClientFactory = null,
                CancellationToken cancellationToken = default)
            {
                // The guards throw before any download starts, so a null argument never leaves a
                // half-built stream.
                ArgumentNullException.ThrowIfNull(parts);
                ArgumentNullException.ThrowIfNull(encryptionData);
                ArgumentNullException.ThrowIfNull(crypto);

                // Stream wynikowy po pełnej dekrypcji
                var decryptedStream = new MemoryStream();
                try
                {
                    // Ordering by OrdinalNumber makes the result independent of the order the
                    // server lists parts in: parts listed as 2, 1, 3 are fetched and appended as
                    // 1, 2, 3. Each part is downloaded and decrypted on its own with the same key
                    // and IV, one at a time, and the plaintexts are concatenated.
                    foreach (var part in parts.OrderBy(p => p.OrdinalNumber))
                    {
                        var encryptedBytes = await DownloadPackagePartAsync(part, httpClientFactory, cancellationToken).ConfigureAwait(false);
                        var decryptedBytes = crypto.DecryptBytesWithAES256(encryptedBytes, encryptionData.CipherKey, encryptionData.CipherIv);
                        await decryptedStream.WriteAsync(decryptedBytes, cancellationToken).ConfigureAwait(false);
                    }

                    // The rewind lets a caller read the archive from its start, for example with
                    // ZipArchive or UnzipAsync.
                    decryptedStream.Position = 0;

                    return decryptedStream;
                }
                catch
                {
                    // On any failure, including cancellation, the half-filled stream is disposed
                    // because no caller will receive it. A bare throw keeps the original exception
                    // and stack.
                    decryptedStream.Dispose();
                    throw;
                }
            }
            
            /// <summary>
            /// Fetches one package part as raw bytes. The part must carry a URL. Method defaults to
            /// GET when null, and a non-success HTTP status becomes an exception.
            /// </summary>
            private static async Task<byte[]> DownloadPackagePartAsync(
                InvoiceExportPackagePart part,
                Func<HttpClient>? httpClientFactory = null,
                CancellationToken cancellationToken = default)
            {
                if (string.IsNullOrWhiteSpace(part.Url))
                    throw new InvalidOperationException($"Brak URL dla części paczki {part.OrdinalNumber}.");

                // The client is disposed by using after the request, whether it came from the
                // factory or was created here. A factory must therefore return a client the caller
                // no longer needs afterwards.
                using var httpClient = httpClientFactory?.Invoke() ?? new HttpClient();

                using var request = new HttpRequestMessage(new HttpMethod(part.Method ?? HttpMethod.Get.Method), part.Url);

                // ResponseContentRead buffers the full body before SendAsync returns, so the next
                // read works on memory.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
                // EnsureSuccessStatusCode throws HttpRequestException for codes outside 200–299.
                // That exception reaches DownloadAndDecryptPackagePartsAsync's catch, which
                // disposes its stream and rethrows.
                response.EnsureSuccessStatusCode();

                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                return bytes;
            }
            
            /// <summary>
            /// Rozpakowuje archiwum ZIP z tablicy bajtów do słownika (nazwa pliku -> zawartość tekstowa).
            /// </summary>
            /// <param name="zipBytes">ZIP jako tablica bajtów.</param>
            /// <param name="cancellationToken">Token anulowania.</param>
            /// <returns>Słownik: nazwa pliku (case-insensitive) -> zawartość tekstowa (UTF-8).</returns>
            public static async Task<Dictionary<string, string>> UnzipAsync(byte[] zipBytes, CancellationToken cancellationToken = default)
            {
                // Null is rejected here before a MemoryStream is wrapped around the array.
                ArgumentNullException.ThrowIfNull(zipBytes);

                // The wrapper stream is disposed only after the awaited overload has finished
                // reading every entry.
                using var stream = new MemoryStream(zipBytes);
                return await UnzipAsync(stream, cancellationToken).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Rozpakowuje archiwum ZIP ze strumienia do słownika (nazwa pliku -> zawartość tekstowa).
            /// </summary>
            /// <param name="zipStream">Strumień z danymi ZIP.</param>
            /// <param name="cancellationToken">Token anulowania.</param>
            /// <returns>Słownik: nazwa pliku (case-insensitive) -> zawartość tekstowa (UTF-8).</returns>
            public static async Task<Dictionary<string, string>> UnzipAsync(
                Stream zipStream,
                CancellationToken cancellationToken = default)
            {
                // Reads every file entry of a ZIP as text. Each entry's name without its folder
                // path becomes the key.
                ArgumentNullException.ThrowIfNull(zipStream);

                // Keys compare without regard to case. Together with the use of entry.Name,
                // entries "a/x.xml" and "b/X.XML" collapse to one key, and the content read later
                // overwrites the earlier one.
                var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // leaveOpen true keeps the caller's stream open after the archive is disposed, so
                // the caller still owns it.
                using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);

                foreach (var entry in archive.Entries)
                {
                    // Directory entries have a full name ending in a slash and therefore an empty
                    // Name, so they are skipped here.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                        continue;

                    using var entryStream = entry.Open();
                    // Text is read as UTF-8 unless a byte order mark names another encoding.
                    using var reader = new StreamReader(entryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    var content = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);

                    files[entry.Name] = content;
                }

                return files;
            }
            #endregion

            #region InvoiceAction
            /// <summary>
            /// The token passed in by System.CommandLine is not used. The KSeF calls below get a
            /// token from a local source that cancels 20 seconds after the handler starts.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> InvoiceAction => async (parseResult, cancellationToken) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                CancellationToken cancellationtoken = cts.Token;
                // The xml option is expected to hold the invoice XML as Base64 text, which
                // SendInvoiceAsync decodes. A missing option becomes an empty string and is
                // rejected.
                var invoiceXml = parseResult.GetValue<string?>("xml") ?? "";
                if(string.IsNullOrEmpty(invoiceXml))
                {
                    Console.WriteLine("Brak XML faktury. Podaj poprawny XML.");
                    return 1;
                }
                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());
                return await SendInvoiceAsync(invoiceXml, cancellationtoken);
            };

            /// <summary>
            /// Sends one invoice in the online session. It checks and refreshes the access token,
            /// opens a session if none is recorded, and decodes the Base64 XML. It then picks
            /// online or offline mode from the P_1 date and encrypts the XML with the session key
            /// from ClientStatus. Hashes of the plain and encrypted bytes are sent along with the
            /// encrypted content.
            /// </summary>
            private async Task<int> SendInvoiceAsync(string xml, CancellationToken cancellationToken)
            {
                // The logged length is that of the Base64 text, about four thirds of the decoded
                // size, e.g. 400 characters for 300 bytes of XML.
                Log.Information("{command}, {xmlLength} bytes", nameof(SendInvoiceAsync), xml.Length);
                if(string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępu. Wykonaj najpierw logowanie.");
                    return 1;
                }

                // The access token is refreshed before the session check, so OpenSession runs with
                // a valid token.
                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        cancellationToken);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }

                // An open session recorded in ClientStatus is reused for later invoices. Only when
                // none is recorded is a new one opened, and a false result from OpenSession
                // returns 1 before any decoding.
                if (ClientStatus.OpenOnlineSessionResponse == null)
                {
                    bool sessionOpened = await SessionHelper.OpenSession(_cryptographyService, _ksefClient);
                    if (!sessionOpened) return 1;
                }

                #region Przygotowanie faktury

                // 1) KOD ŹRÓDŁOWY FAKTURY - xmlBytes
                var fa = Encoding.UTF8.GetString(Convert.FromBase64String(xml));
                // The regex takes the first <P_1> element whose text is three hyphen-separated
                // digit groups. If there is no such element, offlineMode stays true and the
                // invoice is sent in offline mode.
                var dateMatch = P1Regex().Match(fa);
                var offlineMode = true;
                
                if (dateMatch.Success)
                {
                    // DateTime.Parse reads the matched text with the current culture and throws on
                    // a value it cannot read, such as a month of 13; that exception is not caught.
                    // The .Date calls drop the time, so offline mode is chosen whenever the
                    // invoice date differs from today's local date, earlier or later.
                    var invoiceDate = DateTime.Parse(dateMatch.Groups[1].Value).Date;
                    var now = DateTime.Now.Date;
                    offlineMode = invoiceDate != now;
                }else{
                    Log.Warning("Nie można określić daty wystawienia faktury. Domyślnie ustawiono tryb offline.");
                }

                // The hashed and encrypted bytes are the UTF-8 encoding of the decoded text. For
                // valid UTF-8 input they equal the decoded Base64 bytes; invalid sequences would
                // already have been replaced during GetString.
                var xmlBytes = Encoding.UTF8.GetBytes(fa);

                // The hash and size are taken from the plain XML. The same pair of values for the
                // encrypted bytes follows after encryption, and the request carries both pairs.
                // The key and IV come from ClientStatus.EncryptionData, which must be set by this
                // point.
                var invoiceSha = _cryptographyService.GetMetaData(xmlBytes);

                // 2) PRZYGOTOWANIE PLIKU INVOICE DO WYSYŁKI - encryptedXmlBytes
                var encryptedXmlBytes = _cryptographyService.EncryptBytesWithAES256(
                    xmlBytes,
                    ClientStatus.EncryptionData.CipherKey,
                    ClientStatus.EncryptionData.CipherIv);
                
                var invoiceEncryptionSHA = _cryptographyService.GetMetaData(encryptedXmlBytes);

                // The encrypted document is sent as Base64 text, and offlineMode from the P_1
                // check sets the request's offline flag.
                var req = SendInvoiceOnlineSessionRequestBuilder.Create()
                    .WithInvoiceHash(invoiceSha.HashSHA, invoiceSha.FileSize)
                    .WithEncryptedDocumentHash(invoiceEncryptionSHA.HashSHA, invoiceEncryptionSHA.FileSize)
                    .WithEncryptedDocumentContent(Convert.ToBase64String(encryptedXmlBytes))
                    .WithOfflineMode(offlineMode)
                    .Build();

                try
                {
                    Log.Information("Wysyłanie faktury do KSeF...");
                    // The session reference comes from ClientStatus, so the invoice goes into
                    // whichever session the process currently holds.
                    var invoiceResponse = await _ksefClient.SendOnlineSessionInvoiceAsync(
                        req,
                        ClientStatus.OpenOnlineSessionResponse.ReferenceNumber,
                        ClientStatus.AccessToken,
                        cancellationToken);
                    
                    Log.Information("200: {referenceNumber} {invoiceReferenceNumber}", ClientStatus.OpenOnlineSessionResponse.ReferenceNumber, invoiceResponse.ReferenceNumber);
                    // Output format for callers: "200: " followed by the session reference number,
                    // a space and the invoice reference number.
                    Console.WriteLine("200: " + ClientStatus.OpenOnlineSessionResponse.ReferenceNumber + " " + invoiceResponse.ReferenceNumber);
                }
                catch (Exception e)
                {
                    Log.Error("Błąd podczas wysyłania faktury do KSeF: {Message}", e.Message);
                    // The "500:" prefix is set locally for any exception and is not a status code
                    // returned by the server.
                    Console.WriteLine("500: Błąd podczas wysyłania faktury do KSeF: " + e.Message);
                    return 1;
                }

                #endregion

                return 0;
            }
            /// <summary>
            /// Match takes only the first occurrence. The tags must be written exactly as
            /// &lt;P_1&gt; and &lt;/P_1&gt;, with no attributes or spaces, and the groups may have
            /// any digit count, e.g. 1-2-3. Such text then reaches DateTime.Parse unchanged.
            /// </summary>
            [GeneratedRegex(@"<P_1>(\d+-\d+-\d+)<\/P_1>")]
            private static partial Regex P1Regex();
            #endregion

            #region InvoiceDownloadAction
            /// <summary>
            /// A missing referenceNumber option becomes an empty string, which DownloadInvoiceAsync
            /// rejects after its token check. The GetInvoiceAsync call runs under a 20-second
            /// token.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> DownloadInvoiceAction => async (parseResult, cancellationToken) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                CancellationToken cancellationtoken = cts.Token;
                var referenceNumber = parseResult.GetValue<string?>("referenceNumber") ?? "";
                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());
                return await DownloadInvoiceAsync(referenceNumber, cancellationtoken);
            };
            
            /// <summary>
            /// The token check comes before the reference number check, so with neither present the
            /// login message is the one shown.
            /// </summary>
            private async Task<int> DownloadInvoiceAsync(string referenceNumber, CancellationToken cancellationToken)
            {
                Log.Information("{Command}: {referenceNumber}", nameof(DownloadInvoiceAsync), referenceNumber);
                if(string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępu. Wykonaj najpierw logowanie.");
                    return 1;
                }
                if (string.IsNullOrEmpty(referenceNumber))
                {
                    Log.Warning("Brak numeru referencyjnego faktury. Podaj poprawny numer.");
                    Console.WriteLine("Brak numeru referencyjnego faktury. Podaj poprawny numer.");
                    return 1;
                }

                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        cancellationToken);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }
                try
                {
                    Log.Information("Pobieranie faktury z KSeF {referenceNumber}", referenceNumber);
                    // The value returned by GetInvoiceAsync is written to the console as
                    // Console.WriteLine renders it.
                    Console.WriteLine(await _ksefClient.GetInvoiceAsync(
                        referenceNumber,
                        ClientStatus.AccessToken,
                        cancellationToken));
                    return 0;
                }
                catch (KsefRateLimitException ex)
                {
                    Log.Error("{@Message}", ex);
                    Console.WriteLine(ex.GetRateLimitDescription());
                }
                // Reached only after a rate-limit exception. The success path returns 0 inside the
                // try.
                return 1;
            }
            #endregion

            #region InvoiceQueryAction
            /// <summary>
            /// Handler for listing invoice numbers from a start date. Here the date option is read
            /// as text and parsed with the current culture. Unlike the other handlers, this one
            /// does not read -v.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> InvoiceQueryAction => async (parseResult, cancellationToken) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                CancellationToken cancellationtoken = cts.Token;
                var dateValue = parseResult.GetValue<string?>("date") ?? "";
                if (!DateTime.TryParse(dateValue, out var date))
                {
                    Console.WriteLine("Niepoprawny format daty: " + dateValue);
                    return 1;
                }
                var dateToValue = parseResult.GetValue<string?>("dateTo");
                DateTime? dateTo = null;
                if (!string.IsNullOrEmpty(dateToValue))
                {
                    if (!DateTime.TryParse(dateToValue, out var parsedDateTo))
                    {
                        Console.WriteLine("Niepoprawny format daty: " + dateToValue);
                        return 1;
                    }
                    dateTo = parsedDateTo;
                }
                return await DownloadReferenceNumbersAsync(date, dateTo, cancellationtoken);
            };
            
            //Pobiera listę faktur zakupowych od określonej daty
            private async Task<int> DownloadReferenceNumbersAsync(DateTime date, DateTime? dateTo, CancellationToken cancellationToken)
            {
                Log.Information("{command}: {date}", nameof(DownloadReferenceNumbersAsync), date);
                if(string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępu. Wykonaj najpierw logowanie.");
                    return 1;
                }
                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        cancellationToken);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }
                // The end of the range is cut to 23:59:59 of the dateTo day. With no dateTo it is
                // the current local time at the moment the filter is built.
                InvoiceQueryFilters invoiceQueryFilters = new()
                {
                    SubjectType = InvoiceSubjectType.Subject2,
                    DateRange = new DateRange
                    {
                        From = date,
                        To = dateTo.HasValue ? new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day, 23, 59, 59) : DateTime.Now,
                        DateType = DateType.Invoicing
                    }
                };
                Log.Information("Utworzono filtry zapytania o faktury: {@invoiceQueryFilters}", invoiceQueryFilters);
                var invoiceList = new List<string>();
                bool hasMore = true;
                // pageOffset advances by one per page, not by the page size of 50.
                int pageOffset = 0;
                // The two-second pause and the requests share the 20-second token from the
                // handler. Even with instant replies, the pause after the tenth page reaches that
                // limit, so at most ten pages, or 500 numbers, can be collected before
                // cancellation ends the loop with an error.
                while (hasMore)
                {
                    try
                    {
                        Log.Information("Zapytanie o faktury z offsetem: {pageOffset}-{nextPageOffset}", pageOffset, pageOffset+1);
                        var invoiceResponse = await _ksefClient.QueryInvoiceMetadataAsync(
                            invoiceQueryFilters,
                            accessToken: ClientStatus.AccessToken,
                            pageOffset: pageOffset,
                            pageSize: 50,
                            cancellationToken: cancellationToken
                        );
                        // Only each invoice's KsefNumber is kept; an empty page adds nothing and
                        // ends the loop if HasMore is false.
                        var invoices = invoiceResponse.Invoices.Select((x) => x.KsefNumber).ToList();
                        Log.Information("Otrzymaono {count} faktur w odpowiedzi: {@invoices}", invoiceResponse.Invoices.Count, invoices);
                        invoiceList.AddRange(invoices);
                        hasMore = invoiceResponse.HasMore;
                        if (hasMore)
                        {
                            pageOffset++;
                            // Delay 2 sekund przed kolejnym zapytaniem
                            await Task.Delay(2000, cancellationToken);
                        }
                    }
                    catch (KsefRateLimitException rateLimitEx)
                    {
                        // The suggested wait is RetryAfterSeconds when present, otherwise
                        // RecommendedDelay cut to whole seconds, e.g. 12.7 seconds prints as 12.
                        Log.Error("Osiągnięto limit zapytań (zapytanie o faktury):" + rateLimitEx.GetRateLimitDescription());
                        Console.WriteLine("Osiągnięto limit zapytań do KSeF: Zapytania o faktury. Spróbuj ponownie za " +
                                          (rateLimitEx.RetryAfterSeconds ?? (int)rateLimitEx.RecommendedDelay.TotalSeconds) + " sekund.");
                        return 1;
                    }
                    catch (Exception ex)
                    {
                        // This catch also receives the cancellation from the 20-second token, so a
                        // timeout is reported as a download error.
                        Log.Error(ex, "Błąd podczas pobierania faktur: " + ex.Message);
                        Console.WriteLine("Wystąpił błąd podczas pobierania faktur: " + ex.Message);
                        return 1;
                    }
                }
                Log.Information("Pobrano {count} numerów referencyjnych faktur.", invoiceList.Count);
                // With no numbers found a message is printed instead of an empty line; otherwise
                // numbers are joined with a comma and a space.
                Console.WriteLine(invoiceList.Count == 0 ? "Brak faktur dla podanego zakresu dat." : string.Join(", ", invoiceList));
                return 0;
            }

            #endregion

            #region InvoiceQuerySFAction
            /// <summary>
            /// Same option handling as InvoiceQueryAction, feeding the self-invoicing query
            /// instead.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> InvoiceQuerySFAction => async (parseResult, cancellationToken) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                CancellationToken cancellationtoken = cts.Token;
                var dateValue = parseResult.GetValue<string?>("date") ?? "";
                if (!DateTime.TryParse(dateValue, out var date))
                {
                    Console.WriteLine("Niepoprawny format daty: " + dateValue);
                    return 1;
                }
                var dateToValue = parseResult.GetValue<string?>("dateTo");
                DateTime? dateTo = null;
                if (!string.IsNullOrEmpty(dateToValue))
                {
                    if (!DateTime.TryParse(dateToValue, out var parsedDateTo))
                    {
                        Console.WriteLine("Niepoprawny format daty: " + dateToValue);
                        return 1;
                    }
                    dateTo = parsedDateTo;
                }
                return await DownloadReferenceNumbersSFAsync(date, dateTo, cancellationtoken);
            };
            
            //Pobiera listę faktur samofakturowanych sprzedażowych od określonej daty
            private async Task<int> DownloadReferenceNumbersSFAsync(DateTime date, DateTime? dateTo, CancellationToken cancellationToken)
            {
                Log.Information("{command}: {date}", nameof(DownloadReferenceNumbersSFAsync), date);
                if(string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępu. Wykonaj najpierw logowanie.");
                    return 1;
                }

                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        cancellationToken);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }
                // The filter here uses Subject1 and sets IsSelfInvoicing, unlike the Subject2
                // filter of the other query.
                InvoiceQueryFilters invoiceQueryFilters = new()
                {
                    SubjectType = InvoiceSubjectType.Subject1,
                    DateRange = new DateRange
                    {
                        From = date,
                        To = dateTo.HasValue ? new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day, 23, 59, 59) : DateTime.Now,
                        DateType = DateType.Invoicing
                    },
                    IsSelfInvoicing = true,
                };
                Log.Information("Utworzono filtry zapytania o faktury: {@invoiceQueryFilters}", invoiceQueryFilters);
                var invoiceList = new List<string>();
                bool hasMore = true;
                int pageOffset = 0;
                // Each page requests 50 items. The loop stops when the response's HasMore is false
                // or when a page throws.
                while (hasMore)
                {
                    try
                    {
                        Log.Information("Zapytanie o faktury z offsetem: {pageOffset}-{nextPageOffset}", pageOffset, pageOffset+1);
                        var invoiceResponse = await _ksefClient.QueryInvoiceMetadataAsync(
                            invoiceQueryFilters,
                            accessToken: ClientStatus.AccessToken,
                            pageOffset: pageOffset,
                            pageSize: 50,
                            cancellationToken: cancellationToken
                        );
                        var invoices = invoiceResponse.Invoices.Select((x) => x.KsefNumber).ToList();
                        Log.Information("Otrzymaono {count} faktur w odpowiedzi: {@invoices}", invoiceResponse.Invoices.Count, invoices);
                        invoiceList.AddRange(invoices);
                        hasMore = invoiceResponse.HasMore;
                        if (hasMore)
                        {
                            pageOffset++;
                            // Delay 2 sekund przed kolejnym zapytaniem
                            await Task.Delay(2000, cancellationToken);
                        }
                    }
                    catch (KsefRateLimitException rateLimitEx)
                    {
                        Log.Error("Osiągnięto limit zapytań (zapytanie o faktury):" + rateLimitEx.GetRateLimitDescription());
                        Console.WriteLine("Osiągnięto limit zapytań do KSeF: Zapytania o faktury. Spróbuj ponownie za " +
                                          (rateLimitEx.RetryAfterSeconds ?? (int)rateLimitEx.RecommendedDelay.TotalSeconds) + " sekund.");
                        return 1;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Błąd podczas pobierania faktur: " + ex.Message);
                        Console.WriteLine("Wystąpił błąd podczas pobierania faktur: " + ex.Message);
                        return 1;
                    }
                }
                Log.Information("Pobrano {count} numerów referencyjnych faktur.", invoiceList.Count);
                Console.WriteLine(invoiceList.Count == 0 ? "Brak faktur dla podanego zakresu dat." : string.Join(", ", invoiceList));
                return 0;
            }
            

            #endregion

            #region InvoiceStatusAction
            /// <summary>
            /// The reference options are read as non-nullable strings, but they are passed on
            /// without any check for missing values. The status call runs under a 20-second token.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> InvoiceStatusAction =>
                async (result, token) =>
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    CancellationToken ct = cts.Token;
                    var referenceNumber = result.GetValue<string>("referenceNumber");
                    var sessionReferenceNumber = result.GetValue<string>("sessionReferenceNumber");
                    var verbose = result.GetValue<bool>("-v");
                    if (verbose) Console.WriteLine(result.ToString());
                    return await InvoiceStatusAsync(referenceNumber, sessionReferenceNumber, ct);
                };

            /// <summary>
            /// Fetches the processing status of one invoice within a session and prints it as JSON.
            /// Rate-limit and other failures are only logged as warnings; nothing reaches the
            /// console and the method returns 1.
            /// </summary>
            private async Task<int> InvoiceStatusAsync(string referenceNumber, string sessionReferenceNumber, CancellationToken ct)
            {
                Log.Information("{Command}: {referenceNumber} {sessionReferenceNumber}", nameof(InvoiceStatusAsync), referenceNumber, sessionReferenceNumber);
                if(string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępowego. Wykonaj najpierw logowanie.");
                    return 1;
                }
                
                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        ct);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }

                try
                {
                    Log.Information("Pobieranie statusu faktury...");
                    // The session reference number is the first argument and the invoice reference
                    // number the second, the reverse of this method's own parameter order.
                    var status = await _ksefClient.GetSessionInvoiceAsync(sessionReferenceNumber, referenceNumber, ClientStatus.AccessToken, ct);
                    // Serialization uses System.Text.Json defaults, so property names appear as
                    // declared on the response type.
                    var statusInString = System.Text.Json.JsonSerializer.Serialize(status);
                    Log.Information(statusInString);
                    Console.WriteLine(statusInString);
                    
                    return 0;
                }
                catch (KsefRateLimitException e)
                {
                    Log.Warning("Limit {command}: {message}", nameof(InvoiceStatusAsync), e.Message);
                }
                catch (Exception e)
                {
                    Log.Warning("Błąd {command}: {message}", nameof(InvoiceStatusAsync), e.Message);
                }
                return 1;
            }
            #endregion

            #region InvoiceUPOKsefAction
            /// <summary>
            /// Both identifiers are required and rejected when null, empty or whitespace. The UPO
            /// request then runs under a 20-second token.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> InvoiceUPOKsefAction => async (parseResult, cancellationToken) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                CancellationToken cancellationtoken = cts.Token;
                var ksefInvoiceNumber = parseResult.GetValue<string?>("ksefNumber");
                var sessionReferenceNumber = parseResult.GetValue<string?>("sessionReferenceNumber");
                if(string.IsNullOrWhiteSpace(ksefInvoiceNumber))
                {
                    Console.WriteLine("ksefInvoiceNumber jest wymagany");
                    return 1;
                }
                if(string.IsNullOrWhiteSpace(sessionReferenceNumber))
                {
                    Console.WriteLine("sessionReferenceNumber jest wymagany");
                    return 1;
                }

                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());
                return await InvoiceUPOKsefAsync(ksefInvoiceNumber, sessionReferenceNumber, cancellationtoken);
            };
            
            /// <summary>
            /// Fetches the UPO for an invoice identified by its KSeF number within a session. The
            /// value is printed after a "200: " prefix, and any failure is logged with the whole
            /// exception and returns 1.
            /// </summary>
            private async Task<int> InvoiceUPOKsefAsync(string ksefInvoiceNumber, string sessionReferenceNumber, CancellationToken cancellationToken)
            {
                Log.Information("{command}, ksefInvoiceNumber: {ksefInvoiceNumber}, sessionReferenceNumber: {sessionReferenceNumber}", nameof(InvoiceUPOKsefAsync), ksefInvoiceNumber, sessionReferenceNumber);
                if(string.IsNullOrEmpty(ClientStatus.AccessToken))
                {
                    Console.WriteLine("Brak tokenu dostępu. Wykonaj najpierw logowanie.");
                    return 1;
                }

                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        cancellationToken);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }

                try
                {
                    Console.WriteLine("200: " + await _ksefClient.GetSessionInvoiceUpoByKsefNumberAsync(sessionReferenceNumber, ksefInvoiceNumber, ClientStatus.AccessToken, cancellationToken));
                    return 0;
                }
                catch (KsefRateLimitException e)
                {
                    // The {@message} hole destructures the exception object, so the log holds its
                    // properties rather than only the message text.
                    Log.Error("{command} {@message}", nameof(InvoiceUPOKsefAsync), e);
                }
                catch (Exception e)
                {
                    Log.Error("{command} {@message}", nameof(InvoiceUPOKsefAsync), e);
                }
                return 1;
            }
            #endregion

            #region InvoiceUPORefAction
            /// <summary>
            /// Same checks as InvoiceUPOKsefAction, but this handler passes the command's own
            /// cancellation token on, with no 20-second limit.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> InvoiceUPORefAction => async (parseResult, cancellationToken) =>
            {
                var referenceNumber = parseResult.GetValue<string?>("referenceNumber");
                var sessionReferenceNumber = parseResult.GetValue<string?>("sessionReferenceNumber");
                if(string.IsNullOrWhiteSpace(referenceNumber))
                {
                    Console.WriteLine("referenceNumber jest wymagany");
                    return 1;
                }
                if(string.IsNullOrWhiteSpace(sessionReferenceNumber))
                {
                    Console.WriteLine("sessionReferenceNumber jest wymagany");
                    return 1;
                }

                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());
                return await InvoiceUPORefAsync(referenceNumber, sessionReferenceNumber, cancellationToken);
            };
            
            /// <summary>
            /// Fetches the UPO by the invoice's reference number instead of its KSeF number. There
            /// is no empty-token check here; the call goes out with whatever
            /// ClientStatus.AccessToken holds, and any failure is logged and returns 1.
            /// </summary>
            private async Task<int> InvoiceUPORefAsync(string referenceNumber, string sessionReferenceNumber, CancellationToken cancellationToken)
            {
                Log.Information("{command}, referenceNumber: {referenceNumber}, sessionReferenceNumber: {sessionReferenceNumber}", nameof(InvoiceUPORefAsync), referenceNumber, sessionReferenceNumber);
                if (ClientStatus.AccessTokenExpiry != null && ClientStatus.AccessTokenExpiry <= DateTime.Now)
                {
                    Log.Information("Odświeżanie tokenu dostępu...");
                    var refreshResponse = await _ksefClient.RefreshAccessTokenAsync(
                        ClientStatus.RefreshToken, 
                        cancellationToken);
                    ClientStatus.AccessToken = refreshResponse.AccessToken.Token;
                    ClientStatus.AccessTokenExpiry = refreshResponse.AccessToken.ValidUntil;
                }

                try
                {
                    Console.WriteLine("200: " + await _ksefClient.GetSessionInvoiceUpoByReferenceNumberAsync(sessionReferenceNumber, referenceNumber, ClientStatus.AccessToken, cancellationToken));
                    return 0;
                }
                catch (KsefRateLimitException e)
                {
                    Log.Error("{command} {@message}", nameof(InvoiceUPORefAsync), e);
                }
                catch (Exception e)
                {
                    Log.Error("{command} {@message}", nameof(InvoiceUPORefAsync), e);
                }
                return 1;
            }
            #endregion

            #region LoginAction
            /// <summary>
            /// Handler for login. It reads the NIP context, the key and certificate paths and the
            /// key password, optionally enables file logging, then runs LoginAsync.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> LoginAction => async (parseResult, cancellationToken) =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                CancellationToken cancellationtoken = cts.Token;
                var contextIdentifier = parseResult.GetValue<string?>("contextIdentifier") ?? "";
                var keyPath = parseResult.GetValue<string?>("keyPath") ?? "";
                var cerPath = parseResult.GetValue<string?>("cerPath") ?? "";
                var pass = parseResult.GetValue<string?>("pass") ?? "";
                // A single leading caret is stripped from the password: "^abc" becomes "abc" and
                // "^^x" becomes "^x".
                if (!string.IsNullOrWhiteSpace(pass) && pass.StartsWith('^'))
                {
                    pass = pass[1..];
                }

                
                
                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());

                var generateLog = parseResult.GetValue<bool>("-log");
                
                if (generateLog)
                {
                    // With -log the level switch is set to Information and a new global logger is
                    // built on that switch. If the file check fails, the new logger has no sink.
                    AppLogging.LevelSwitch.MinimumLevel = LogEventLevel.Information;
                    var loggerConfiguration = new LoggerConfiguration()
                        .MinimumLevel.ControlledBy(AppLogging.LevelSwitch);
                    // The file sink rolls daily and keeps seven files, each capped at
                    // 1024*1024*1024 = 1,073,741,824 bytes, and it flushes every second. The
                    // relative path is resolved against the current working directory.
                    if (CanWriteToFile("KSefConsole/console.log")) loggerConfiguration.WriteTo.File(
                        path: "KSefConsole/console.log",
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 7,
                        fileSizeLimitBytes: 1024*1024*1024,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        flushToDiskInterval: TimeSpan.FromSeconds(1)
                    );
                    Log.Logger = loggerConfiguration.CreateLogger();
                }

                // LoginAsync takes no cancellation token. Its calls are bounded only by its own
                // two-minute polling limit, not by the 20-second source created above.
                return await LoginAsync(contextIdentifier, keyPath, cerPath, pass);
            };

            /// <summary>
            /// Checks that the log file can be created by making its folder, opening the file for
            /// append and deleting it again. Any exception gives false. A path with no folder part
            /// yields an empty directory name, which CreateDirectory rejects, so such a path also
            /// returns false. The delete also removes a file that already existed at that path.
            /// </summary>
            private bool CanWriteToFile(string filePath)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                    using (File.Open(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // nic nie zapisujemy, tylko testujemy możliwość otwarcia
                    }

                    // Usuń plik, jeśli test się uda, żeby nie zostawić śmieci
                    File.Delete(filePath);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Authenticates with a XAdES-signed request. It fetches a challenge and builds an auth
            /// token request for the NIP context with CertificateSubject identification, then
            /// serializes it to XML and signs it with a certificate loaded from encrypted PEM
            /// files. It submits the signed XML, polls the auth status and stores the tokens in
            /// ClientStatus. Failures outside the status check, such as an unreadable file or a
            /// wrong password, propagate as exceptions.
            /// </summary>
            public async Task<int> LoginAsync(string contextIdentifier, string keyPath, string cerPath, string pass)
            {
                Log.Information("{Command}, context: {ContextIdentifier}", "Login", contextIdentifier);
                // The NIP is stored before any call, so it stays set even when the login later
                // fails.
                ClientStatus.Nip = contextIdentifier;
                
                Log.Information("Pobieranie challenge z KSeF...");
                var challenge = await _ksefClient.GetAuthChallengeAsync();
                var unsignedAuthTokenRequest = AuthTokenRequestBuilder
                    .Create()
                    .WithChallenge(challenge.Challenge)
                    .WithContext(AuthenticationTokenContextIdentifierType.Nip, contextIdentifier)
                    .WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum.CertificateSubject)
                    .Build();
                    
                var unsignedAuthTokenRequestXml =
                    AuthenticationTokenRequestSerializer.SerializeToXmlString(unsignedAuthTokenRequest);
                var keyFullPath = Path.GetFullPath(keyPath);
                var cerFullPath = Path.GetFullPath(cerPath);
                
                var key = await File.ReadAllTextAsync(keyFullPath); 
                var cerPem = await File.ReadAllTextAsync(cerFullPath);
                // CreateFromEncryptedPem takes the certificate PEM, the encrypted private key PEM
                // and the password. A wrong password or mismatched key throws here, before
                // anything is submitted.
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromEncryptedPem(cerPem, key, pass);

                var signedAuthTokenRequestXml = SignatureService.Sign(unsignedAuthTokenRequestXml, cert);
                
                 // The submission's reference number and authentication token are used both for
                 // polling the status and for fetching the access token afterwards.
                 var submission =  await _ksefClient.SubmitXadesAuthRequestAsync(signedAuthTokenRequestXml);

                 Log.Information("Odpytanie o status operacji uwierzytelnienia...");
                 var startTime = DateTime.UtcNow;
                 var timeout = TimeSpan.FromMinutes(2); // maksymalny czas oczekiwania na zakończenie uwierzytelnienia
                 AuthStatus status;
                 // Polls once a second while the code is 100. Ignoring latency, the two-minute
                 // limit allows at most 120 polls. Any code other than 100 ends the loop at once.
                 do
                 {
                    status = await _ksefClient.GetAuthStatusAsync(
                        submission.ReferenceNumber,
                        submission.AuthenticationToken.Token);
                    if (status.Status.Code != 200)
                        await Task.Delay(TimeSpan.FromSeconds(1));
                }
                 while (status.Status.Code == 100 && DateTime.UtcNow - startTime < timeout);

                if (status.Status.Code != 200)
                {
                    // A non-200 final status prints its code and description and returns 1.
                    Console.WriteLine($"{status.Status.Code}, Opis: {status.Status.Description}");
                    return 1;
                }
                    
                Log.Information("Pobieranie access token...");
                // The access token is requested only after status 200; the authentication token
                // from the submission is exchanged for it.
                var authReadyResponse = await _ksefClient.GetAccessTokenAsync(submission.AuthenticationToken.Token);

                // Missing tokens are stored as empty strings and missing expiries as null. An
                // empty access token makes later commands report that no login was done, and a
                // null expiry means they never try a refresh.
                ClientStatus.AccessToken = authReadyResponse.AccessToken?.Token ?? string.Empty;
                ClientStatus.RefreshToken = authReadyResponse.RefreshToken?.Token ?? string.Empty;
                ClientStatus.AccessTokenExpiry = authReadyResponse.AccessToken?.ValidUntil;
                ClientStatus.RefreshTokenExpiry = authReadyResponse.RefreshToken?.ValidUntil;
                return 0;
            }
            #endregion

            #region PermissionsAction
            /// <summary>
            /// Passes the command's token straight through; no options are read.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> PermissionsAction => async (parseResult, cancellationToken) =>
            {
                return await PermissionsAsync(cancellationToken);
            };
            
            /// <summary>
            /// Queries the first page (offset 0, size 20) of personal permissions in the Inactive
            /// state with the current access token. The response is not printed, and the method
            /// returns 0 whenever the call does not throw.
            /// </summary>
            private async Task<int> PermissionsAsync(CancellationToken cancellationToken)
            {   
                PersonalPermissionsQueryRequest permissionsQueryRequest = new();
                permissionsQueryRequest.PermissionState = PersonPermissionState.Inactive;
                
                await _ksefClient.SearchGrantedPersonalPermissionsAsync(permissionsQueryRequest, ClientStatus.AccessToken, 0, 20, cancellationToken);
                return 0;
            }
            #endregion

            #region QrCodeAction
            /// <summary>
            /// Handler for the offline QR links. It checks the Base64 XML, NIP, certificate path,
            /// key path, password and date in that order, and the first missing one prints its
            /// message and returns 1.
            /// </summary>
            public Func<ParseResult, CancellationToken, Task<int>> QrOfflineAction => async (parseResult, cancellationToken) =>
            {
                var xml = parseResult.GetValue<string?>("xml") ?? "";
                if (string.IsNullOrEmpty(xml))
                {
                    Console.WriteLine("Brak XML faktury. Podaj poprawny XML.");
                    return 1;
                }

                var nip = parseResult.GetValue<string?>("nip") ?? "";
                if (string.IsNullOrEmpty(nip))
                {
                    Console.WriteLine("Brak NIP. Podaj poprawny NIP.");
                    return 1;
                }

                var certPath = parseResult.GetValue<string?>("cerPath") ?? "";
                if (string.IsNullOrEmpty(certPath))
                {
                    Console.WriteLine("Brak ścieżki do certyfikatu. Podaj poprawną ścieżkę.");
                    return 1;
                }

                var keyPath = parseResult.GetValue<string?>("keyPath") ?? "";
                if (string.IsNullOrEmpty(keyPath))
                {
                    Console.WriteLine("Brak ścieżki do klucza prywatnego. Podaj poprawną ścieżkę.");
                    return 1;
                }

                var pass = parseResult.GetValue<string?>("pass") ?? "";
                if (string.IsNullOrEmpty(pass))
                {
                    Console.WriteLine("Brak hasła do certyfikatu. Podaj poprawne hasło.");
                    return 1;
                }

                // When TryParse fails, it leaves date at DateTime's default. The check below
                // therefore rejects a missing date, unreadable text and the literal minimum date
                // alike.
                DateTime.TryParse(parseResult.GetValue<string?>("date"), out var date);
                if (date == default(DateTime))
                {
                    Console.WriteLine("Brak daty wystawienia faktury. Podaj poprawną datę.");
                    return 1;
                }

                var verbose = parseResult.GetValue<bool>("-v");
                if (verbose) Console.WriteLine(parseResult.ToString());

                return await PrepareUrlAsync(xml, nip, certPath, keyPath, pass, date, cancellationToken);
            };
            
            /// <summary>
            /// Builds the two verification URLs for an offline invoice without calling KSeF or
            /// using ClientStatus. It hashes the decoded invoice XML and loads the signing
            /// certificate from encrypted PEM files. It then prints the invoice URL and the
            /// certificate URL on one line.
            /// </summary>
            private async Task<int> PrepareUrlAsync(string xml, string nip, string certPath, string keyPath, string pass, DateTime date,CancellationToken cancellationToken)
            {
                var fa = Encoding.UTF8.GetString(Convert.FromBase64String(xml));

                var xmlBytes = Encoding.UTF8.GetBytes(fa);

                // The hash is taken over the UTF-8 bytes of the decoded XML, the same way
                // SendInvoiceAsync hashes the invoice, so both commands hash identical bytes for
                // the same Base64 input.
                var invoiceMetadata = _cryptographyService.GetMetaData(xmlBytes);

                var keyFullPath = Path.GetFullPath(keyPath);
                var cerFullPath = Path.GetFullPath(certPath);
                
                var key = await File.ReadAllTextAsync(keyFullPath, cancellationToken);
                var cerPem = await File.ReadAllTextAsync(cerFullPath, cancellationToken);
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate2
                    .CreateFromEncryptedPem(cerPem, key, pass);
                // SerialNumber is the certificate's serial as a hexadecimal string, and it is
                // passed to the certificate URL builder together with the certificate itself.
                var cerUid = cert.SerialNumber;

                // invoiceAccessURL
                var qrCodeURL = _verificationLinkService.BuildInvoiceVerificationUrl(
                    nip, 
                    date, 
                    invoiceMetadata.HashSHA);

                // certificateAccessURL
                var qrCodeURLCertificate = _verificationLinkService.BuildCertificateVerificationUrl(
                    nip,
                    QRCodeContextIdentifierType.Nip,
                    nip,
                    cerUid,
                    invoiceMetadata.HashSHA,
                    cert);

                // Output is the invoice verification URL, one space, then the certificate
                // verification URL.
                Console.WriteLine(qrCodeURL + " " + qrCodeURLCertificate);
                return 0;

            }
            #endregion



}
