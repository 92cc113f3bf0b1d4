// STAND-IN for the central bridge, to try the agent on one machine; not the real bridge.
// HTTPS on 127.0.0.1 with its own self-signed certificate (kept in --dir), client certificate required.
// It prints a pairing code for itself, accepts only the device code given with --device, hands out
// the scripts dropped into <dir>/auftraege (.sh as bash, .ps1 as powershell) until their result
// arrives, and stores results and the latest diagnostics report as JSON files in <dir>.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ALNOLIA.HealthAgent;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var dir = Path.GetFullPath(config["dir"] ?? "bridge-daten");
var port = int.Parse(config["port"] ?? "5443");
var timeout = int.Parse(config["timeout"] ?? "60");
var agent = config["agent"] ?? "geraet-1";
var device = config["device"];
var jobs = Directory.CreateDirectory(Path.Combine(dir, "auftraege")).FullName;
var done = Directory.CreateDirectory(Path.Combine(dir, "erledigt")).FullName;
var results = Directory.CreateDirectory(Path.Combine(dir, "ergebnisse")).FullName;

var pfx = Path.Combine(dir, "server.pfx");
if (!File.Exists(pfx))
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
{
    ServerCertificate = certificate,
    ClientCertificateMode = ClientCertificateMode.RequireCertificate,
    ClientCertificateValidation = (client, _, _) =>
    {
        var accepted = Codes.DeviceCode(client) == device;
        if (!accepted) Console.WriteLine($"Gerät {Codes.DeviceCode(client)} abgelehnt (erwartet: {device ?? "--device fehlt"}).");
        return accepted;
    },
})));
var app = builder.Build();

// A job's id comes from its file's name and write time, so it stays the same across restarts.
IEnumerable<(Guid Id, string File)> Pending() => Directory.EnumerateFiles(jobs).Where(f => f.EndsWith(".sh") || f.EndsWith(".ps1")).Order()
    .Select(f => (new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(f + File.GetLastWriteTimeUtc(f).Ticks))[..16]), f));

app.MapGet("/agents/{id}/jobs/next", (string id) =>
{
    if (id != agent) return Results.NotFound(new { reason = "Gerät unbekannt." });
    foreach (var (jobId, file) in Pending())
        return Results.Json(new Job(jobId, agent, file.EndsWith(".ps1") ? "powershell" : "bash", File.ReadAllText(file), timeout), Wire.Json);
    return Results.NoContent();
});
app.MapPost("/agents/{id}/results", (string id, JsonElement result) =>
{
    var jobId = result.GetProperty("jobId").GetGuid();
    var path = Path.Combine(results, $"{jobId}.json");
    var file = Pending().FirstOrDefault(j => j.Id == jobId).File;
    if (id != agent || (file is null && !File.Exists(path)))
        return Results.NotFound(new { reason = $"Auftrag {jobId} wurde nicht von dieser Zentrale vergeben." });
    File.WriteAllText(path, result.GetRawText());
    if (file is not null) File.Move(file, Path.Combine(done, Path.GetFileName(file)), true);
    Console.WriteLine($"Ergebnis {jobId} ({Path.GetFileName(file)}): {result.GetProperty("status")}");
    return Results.Ok();
});
app.MapPost("/agents/{id}/diagnostics", (string id, JsonElement report) =>
{
    File.WriteAllText(Path.Combine(dir, "diagnose.json"), report.GetRawText());
    return Results.Ok();
});

Console.WriteLine($"Kopplungscode: {Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { url = $"https://127.0.0.1:{port}/", sha256 = Codes.Sha256(certificate), agentId = agent }))}");
Console.WriteLine($"Aufträge: {jobs}");
app.Run();
