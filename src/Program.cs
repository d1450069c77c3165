/*
 * Runs a KSeF command-line client that reads standard input one line at a time and parses and runs
 * each line as a command of a System.CommandLine root command. The dependency container supplies
 * the KSeF and cryptography clients to one CommandActions instance, whose methods carry out all
 * the commands, so that instance serves every line. Once input ends, EndSession is awaited.
 */
using System.CommandLine;
using KSeF.Client.DI;
using KSeFConsole.Commands;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
services.AddKSeFClient(options => options.BaseQRUrl = "https://qr-test.ksef.mf.gov.pl");
services.AddCryptographyClient();
services.AddSingleton<CommandActions>();
var actions = services.BuildServiceProvider().GetRequiredService<CommandActions>();

var rootCommand = new RootCommand("Klient KSeF: czyta polecenia ze standardowego wejścia, jedno w linii.")
{
    Command("login", actions.LoginAction, Value("contextIdentifier"), Value("keyPath"), Value("cerPath"), Value("pass"), Flag("-v"), Flag("-log")),
    Command("invoice", actions.InvoiceAction, Value("xml"), Flag("-v")),
    Command("downloadinvoice", actions.DownloadInvoiceAction, Value("referenceNumber"), Flag("-v")),
    Command("invoicequery", actions.InvoiceQueryAction, Value("date"), Value("dateTo")),
    Command("invoicequerysf", actions.InvoiceQuerySFAction, Value("date"), Value("dateTo")),
    Command("invoicestatus", actions.InvoiceStatusAction, Value("referenceNumber"), Value("sessionReferenceNumber"), Flag("-v")),
    Command("invoiceupoksef", actions.InvoiceUPOKsefAction, Value("ksefNumber"), Value("sessionReferenceNumber"), Flag("-v")),
    Command("invoiceuporef", actions.InvoiceUPORefAction, Value("referenceNumber"), Value("sessionReferenceNumber"), Flag("-v")),
    Command("batchdownloadinvoice", actions.BatchDownloadInvoiceAction,
        new Argument<DateTime>("date") { Arity = ArgumentArity.ZeroOrOne }, Value("dateTo"), Flag("-v")),
    Command("permissions", actions.PermissionsAction),
    Command("qroffline", actions.QrOfflineAction, Value("xml"), Value("nip"), Value("cerPath"), Value("keyPath"), Value("pass"), Value("date"), Flag("-v")),
};

// Help and parse errors go to stderr, so that stdout carries only what the commands print.
var invocation = new InvocationConfiguration { Output = Console.Error };
// ReadLine returns null only at end of input, which ends the loop; blank lines are skipped.
while (Console.In.ReadLine() is { } line)
{
    if (!string.IsNullOrWhiteSpace(line))
        await rootCommand.Parse(line).InvokeAsync(invocation);
}
// Awaited whether or not any command ran, including on empty input.
await actions.EndSession();

// Options go to Options and every other symbol is cast to Argument, so a Symbol of any other kind
// throws InvalidCastException; arguments keep the order given, which is their position on the
// line.
static Command Command(string name, Func<ParseResult, CancellationToken, Task<int>> action, params Symbol[] symbols)
{
    var command = new Command(name);
    foreach (var symbol in symbols)
    {
        if (symbol is Option option) command.Options.Add(option);
        else command.Arguments.Add((Argument)symbol);
    }
    command.SetAction(action);
    return command;
}

// With zero-or-one arity a trailing value can be left off, and the missing argument parses as
// null.
static Argument Value(string name) => new Argument<string?>(name) { Arity = ArgumentArity.ZeroOrOne };

static Option Flag(string name) => new Option<bool>(name);
