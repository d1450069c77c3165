/*
 * Each test starts the built program in its own temporary folder through ConsoleProcess and drives
 * it one command line at a time. It reads one answer line per command. A test signs in with Login,
 * which writes a fresh certificate and key and sends the login line, and then sends invoices with
 * SendInvoice. SendInvoice asserts the "200:" answer and keeps its session and invoice references.
 * Status passes those references back in an invoicestatus line and parses the JSON answer, whose
 * Status.Code, KsefNumber and InvoicingMode the tests check.
 */
using System.Text;
using System.Text.Json;
using static KSeFConsole.Tests.ConsoleProcess;

namespace KSeFConsole.Tests;

public class InvoiceTests
{
    [Fact]
    public void InvoicesGoThroughOneSession_TheStatusShowsTheKsefNumberAndTheMode()
    {
        using var program = new ConsoleProcess();
        program.Login(Seller);

        // The second invoice is dated three days back, so the pair shows the mode following the
        // issue date: the expected InvoicingMode is Online for today's invoice and Offline for the
        // earlier one, within the same session.
        var today = program.SendInvoice(Invoice(Seller, Buyer, Today));
        var earlier = program.SendInvoice(Invoice(Seller, Buyer, DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd")));

        Assert.Equal(today.Session, earlier.Session);
        var status = program.Status(today);
        Assert.Equal(200, status.GetProperty("Status").GetProperty("Code").GetInt32());
        // The KSeF number is expected to begin with the seller's NIP, then today's date as
        // yyyyMMdd, each followed by a dash.
        Assert.StartsWith($"{Seller}-{DateTime.Today:yyyyMMdd}-", status.GetProperty("KsefNumber").GetString());
        Assert.Equal("Online", status.GetProperty("InvoicingMode").GetString());
        Assert.Equal("Offline", program.Status(earlier).GetProperty("InvoicingMode").GetString());
    }

    [Fact]
    public void TheFirstInvoiceAfterTheAccessTokenExpiredIsSentWithARefreshedToken()
    {
        // Sets KSEF_ACCESS_TOKEN_SECONDS to 1 in the child's environment, so the token issued at
        // login has run out after the two-second sleep below.
        using var program = new ConsoleProcess(accessTokenSeconds: 1);
        program.Login(Seller);
        Thread.Sleep(TimeSpan.FromSeconds(2));

        var sent = program.SendInvoice(Invoice(Seller, Buyer, Today));

        Assert.Equal(200, program.Status(sent).GetProperty("Status").GetProperty("Code").GetInt32());
    }

    [Fact]
    public void BothUposNameTheKsefNumber()
    {
        using var program = new ConsoleProcess();
        program.Login(Seller);
        var sent = program.SendInvoice(Invoice(Seller, Buyer, Today));
        var ksefNumber = program.Status(sent).GetProperty("KsefNumber").GetString();

        // The UPO is fetched once by KSeF number and once by invoice reference; both answers must
        // start "200: <" and hold the KSeF number as element text.
        program.Send($"invoiceupoksef {ksefNumber} {sent.Session}");
        var byKsefNumber = program.Read();
        program.Send($"invoiceuporef {sent.Reference} {sent.Session}");
        var byReference = program.Read();

        Assert.StartsWith("200: <", byKsefNumber);
        Assert.Contains($">{ksefNumber}<", byKsefNumber);
        Assert.StartsWith("200: <", byReference);
        Assert.Contains($">{ksefNumber}<", byReference);
    }

    [Fact]
    public void AnInvoiceThatIsNotXmlIsRejectedWithoutKsefNumber()
    {
        using var program = new ConsoleProcess();
        program.Login(Seller);

        // The base64 content is unclosed XML. SendInvoice still asserts "200:" for the send
        // itself, so the rejection shows only in the status: a 4xx code and a JSON null
        // KsefNumber.
        var status = program.Status(program.SendInvoice(Convert.ToBase64String(Encoding.UTF8.GetBytes("<Faktura><Fa>"))));

        Assert.InRange(status.GetProperty("Status").GetProperty("Code").GetInt32(), 400, 499);
        Assert.Equal(JsonValueKind.Null, status.GetProperty("KsefNumber").ValueKind);
    }

    [Fact]
    public void AMissingValueOrLoginIsNamed()
    {
        using var program = new ConsoleProcess();
        // None of the three commands follows a login. The answers are read in the order the lines
        // were sent: the empty invoice reports the missing XML rather than the missing login, and
        // invoiceuporef without a value names referenceNumber.
        program.Send("invoice");
        program.Send("invoice " + Invoice(Seller, Buyer, Today));
        program.Send("invoiceuporef");

        Assert.Equal("Brak XML faktury. Podaj poprawny XML.", program.Read());
        Assert.Equal("Brak tokenu dostępu. Wykonaj najpierw logowanie.", program.Read());
        Assert.Equal("referenceNumber jest wymagany", program.Read());
    }
}
