// Stand-in for the KSeF client library (see README): registers the client, whose stand-in is
// the in-process service, and the cryptography and verification-link services.
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using Microsoft.Extensions.DependencyInjection;

namespace KSeF.Client.DI;

public class KSeFClientOptions
{
    /// <summary>Address the offline QR verification links start with; it is printed, never called.</summary>
    public string BaseQRUrl { get; set; } = "";
}

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddKSeFClient(this IServiceCollection services, Action<KSeFClientOptions> configure)
    {
        var options = new KSeFClientOptions();
        configure(options);
        return services.AddSingleton(options)
            .AddSingleton<IKSeFClient, KSeFClient>()
            .AddSingleton<IVerificationLinkService, VerificationLinkService>();
    }

    public static IServiceCollection AddCryptographyClient(this IServiceCollection services) =>
        services.AddSingleton<ICryptographyService, CryptographyService>();
}
