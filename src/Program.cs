using ALNOLIA.HealthAgent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Authentication;
using System.Text.Json;

return Run(args).GetAwaiter().GetResult();

static async Task<int> Run(string[] args)
{
    // Command-line tasks return before the config file is read, so they run without one.
    if (Cli.Handles(args)) return Cli.Run(args);
    var path = Environment.GetEnvironmentVariable("HEALTHAGENT_CONFIG") ?? Path.Combine(AppContext.BaseDirectory, "config.json");
    // A file holding only JSON null throws here instead of giving null settings.
    var settings = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(path), Wire.Json) ?? throw new InvalidDataException("Konfiguration fehlt.");
    settings.Validate();
    var password = Environment.GetEnvironmentVariable("HEALTHAGENT_CERT_PASSWORD");
    // An empty password is passed as null.
    using var certificate = SelfSigned.LoadForTls(settings.ClientCertificatePath, string.IsNullOrEmpty(password) ? null : password);
    // The password only needs to leave the process environment; the
    // certificate object keeps its private key for the lifetime of the service.
    Environment.SetEnvironmentVariable("HEALTHAGENT_CERT_PASSWORD", null);
    // Both validity bounds are compared in UTC, and a certificate that is not yet valid is
    // rejected as well as an expired one.
    if (!certificate.HasPrivateKey || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow) throw new InvalidDataException("Das Gerätezertifikat hat keinen privaten Schlüssel oder ist abgelaufen.");
    var builder = Host.CreateApplicationBuilder(args);
    builder.Services.AddWindowsService(options => options.ServiceName = "DorneNex");
    var ring = new RingLog();
    builder.Logging.AddProvider(new RingLoggerProvider(ring));
    builder.Services.AddSingleton(ring);
    builder.Services.AddSingleton(settings);
    builder.Services.AddSingleton<Journal>();
    builder.Services.AddSingleton<Runner>();
    // The callback replaces chain validation: a server is accepted only when its certificate's
    // SHA-256 matches BridgeCertificateSha256, compared ignoring case.
    builder.Services.AddSingleton(new HttpClient(new HttpClientHandler
    {
        ClientCertificateOptions = ClientCertificateOption.Manual,
        ClientCertificates = { certificate }, SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
        ServerCertificateCustomValidationCallback = (_, server, _, _) => server != null && Codes.Sha256(server).Equals(settings.BridgeCertificateSha256, StringComparison.OrdinalIgnoreCase)
    }) { BaseAddress = new Uri(settings.ServerUrl), Timeout = TimeSpan.FromSeconds(45) });
    builder.Services.AddHostedService<Worker>();
    await builder.Build().RunAsync();
    return 0;
}
