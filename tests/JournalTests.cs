using System.Text.Json;

public class JournalTests
{
    internal static AgentSettings Settings(int retentionDays = 30) => new()
    {
        AgentId = "geraet-1", DeviceName = "test", ServerUrl = "https://127.0.0.1:5443/", BridgeCertificateSha256 = "AB",
        ClientCertificatePath = "geraet.pfx", StateDirectory = Directory.CreateTempSubdirectory().FullName,
        Interpreters = new() { ["bash"] = "/bin/bash" }, MaxTimeoutSeconds = 2, MaxOutputCharacters = 20, RetentionDays = retentionDays,
    };

    internal static Job NewJob(string script = "echo hallo", string interpreter = "bash", int timeout = 30)
        => new(Guid.NewGuid(), "geraet-1", interpreter, script, timeout);

    private static int Stat(Journal journal, string name) => JsonSerializer.SerializeToElement(journal.Stats()).GetProperty(name).GetInt32();

    [Fact]
    public void KeepsResultsPendingUntilAcknowledgedAndRedeliversThem()
    {
        using var journal = new Journal(Settings());
        var job = NewJob();
        journal.Begin(job, "hash");
        Assert.True(journal.Seen(job.JobId));
        journal.Finish(new JobResult(job.JobId, job.AgentId, "succeeded", 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "hallo", "", false, null));
        Assert.Equal("succeeded", Assert.Single(journal.Pending()).Status);
        journal.Acknowledge(job.JobId);
        Assert.Empty(journal.Pending());
        journal.Redeliver(job.JobId);
        Assert.Equal(job.JobId, Assert.Single(journal.Pending()).JobId);
        Assert.Throws<IOException>(() => new Journal(new AgentSettings { StateDirectory = journal.Root }));
    }

    [Fact]
    public void RecoversStartedJobsAsIndeterminateButNotDeadLetteredOnes()
    {
        var settings = Settings();
        using (var journal = new Journal(settings))
        {
            journal.Begin(NewJob(), "hash");
            var refused = NewJob();
            journal.Begin(refused);
            journal.Recover();
            Assert.All(journal.Pending(), r => Assert.Equal("indeterminate", r.Status));
            journal.DeadLetter(journal.Pending().Single(r => r.JobId == refused.JobId), "404");
        }
        using var restarted = new Journal(settings);
        restarted.Recover();
        var pending = Assert.Single(restarted.Pending());
        Assert.Equal("hash", pending.ApprovalSha256);
        Assert.Equal(1, Stat(restarted, "nicht_zugestellt"));
        Assert.Equal(2, Stat(restarted, "aufgenommen"));
    }

    [Fact]
    public void QuarantinesDamagedRecords()
    {
        using var journal = new Journal(Settings());
        File.WriteAllText(Path.Combine(journal.Root, $"{Guid.NewGuid():D}.result.json"), "{ halb");
        var copied = Path.Combine(journal.Root, $"{Guid.NewGuid():D}.result.json");
        DurableFile.WriteJson(copied, new JobResult(Guid.NewGuid(), "geraet-1", "failed", 1, default, default, "", "", false, null));
        Assert.Empty(journal.Pending());
        Assert.Equal(2, Stat(journal, "quarantaene"));
    }

    [Fact]
    public void CleanupRemovesOnlyAcknowledgedJobsPastRetention()
    {
        using var journal = new Journal(Settings());
        var (acknowledged, open) = (NewJob(), NewJob());
        foreach (var job in new[] { acknowledged, open })
        {
            journal.Begin(job);
            journal.Recover();
        }
        journal.Acknowledge(acknowledged.JobId);
        journal.Cleanup(30);
        Assert.True(journal.Seen(acknowledged.JobId));
        journal.Cleanup(0);
        Assert.False(journal.Seen(acknowledged.JobId));
        Assert.True(journal.Seen(open.JobId));
        Assert.Single(journal.Pending());
    }
}
