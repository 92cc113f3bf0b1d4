using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ALNOLIA.HealthAgent;

/// <summary>
/// Journal des Dienstes im Arbeitsspeicher für die Zustandsanzeige. Kein Dateilog: Das Journal
/// des Betriebssystems (systemd/Ereignisanzeige) ist der bewährte Ort; dieser Ring ergänzt ihn
/// um das, was für die Fernprüfung zählt, ohne Zusatzdateien anzulegen.
/// </summary>
public sealed class RingLog
{
    public const int Capacity = 400;
    public const int MaxMessage = 800;

    private readonly ConcurrentQueue<Entry> entries = new();
    private long version;

    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
    public long Version => Interlocked.Read(ref version);

    public void Add(string level, string category, string message)
    {
        // A cut message keeps 800 characters plus " …", so it is at most 802 long.
        if (message.Length > MaxMessage) message = message[..MaxMessage] + " …";
        entries.Enqueue(new Entry(DateTimeOffset.UtcNow, level, category, message));
        // Trimming after the enqueue lets concurrent writers briefly exceed Capacity. The oldest
        // entries go first.
        while (entries.Count > Capacity && entries.TryDequeue(out _)) { }
        Interlocked.Increment(ref version);
    }

    public Entry[] Snapshot() => entries.ToArray();

    public sealed record Entry(DateTimeOffset Time, string Level, string Category, string Message);
}

public sealed class RingLoggerProvider : ILoggerProvider
{
    private readonly RingLog ring;

    public RingLoggerProvider(RingLog ring) => this.ring = ring;

    public ILogger CreateLogger(string categoryName)
        => new RingLogger(ring, categoryName.Split('.').Last());

    public void Dispose() { }

    private sealed class RingLogger : ILogger
    {
        private readonly RingLog ring;
        private readonly string category;

        public RingLogger(RingLog ring, string category)
        {
            this.ring = ring;
            this.category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Only the exception's type name is kept, not its message or stack trace.
            ring.Add(logLevel.ToString(), category, formatter(state, exception)
                + (exception is null ? "" : " (" + exception.GetType().Name + ")"));
        }
    }
}

/// <summary>Prüfungs- und Diagnosebericht (ohne Geheimnisse).</summary>
public static class AgentDiagnostics
{
    /// <summary>
    /// Uptime is whole seconds since the RingLog was created, e.g. 90.7 s gives 90. journal.Stats()
    /// runs Pending and may quarantine files.
    /// </summary>
    public static object Build(AgentSettings settings, Journal journal, RingLog ring, string? activeJob)
        => new
        {
            agentId = settings.AgentId,
            deviceName = settings.DeviceName,
            host = Environment.MachineName,
            agentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "",
            os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            serviceUser = Environment.UserName,
            startedAt = ring.Started,
            uptimeSeconds = (long)(DateTimeOffset.UtcNow - ring.Started).TotalSeconds,
            interpreters = settings.Interpreters,
            maxTimeoutSeconds = settings.MaxTimeoutSeconds,
            maxOutputCharacters = settings.MaxOutputCharacters,
            retentionDays = settings.RetentionDays,
            activeJob,
            journal = journal.Stats(),
            log = ring.Snapshot().Select(e => new { e.Time, e.Level, e.Category, e.Message }),
        };
}

/// <summary>
/// Lokale Nachweise unter <c>/var/lib/alnolia-health-agent</c> (Linux) bzw.
/// <c>C:\ProgramData\ALNOLIA.HealthAgent</c> (Windows): Auftragsdatensätze mit Zeitstempeln, der
/// Zustand laufender Aufträge und die Arbeitsordner. Der Zugriff hängt nur vom Dienstnutzer ab.
/// Der Zustand unterscheidet, was sicher gewusst werden kann: wann ein Inhalt zum ersten Mal
/// gesehen wurde, welches Ergebnis gespeichert wurde und welches Ergebnis die Zentrale bestätigt hat.
/// Aus einem beendeten Startmarker wird deshalb kein Ergebnis konstruiert.
/// </summary>
public sealed class Journal : IDisposable
{
    private readonly string root;
    private readonly FileStream instanceLock;

