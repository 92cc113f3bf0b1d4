using System.Buffers.Text;
using System.Text.Json;

public class PairingTests
{
    private static string Code(string url) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { url, sha256 = "AB12", agentId = "geraet-1" }));

    [Fact]
    public void PairsOnceAndKeepsTheIdentityWhenPairedAgain()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        string[] pair = ["koppeln", "--code", Code("https://127.0.0.1:5443/"), "--dir", root + "/etc", "--state", root + "/state", "--bash", "/bin/sh"];
        Assert.Equal(1, Cli.Run(["geraetecode", "--dir", root + "/etc"]));
        Assert.Equal(0, Cli.Run(pair));
        var settings = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(root + "/etc/config.json"), Wire.Json)!;
        settings.Validate();
        Assert.Equal(("geraet-1", "AB12", "/bin/sh"), (settings.AgentId, settings.BridgeCertificateSha256, settings.Interpreters["bash"]));
        string DeviceCode() { using var c = SelfSigned.LoadForTls(settings.ClientCertificatePath, null); return Codes.DeviceCode(c); }
        var first = DeviceCode();
        Assert.Equal(0, Cli.Run(pair));
        Assert.Equal(first, DeviceCode());
        Assert.Equal(0, Cli.Run(["device-code", "--dir", root + "/etc"]));
    }

    [Fact]
    public void RefusesMissingOrBadCodesAndWritesNothing()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "etc");
        foreach (var code in new[] { "", "%%%", Code("http://127.0.0.1:5443/") })
            Assert.NotEqual(0, Cli.Run(["pair", "--code", code, "--dir", dir]));
        Assert.NotEqual(0, Cli.Run(["pair", "--dir", dir]));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ValidateRefusesConfigsTheServiceCannotRunWith()
    {
        var good = JournalTests.Settings(retentionDays: 0);
        good.Validate();
        AgentSettings[] bad = [good with { AgentId = "" }, good with { ServerUrl = "http://127.0.0.1/" }, good with { Interpreters = new() },
            good with { MaxOutputCharacters = 0 }, good with { RetentionDays = -1 }];
        Assert.All(bad, s => Assert.Throws<InvalidDataException>(s.Validate));
    }
}
