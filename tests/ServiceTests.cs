using System.Net;
using Microsoft.Extensions.Logging.Abstractions;

public class ServiceTests
{
    [Fact]
    public async Task RunnerReportsExitCodesTimeoutsAndCutsOutput()
    {
        var runner = new Runner(JournalTests.Settings());
        var ok = await runner.RunAsync(JournalTests.NewJob("echo hallo; echo fehler >&2"), default);
        Assert.Equal(("succeeded", 0, "hallo\n", "fehler\n", false), (ok.Status, ok.ExitCode, ok.Stdout, ok.Stderr, ok.OutputTruncated));
        Assert.Equal(Codes.Sha256("echo hallo; echo fehler >&2"), ok.ApprovalSha256);
        var failed = await runner.RunAsync(JournalTests.NewJob("exit 3"), default);
        Assert.Equal(("failed", 3), (failed.Status, failed.ExitCode));
        var cut = await runner.RunAsync(JournalTests.NewJob("seq 1 100"), default);
        Assert.Equal((20, true), (cut.Stdout.Length, cut.OutputTruncated));
        // The job asks for more than MaxTimeoutSeconds (2); its child "sleep" must die with it.
        var started = DateTime.UtcNow;
        var slow = await runner.RunAsync(JournalTests.NewJob("sleep 60 & wait", timeout: 60), default);
        Assert.Equal("timeout", slow.Status);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));
        Assert.Equal("rejected", (await runner.RunAsync(JournalTests.NewJob(interpreter: "cmd"), default)).Status);
    }

    private sealed class Bridge(HttpStatusCode resultAnswer, Job job) : HttpMessageHandler
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Posted = [];
        private int asked;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            Posted.Enqueue(path);
            if (path.EndsWith("/jobs/next"))
                return Interlocked.Increment(ref asked) > 1 ? new(HttpStatusCode.NoContent) : new(HttpStatusCode.OK) { Content = System.Net.Http.Json.JsonContent.Create(job, options: Wire.Json) };
            await request.Content!.ReadAsStringAsync(token);
            return new(path.EndsWith("/results") ? resultAnswer : HttpStatusCode.OK) { Content = new StringContent("Auftrag unbekannt") };
        }
    }

    [Theory]
    [InlineData(HttpStatusCode.OK)]
    [InlineData(HttpStatusCode.NotFound)]
    [InlineData(HttpStatusCode.TooManyRequests)]
    public async Task WorkerRunsAJobAndDeliversOrDeadLettersItsResult(HttpStatusCode answer)
    {
        var settings = JournalTests.Settings();
        var job = JournalTests.NewJob("echo hallo");
        var bridge = new Bridge(answer, job);
        using var journal = new Journal(settings);
        var worker = new Worker(settings, journal, new Runner(settings), new HttpClient(bridge) { BaseAddress = new Uri(settings.ServerUrl) },
            new RingLog(), NullLogger<Worker>.Instance);
        await worker.StartAsync(default);
        for (var i = 0; i < 100 && !bridge.Posted.Contains("/agents/geraet-1/results"); i++) await Task.Delay(100);
        await worker.StopAsync(default);
        Assert.Contains("/agents/geraet-1/diagnostics", bridge.Posted);
        var deadLetter = Path.Combine(settings.StateDirectory, "nicht-zugestellt", $"{job.JobId:D}.reason.json");
        Assert.Equal(answer == HttpStatusCode.NotFound, File.Exists(deadLetter));
        Assert.Equal(answer == HttpStatusCode.TooManyRequests, journal.Pending().Any(r => r.JobId == job.JobId && r.Status == "succeeded"));
        Assert.Equal(answer == HttpStatusCode.OK, File.Exists(Path.Combine(settings.StateDirectory, $"{job.JobId:D}.ack.json")));
    }
}
