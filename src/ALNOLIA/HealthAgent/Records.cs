namespace ALNOLIA.HealthAgent;

/// <summary>Auftrag der Zentrale: ein Skript für einen der eingerichteten Interpreter.</summary>
public sealed record Job(Guid JobId, string AgentId, string Interpreter, string Script, int TimeoutSeconds);

public sealed record JobResult(Guid JobId, string AgentId, string Status, int? ExitCode, DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt, string Stdout, string Stderr, bool OutputTruncated, string? Error)
{
    /// <summary>SHA-256 des ausgeführten Skripts.</summary>
    public string ApprovalSha256 { get; init; } = "";
}

/// <summary>Nachweise werden neben dem Ziel geschrieben, auf den Datenträger gebracht und erst dann
/// darüber verschoben: Ein Absturz hinterlässt die alte oder die neue Datei, nie eine halbe.</summary>
public static class DurableFile
{
    public static void WriteJson<T>(string path, T value)
        => Write(path, stream => System.Text.Json.JsonSerializer.Serialize(stream, value, Wire.Json));

    /// <summary>Die Quelle wird erst gelöscht, wenn die Kopie vollständig am Ziel steht.</summary>
    public static void Replace(string source, string destination)
    {
        using (var from = File.OpenRead(source)) Write(destination, from.CopyTo);
        File.Delete(source);
    }

    private static void Write(string path, Action<Stream> fill)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fill(stream);
            stream.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
