using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ALNOLIA.HealthAgent;

/// <summary>
/// Der Dienst: holt Aufträge bei der Zentrale (GET agents/{id}/jobs/next, 204 = keiner), liefert
/// Ergebnisse (POST agents/{id}/results), bis die Zentrale sie annimmt, und meldet die Diagnose
/// (POST agents/{id}/diagnostics).
/// </summary>
public sealed class Worker(AgentSettings settings, Journal journal, Runner runner, HttpClient http, RingLog ring, ILogger<Worker> log)
    : BackgroundService
{
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(10), ReportEvery = TimeSpan.FromSeconds(30);
    private volatile string? activeJob;

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        journal.Recover();
        journal.Cleanup(settings.RetentionDays);
        var cleaned = DateTime.UtcNow;
        var reports = Report(stopping);
        while (!stopping.IsCancellationRequested)
        {
            if (DateTime.UtcNow - cleaned > TimeSpan.FromDays(1))
            {
                journal.Cleanup(settings.RetentionDays);
                cleaned = DateTime.UtcNow;
            }
            var busy = false;
            try { busy = await Round(stopping); }
            catch (Exception exception) when (!stopping.IsCancellationRequested)
            {
                log.LogWarning(exception, "Runde fehlgeschlagen: {Reason}", exception.GetBaseException().Message);
            }
            if (!busy) await Task.Delay(Pause, stopping).ContinueWith(_ => { });
        }
        await reports;
    }

    /// <summary>Delivers what is pending, then runs at most one job. True when a job came.</summary>
    private async Task<bool> Round(CancellationToken stopping)
    {
        foreach (var result in journal.Pending()) await Deliver(result, stopping);
        using var response = await http.GetAsync($"agents/{settings.AgentId}/jobs/next", stopping);
        if (response.StatusCode == HttpStatusCode.NoContent) return false;
        response.EnsureSuccessStatusCode();
        var job = await response.Content.ReadFromJsonAsync<Job>(Wire.Json, stopping) ?? throw new InvalidDataException("Leerer Auftrag.");
        if (journal.Seen(job.JobId))
        {
            log.LogInformation("Auftrag {Job} war schon hier; sein Ergebnis wird erneut geliefert.", job.JobId);
            journal.Redeliver(job.JobId);
            return true;
        }
        journal.Begin(job, Codes.Sha256(job.Script));
        activeJob = job.JobId.ToString();
        try
        {
            var result = await runner.RunAsync(job, stopping);
            journal.Finish(result);
            log.LogInformation("Auftrag {Job}: {Status}", job.JobId, result.Status);
        }
        finally { activeJob = null; }
        return true;
    }

    private async Task Deliver(JobResult result, CancellationToken stopping)
    {
        using var response = await http.PostAsJsonAsync($"agents/{settings.AgentId}/results", result, Wire.Json, stopping);
        if (response.IsSuccessStatusCode) journal.Acknowledge(result.JobId);
        else if ((int)response.StatusCode is >= 400 and < 500 and not 408 and not 429)
        {
            var reason = $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(stopping)}";
            journal.DeadLetter(result, reason);
            log.LogWarning("Ergebnis {Job} von der Zentrale abgelehnt ({Reason}); abgelegt unter nicht-zugestellt.", result.JobId, reason);
        }
        else log.LogWarning("Ergebnis {Job} nicht angenommen ({Status}); nächste Runde erneut.", result.JobId, (int)response.StatusCode);
    }

    private async Task Report(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                using var response = await http.PostAsJsonAsync($"agents/{settings.AgentId}/diagnostics",
                    AgentDiagnostics.Build(settings, journal, ring, activeJob), Wire.Json, stopping);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception exception) when (!stopping.IsCancellationRequested)
            {
                log.LogWarning(exception, "Diagnose nicht gesendet: {Reason}", exception.GetBaseException().Message);
            }
            await Task.Delay(ReportEvery, stopping).ContinueWith(_ => { });
        }
    }
}
