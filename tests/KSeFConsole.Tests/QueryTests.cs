/*
 * Queries run from both sides of one invoice within a single process: the seller logs in and
 * sends, and a later Login line switches the program to the buyer. Answers are read as single
 * lines, so each expected list holds one KSeF number. The zip test decodes the program's output
 * with the program's own CommandActions.UnzipAsync.
 */
using KSeFConsole.Commands;
using static KSeFConsole.Tests.ConsoleProcess;

namespace KSeFConsole.Tests;

public class QueryTests
{
    /// <summary>The signed-in seller sends an invoice to the buyer; returns its KSeF number.</summary>
    private static string SendToBuyer(ConsoleProcess program, bool selfBilling = false)
    {
        var sent = program.SendInvoice(Invoice(Seller, Buyer, Today, selfBilling));
        // Status parses the invoicestatus answer; the null-forgiving operator assumes the invoice
        // was accepted and given a KSeF number.
        return program.Status(sent).GetProperty("KsefNumber").GetString()!;
    }

    [Fact]
    public void TheBuyerFindsAndDownloadsTheInvoice_TheSellerHasNoPurchases()
    {
        using var program = new ConsoleProcess();
        program.Login(Seller);
        var ksefNumber = SendToBuyer(program);
        // The seller queries today's purchases before switching. It is expected to get the Polish
        // message saying no invoices were found for the date range.
        program.Send($"invoicequery {Today}");
        var sellersPurchases = program.Read();

        // Certificate writes new key and PEM files named after the buyer's NIP, so this login does
        // not reuse the seller's files.
        program.Login(Buyer);
        program.Send($"invoicequery {Today}");
        var buyersPurchases = program.Read();
        program.Send($"downloadinvoice {ksefNumber}");
        var downloaded = program.Read();

        Assert.Equal("Brak faktur dla podanego zakresu dat.", sellersPurchases);
        Assert.Equal(ksefNumber, buyersPurchases);
        Assert.StartsWith("<Faktura ", downloaded);
        Assert.Contains($"<NIP>{Buyer}</NIP>", downloaded);
    }

    [Fact]
    public void SelfBilledQueryToTheEndOfTheDayListsOnlySelfBilledInvoices()
    {
        using var program = new ConsoleProcess();
        program.Login(Seller);
        var plain = SendToBuyer(program);
        var selfBilled = SendToBuyer(program, selfBilling: true);

        // Both bounds are today, and the invoices were sent earlier today. The single expected
        // line shows that the upper bound covers the whole day and that the plain invoice is
        // filtered out.
        program.Send($"invoicequerysf {Today} {Today}");

        Assert.Equal(selfBilled, program.Read());
        Assert.NotEqual(plain, selfBilled);
    }

    [Fact]
    public async Task BatchDownloadPrintsTheZipHoldingTheInvoices()
    {
        using var program = new ConsoleProcess();
        program.Login(Seller);
        var ksefNumber = SendToBuyer(program);
        program.Login(Buyer);

        program.Send($"batchdownloadinvoice {Today}");
        // The program answers with the path of the zip it saved.
        var zipPath = program.Read();

        // UnzipAsync gives the entries keyed by file name, and the invoice is expected under its
        // KSeF number plus ".xml".
        var files = await CommandActions.UnzipAsync(await File.ReadAllBytesAsync(zipPath));
        File.Delete(zipPath);
        Assert.Contains($"<NIP>{Seller}</NIP>", files[ksefNumber + ".xml"]);
    }

    [Fact]
    public void QueryWithADateThatDoesNotParseSaysSo()
    {
        using var program = new ConsoleProcess();
        // Month 13 and day 45 make the date unparseable. The message comes back without any login,
        // echoing the raw text.
        program.Send("invoicequery 2026-13-45");

        Assert.Equal("Niepoprawny format daty: 2026-13-45", program.Read());
    }
}
