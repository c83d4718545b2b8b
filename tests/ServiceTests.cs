using Serilog;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-ins of stubs/, started once in this process
internal static class StandIns
{
    /// <summary>
    /// Lazy runs Start once, however many test constructors call Up, so the listeners are bound to
    /// their ports only once.
    /// </summary>
    private static readonly Lazy<bool> Started = new Lazy<bool>(() => { Stubs.Program.Start(); return true; });

    public static void Up()
    {
        _ = Started.Value;
        // Relative paths such as relay.pfx then resolve against the test output folder.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        RelayService.ApiBaseUrl = "http://localhost:5080/PERSONALITY";
    }
}

public sealed class ServiceTests
{
    public ServiceTests() => StandIns.Up();

    [Fact]
    public void TokenIsKeptAndAnswersTheNextApiCall()
    {
        RelayService.AccessToken = string.Empty;
        RelayService.FetchAccessToken();
        Assert.Matches("^[0-9a-f]{32}$", RelayService.AccessToken);
        Assert.Contains("\"machine\":\"P1\"", RelayService.PostProductionData());
    }

    [Fact]
    public void LicenceServerOfTheSettingRefuses()
    {
        RelayService.LicenseServerUrl = "http://localhost:5080";
        Assert.Equal(string.Empty, new RelayService().LookupActiveUrl("rt_server", "DEMO-0001"));
    }

    // The shipped Tabell.xml: its sqlcon names no catalog and its <product/> is empty
    [Fact]
    public void StartReadsTheLicenceCodeAndWithoutAKeyReportsLicensenSaknas()
    {
        var eventLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Mono's local event log type writes entries under this temporary folder, which the last
        // assertion searches for the missing-licence message.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(Environment.NewLine));
        RelayService.DeviceId = RelayService.AccessToken = RelayService.LicenseServerUrl = string.Empty;

        new RelayService().RunInteractive(new string[0]);
        Log.CloseAndFlush();

        var text = output.ToString();
        Assert.Contains("Data Source=localhost;User ID=metrik;Password=metrik;Initial Catalog=system", text);
        Assert.Contains("API URL: http://localhost:5080/PERSONALITY", text);
        Assert.Equal("DEMO-0001", RelayService.DeviceId);
        Assert.NotEmpty(RelayService.AccessToken);
        Assert.Contains("Licensen saknas", text);
        Assert.Contains("\"Host\":\"Licensen saknas\",\"Managerid\":\"DEMO-0001\"", text);
        Assert.Contains(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("Licensen saknas"));
    }
}
