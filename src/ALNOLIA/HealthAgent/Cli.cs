/*
 * Handles the pairing and device-code commands before the agent runs as a service. Handles decides
 * from the first argument whether Run takes over. For pairing, Run decodes the pairing code into
 * AgentSettings and validates them. Only then does it secure the directory, create a device
 * certificate if there is none, and write config.json. Both commands then load the PFX and print
 * the device code, which is taken from the certificate's SHA-256 hash. The PFX password comes from
 * HEALTHAGENT_CERT_PASSWORD, so pairing and later loads must see the same value.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ALNOLIA.HealthAgent;

public static class Cli
{
    private const string Help = @"IT SB Health Agent

  DorneNex koppeln --code <Kopplungscode aus der App> [--name <Gerätename>] [--bash /bin/bash] [--powershell /usr/bin/pwsh]
                         [--dir /etc/alnolia-health-agent] [--state /var/lib/alnolia-health-agent]
      Legt Gerätezertifikat, Schlüssel und config.json an (bzw. behält eine vorhandene Identität) und zeigt den Gerätecode.

  DorneNex geraetecode [--dir /etc/alnolia-health-agent]
      Zeigt den Gerätecode erneut.

  Ohne Befehl läuft der Dienst (Konfiguration aus HEALTHAGENT_CONFIG bzw. config.json neben dem Programm).";

    /// <summary>
    /// The length check comes first so an empty argument array is never indexed; when this returns
    /// false, the caller runs the service instead.
    /// </summary>
    public static bool Handles(string[] args)
        => args.Length > 0 && args[0] is "koppeln" or "pair" or "geraetecode" or "device-code" or "--help" or "-h";

    // ---- Kopplung ----------------------------------------------------------------------------------

    public static int Run(string[] args)
    {
        // Run relies on Handles having confirmed that args[0] exists and is one of the recognised
        // commands.
        if (args[0] is "--help" or "-h")
        {
            Console.WriteLine(Help);
            return 0;
        }
        var dir = Path.GetFullPath(Option(args, "dir", "/etc/alnolia-health-agent"));
        var certificatePath = Path.Combine(dir, "geraet.pfx");
        var password = Environment.GetEnvironmentVariable("HEALTHAGENT_CERT_PASSWORD");
        // An empty variable counts as no password, so the PFX is written and read without one
        // rather than with an empty string.
        if (string.IsNullOrEmpty(password)) password = null;
        if (args[0] is "koppeln" or "pair")
        {
            AgentSettings settings;
            // Code and config are checked before anything is written.
            try
            {
                // A missing --code gives an empty string, which Decode rejects, so pairing stops
                // with exit code 2 before any directory or file is created.
                var pairing = Codes.Decode(Option(args, "code", ""));
                settings = new AgentSettings
                {
                    AgentId = pairing.AgentId, ServerUrl = pairing.Url, BridgeCertificateSha256 = pairing.Sha256,
                    DeviceName = Option(args, "name", Environment.MachineName), ClientCertificatePath = certificatePath,
                    StateDirectory = Path.GetFullPath(Option(args, "state", "/var/lib/alnolia-health-agent")),
                    Interpreters = new() { ["bash"] = Option(args, "bash", "/bin/bash"), ["powershell"] = Option(args, "powershell", "/usr/bin/pwsh") },
                };
                settings.Validate();
            }
            catch (InvalidDataException exception)
            {
                Console.Error.WriteLine("Kopplung abgebrochen: " + exception.Message);
                return 2;
            }
            // Any error from securing the directory is not caught here and ends the command.
            Hardening.EnsurePrivate(dir);
            // An existing certificate is kept, and with it the device code.
            if (!File.Exists(certificatePath)) SelfSigned.Create(certificatePath, settings.DeviceName, password);
            // config.json is rewritten on every pairing, even when the existing certificate is
            // kept.
            DurableFile.WriteJson(Path.Combine(dir, "config.json"), settings);
            Console.WriteLine($"Gekoppelt. Konfiguration: {Path.Combine(dir, "config.json")}");
        }
        else if (!File.Exists(certificatePath))
        {
            Console.Error.WriteLine($"Kein Gerätezertifikat in {dir}. Zuerst koppeln.");
            return 1;
        }
        // Pairing also reaches this point, so a successful pairing prints the device code as well.
        using var certificate = SelfSigned.LoadForTls(certificatePath, password);
        Console.WriteLine("Gerätecode: " + Codes.DeviceCode(certificate));
        return 0;
    }

    /// <summary>
    /// Only an exact, case-sensitive match counts, and only its first occurrence: for
    /// ["koppeln","--name","pc1"] the name is "pc1", while a trailing "--name" with no value falls
    /// back to def.
    /// </summary>
    private static string Option(string[] args, string name, string def)
    {
        var i = Array.IndexOf(args, "--" + name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
    }
}

/// <summary>Kopplungscode (von der Zentrale) und Gerätecode (aus dem Gerätezertifikat).</summary>
public static class Codes
{
    /// <summary>Was der Kopplungscode trägt: base64url eines kleinen JSON-Objekts.</summary>
    public sealed record Pairing(string Url, string Sha256, string AgentId);

    /// <summary>
    /// Surrounding whitespace is trimmed before base64url decoding. A JSON literal null is turned
    /// into a JsonException, so every bad code reaches the caller as one InvalidDataException.
    /// </summary>
    public static Pairing Decode(string code)
    {
        try { return JsonSerializer.Deserialize<Pairing>(Base64Url.DecodeFromChars(code.Trim()), Wire.Json) ?? throw new JsonException(); }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw new InvalidDataException("Der Kopplungscode fehlt oder ist ungültig.");
        }
    }

    /// <summary>
    /// Gives 64 upper-case hex characters of the SHA-256 of the encoded certificate; DeviceCode
    /// uses the first 20 of them.
    /// </summary>
    public static string Sha256(X509Certificate2 certificate) => Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));

    public static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Die ersten 80 Bit des Zertifikat-Hashs in Fünfergruppen, so wie App und Zentrale das Gerät erkennen.</summary>
    public static string DeviceCode(X509Certificate2 certificate) => string.Join("-", Sha256(certificate)[..20].Chunk(5).Select(c => new string(c)));
}

/// <summary>
/// Creates the device's own certificate and key as a PFX and loads it again for TLS.
/// </summary>
public static class SelfSigned
{
    /// <summary>
    /// Makes a P-256 ECDSA key with CN set to the device name and a SHA-256 self-signature. Both
    /// key-usage extensions are marked critical, and the PFX includes the private key.
    /// </summary>
    public static void Create(string path, string deviceName, string? password)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(deviceName);
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, true));
        // The start is set one day in the past, so small clock differences do not make the new
        // certificate look not-yet-valid; it expires after five years.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));
    }

    public static X509Certificate2 LoadForTls(string path, string? password) => X509CertificateLoader.LoadPkcs12FromFile(path, password);
}
