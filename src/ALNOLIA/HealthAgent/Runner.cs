using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace ALNOLIA.HealthAgent;

/// <summary>Führt einen Auftrag mit dem eingerichteten Interpreter aus, begrenzt in Zeit und Ausgabe.</summary>
public sealed class Runner(AgentSettings settings)
{
    /// <summary>Stopping the service kills the job and throws, so no result is stored and Recover
    /// reports the job as indeterminate.</summary>
    public async Task<JobResult> RunAsync(Job job, CancellationToken stopping)
    {
        var startedAt = DateTimeOffset.UtcNow;
        JobResult Result(string status, int? exitCode, string stdout = "", string stderr = "", bool truncated = false, string? error = null)
            => new(job.JobId, job.AgentId, status, exitCode, startedAt, DateTimeOffset.UtcNow, stdout, stderr, truncated, error)
                { ApprovalSha256 = Codes.Sha256(job.Script) };
        if (!settings.Interpreters.TryGetValue(job.Interpreter, out var interpreter))
            return Result("rejected", null, error: $"Der Interpreter '{job.Interpreter}' ist auf diesem Gerät nicht eingerichtet.");
        var folder = Directory.CreateDirectory(Path.Combine(settings.StateDirectory, "work", job.JobId.ToString("D"))).FullName;
        var script = Path.Combine(folder, job.Interpreter == "powershell" ? "auftrag.ps1" : "auftrag.sh");
        await File.WriteAllTextAsync(script, job.Script, stopping);
        var start = new ProcessStartInfo(interpreter)
            { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        if (job.Interpreter == "powershell") foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-File" }) start.ArgumentList.Add(a);
        start.ArgumentList.Add(script);
        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Win32Exception exception) { return Result("error", null, error: $"{interpreter} ließ sich nicht starten: {exception.Message}"); }
        process.StandardInput.Close();
        var stdout = Read(process.StandardOutput);
        var stderr = Read(process.StandardError);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        limit.CancelAfter(TimeSpan.FromSeconds(Math.Min(job.TimeoutSeconds, settings.MaxTimeoutSeconds)));
        var timedOut = false;
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            stopping.ThrowIfCancellationRequested();
            timedOut = true;
        }
        await process.WaitForExitAsync(CancellationToken.None);
        var (output, outputCut) = await stdout;
        var (errors, errorsCut) = await stderr;
        return timedOut
            ? Result("timeout", null, output, errors, outputCut || errorsCut, "Zeitlimit überschritten; der Prozessbaum wurde beendet.")
            : Result(process.ExitCode == 0 ? "succeeded" : "failed", process.ExitCode, output, errors, outputCut || errorsCut);
    }

    /// <summary>Reads to the end so the child never blocks on a full pipe, but keeps only the cap.</summary>
    private async Task<(string Text, bool Cut)> Read(StreamReader reader)
    {
        var text = new StringBuilder();
        var buffer = new char[8192];
        var cut = false;
        for (int n; (n = await reader.ReadAsync(buffer)) > 0;)
        {
            var take = Math.Min(n, settings.MaxOutputCharacters - text.Length);
            text.Append(buffer, 0, take);
            cut |= take < n;
        }
        return (text.ToString(), cut);
    }
}