    public Journal(AgentSettings settings)
    {
        root = settings.StateDirectory;
        // The folder is restricted before the lock file is created in it. The lock is held with
        // FileShare.None until Dispose, so a second instance fails here.
        Hardening.EnsurePrivate(root);
        // Genaue Vorprüfung der Instanzsperre: ein zweiter Agent auf demselben Gerät ist ein Fehler.
        instanceLock = new FileStream(Path.Combine(root, "instance.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    public string Root => root;

    private string PathFor(Guid id, string suffix) => Path.Combine(root, $"{id:D}.{suffix}.json");

    /// <summary>Ein Auftrag mit dieser Kennung war bereits hier — unabhängig davon, ob die Ausführung geklappt hat.</summary>
    public bool Seen(Guid id) => File.Exists(PathFor(id, "started"));

    /// <summary>
    /// The started record is already a complete "indeterminate" result, so Recover can store it
    /// unchanged after a crash instead of inventing an outcome. It must be written before the job
    /// runs, because Seen checks only this file.
    /// </summary>
    public void Begin(Job job, string approvalHash = "")
        => DurableFile.WriteJson(PathFor(job.JobId, "started"), new JobResult(job.JobId, job.AgentId, "indeterminate", null,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "", "", false,
            "Der Dienst wurde beendet, bevor ein Ergebnis gespeichert war. Zielsystem prüfen, bevor der Auftrag wiederholt wird.") { ApprovalSha256 = approvalHash });

    public void Finish(JobResult result) => DurableFile.WriteJson(PathFor(result.JobId, "result"), result);

    /// <summary>Bereits ausgeführte, noch nicht bestätigte Ergebnisse, ältestes zuerst. Beschädigte
    /// Nachweise werden unter Quarantäne gelegt und nicht als Ausführungsergebnis gelesen.</summary>
    public List<JobResult> Pending()
    {
        var files = new List<(DateTime Time, JobResult Result)>();
        foreach (var file in Directory.EnumerateFiles(root, "*.result.json"))
        {
            JobResult? result = null;
            try { result = JsonSerializer.Deserialize<JobResult>(File.ReadAllBytes(file), Wire.Json); }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or IOException) { }
            // A record whose JobId does not match its own file name is quarantined like unreadable
            // data, so a copied or renamed file never counts as another job's result.
            if (result is null || !Path.GetFileName(file).Equals($"{result.JobId:D}.result.json", StringComparison.OrdinalIgnoreCase))
                Quarantine(file);
            else if (!File.Exists(PathFor(result.JobId, "ack"))) files.Add((File.GetLastWriteTimeUtc(file), result));
        }
        return files.OrderBy(x => x.Time).Select(x => x.Result).ToList();
    }

    /// <summary>Ein Dienst, der beendet bzw. neu gestartet wird, hinterlässt geöffnete Aufträge.</summary>
    public void Recover()
    {
        foreach (var started in Directory.EnumerateFiles(root, "*.started.json"))
        {
            JobResult? record = null;
            try { record = JsonSerializer.Deserialize<JobResult>(File.ReadAllBytes(started), Wire.Json); }
            catch (Exception exception) when (exception is JsonException or NotSupportedException) { }
            if (record is null)
            {
                Quarantine(started);
                continue;
            }
            // A result already moved to nicht-zugestellt is not recreated here, or a dead-lettered
            // job would come back as pending after every restart.
            if (!File.Exists(PathFor(record.JobId, "result")) &&
                !File.Exists(Path.Combine(root, "nicht-zugestellt", $"{record.JobId:D}.result.json")))
                Finish(record with { FinishedAt = DateTimeOffset.UtcNow });
        }
    }

    public void Acknowledge(Guid id) => DurableFile.WriteJson(PathFor(id, "ack"), new { resultId = id });

    /// <summary>Ein Ergebnis, das die Zentrale dauerhaft ablehnt, darf nicht auf demselben
    /// ablehnbaren Weg erneut erscheinen. Es wird deshalb als eigener Nachweis mit Grund abgelegt:
    /// der enthaltene Auftragsnachweis bleibt geschützt erhalten, anstatt das Gerät in eine
    /// Dauerschleife zu schicken.</summary>
    public void DeadLetter(JobResult result, string reason)
    {
        // The reason is written before the result leaves the root, so a dead-lettered result never
        // lacks its reason.
        var basePath = Directory.CreateDirectory(Path.Combine(root, "nicht-zugestellt")).FullName;
        DurableFile.WriteJson(Path.Combine(basePath, $"{result.JobId:D}.reason.json"),
            new { result.JobId, reason, decidedAt = DateTimeOffset.UtcNow });
        DurableFile.Replace(PathFor(result.JobId, "result"), Path.Combine(basePath, $"{result.JobId:D}.result.json"));
    }

    /// <summary>
    /// Ein Ergebnis für einen bereits gestarteten Auftrag wird unverändert nochmals geliefert
    /// (Antwort ging auf dem Rückweg verloren). Ist der Inhalt noch hier, bleibt er gültig; ist
    /// er wegbereinigt oder beschädigt, schreibt der Dienst keinen neuen Inhalt, sondern ersetzt
    /// den Startmarker durch ein ehrliches Dienstergebnis.
    /// </summary>
    public void Redeliver(Guid id)
    {
        var ack = PathFor(id, "ack");
        if (File.Exists(PathFor(id, "result")))
        {
            if (File.Exists(ack)) File.Delete(ack);
            return;
        }
        // Needs a readable started marker. Call this only for ids where Seen is true, otherwise it
        // throws.
        var started = JsonSerializer.Deserialize<JobResult>(File.ReadAllBytes(PathFor(id, "started")), Wire.Json)!;
        Finish(started with
        {
            FinishedAt = DateTimeOffset.UtcNow, Stdout = "", Stderr = "", OutputTruncated = true,
            Error = "Der Auftrag wurde auf diesem Gerät bereits gestartet; sein Ergebnis konnte nicht zugestellt werden. Zielsystem prüfen.",
        });
        // Deleting the acknowledgement puts the result back into Pending, so it is sent again.
        if (File.Exists(ack)) File.Delete(ack);
    }

    /// <summary>
    /// Pending may quarantine damaged results, so reading these stats can move files. Count gives
    /// -1 for an unreadable folder and 0 for a missing one.
    /// </summary>
    public object Stats() => new
    {
        aufgenommen = Count("*.started.json"),
        ergebnisse = Count("*.result.json"),
        bestaetigt = Count("*.ack.json"),
        offen = Pending().Count,
        nicht_zugestellt = Count("*.result.json", "nicht-zugestellt"),
        quarantaene = Count("*", "quarantaene"),
    };

    public void Cleanup(int retentionDays)
    {
        var old = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var ack in Directory.EnumerateFiles(root, "*.ack.json"))
        {
            // Age counts from the acknowledgement, not from the job. A value of 0 removes every
            // acknowledged job on the next run.
            if (File.GetLastWriteTimeUtc(ack) > old) continue;
            // The first 36 characters are the Guid in the D format used by PathFor.
            var jobId = Path.GetFileName(ack)[..36];
            // The ack goes last. If the run stops partway, the ack survives and the next cleanup
            // retries the other files. Deleting an absent file does not throw.
            foreach (var p in new[] { "result", "started", "ack" })
                try { File.Delete(Path.Combine(root, $"{jobId}.{p}.json")); } catch (IOException) { }
        }
        // Work folders go after one day, judged by the folder's own write time. That time changes
        // when entries are added or removed directly in the folder.
        var work = Path.Combine(root, "work");
        if (Directory.Exists(work))
            foreach (var dir in Directory.EnumerateDirectories(work))
                if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddDays(-1))
                    try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void Quarantine(string file)
    {
        var basePath = Directory.CreateDirectory(Path.Combine(root, "quarantaene")).FullName;
        // The tick suffix keeps repeated quarantines of the same name apart. If the move fails,
        // the file stays and is tried again on the next scan.
        try { File.Move(file, Path.Combine(basePath, Path.GetFileName(file) + "." + DateTime.UtcNow.Ticks), true); }
        catch (IOException) { }
    }

    public void Dispose() => instanceLock.Dispose();

    private int Count(string pattern, string? sub = null)
    {
        var basePath = sub is null ? root : Path.Combine(root, sub);
        try { return Directory.Exists(basePath) ? Directory.EnumerateFiles(basePath, pattern).Count() : 0; }
        catch (IOException) { return -1; }
        catch (UnauthorizedAccessException) { return -1; }
    }
}
