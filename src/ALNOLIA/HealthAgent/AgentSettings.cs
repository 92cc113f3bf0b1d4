using System.Text.Json;

namespace ALNOLIA.HealthAgent;

/// <summary>Inhalt von config.json, geschrieben beim Koppeln, gelesen beim Dienststart.</summary>
public sealed record AgentSettings
{
    public string AgentId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string ServerUrl { get; init; } = "";
    public string BridgeCertificateSha256 { get; init; } = "";
    public string ClientCertificatePath { get; init; } = "";
    public string StateDirectory { get; init; } = "";
    /// <summary>Interpretername (bash, powershell) zu Programmpfad.</summary>
    public Dictionary<string, string> Interpreters { get; init; } = new();
    public int MaxTimeoutSeconds { get; init; } = 3600;
    public int MaxOutputCharacters { get; init; } = 100_000;
    public int RetentionDays { get; init; } = 30;

    public void Validate()
    {
        // JSON null in config.json leaves a string or the map null, so null counts as empty.
        foreach (var (name, value) in new[] { ("AgentId", AgentId), ("ServerUrl", ServerUrl),
                     ("BridgeCertificateSha256", BridgeCertificateSha256), ("ClientCertificatePath", ClientCertificatePath), ("StateDirectory", StateDirectory) })
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException($"Konfiguration: {name} fehlt.");
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Konfiguration: ServerUrl muss eine https-Adresse sein.");
        if (Interpreters is null || Interpreters.Count == 0) throw new InvalidDataException("Konfiguration: Kein Interpreter eingerichtet.");
        if (MaxTimeoutSeconds <= 0 || MaxOutputCharacters <= 0 || RetentionDays < 0)
            throw new InvalidDataException("Konfiguration: MaxTimeoutSeconds und MaxOutputCharacters müssen größer als 0 sein, RetentionDays mindestens 0.");
    }
}

public static class Wire
{
    /// <summary>Für config.json, die Auftragsnachweise und die Verbindung zur Zentrale.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
