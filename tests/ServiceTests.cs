/*
 * Tests call internals directly, reaching two private static methods by reflection, and mostly
 * assert exact return values or messages, so renaming those methods or changing a message fails
 * them.
 */
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using DentrixDesktop.Model;
using ZenleRix;
using ZenleRix.Model.Resources;
using ZenleRix.Model.Utilities;
using ZenleRix.Properties;

namespace Tests;

/// <summary>
/// The service's start-up repair, its public calls as they run off Windows, and the rules the
/// sync jobs rest on.
/// </summary>
public class ServiceTests
{
    [Fact]
    public void StartUpRepairsAUserSettingsFileHoldingNulCharacters()
    {
        Stubs.Reset();
        // FilePath is the per-user user.config that Settings.Default saves its user-scoped values
        // to.
        var path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
        var content = File.ReadAllText(path);
        File.WriteAllText(path, content.Replace("<userSettings>", "<userSettings>\0\0\0"));
        // Deleting any old backup first lets the check below prove that LoadSettings wrote a new
        // one.
        File.Delete(path + ".bak");
        Settings.Default.Reload();

        // A renamed LoadSettings makes GetMethod return null and this line throw
        // NullReferenceException.
        typeof(Worker).GetMethod("LoadSettings", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

        Assert.True(File.Exists(path + ".bak"));
        Assert.False(File.ReadAllText(path).Contains('\0'));
        Assert.Equal(Stubs.Odbc, Settings.Default.connectionString);
    }

    [Fact]
    public void SavedCredentialsAreCheckedWithoutWritingThemToTheLog()
    {
        Stubs.Reset();
        // FileShare.ReadWrite is needed because Serilog's file sink keeps tests.log open for
        // writing; seeking to the end limits the check to lines written during savedCredentials.
        using var log = new FileStream(Path.Combine(Environment.GetEnvironmentVariable("DENTRIX_STUB_RUN")!, "tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Seek(0, SeekOrigin.End);

        Assert.True(RememberMe.savedCredentials());

        var text = new StreamReader(log).ReadToEnd();
        Assert.DoesNotContain(Settings.Default.authToken, text);
        Assert.DoesNotContain(Settings.Default.connectionString, text);
    }

    [Fact]
    public void ConfigFileFixerLeavesAFileItCannotParseAsItWas()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<configuration>\0<broken");

        ConfigFileFixer.FixUserConfigFile(path);

        Assert.Equal("<configuration>\0<broken", File.ReadAllText(path));
        // Even an unparsable file gets a backup, while its text, NUL included, stays as written.
        Assert.True(File.Exists(path + ".bak"));
    }

    [Fact]
    public void SessionCheckFindsAndEndsAProcessByName()
    {
        var probe = Path.Combine(Path.GetTempPath(), "dtxprobe");
        // A copy of sleep named dtxprobe gives a process whose name belongs to this test alone; a
        // copy left by an earlier run is reused.
        if (!File.Exists(probe)) File.Copy("/bin/sleep", probe);
        using var process = Process.Start(probe, "60");

        Assert.True(SessionCheck.IsAppRunning("dtxprobe"));
        SessionCheck.KillProcessesByName("dtxprobe");
        Assert.True(process.WaitForExit(5000));
        Assert.False(SessionCheck.IsAppRunning("dtxprobe"));
        Assert.False(SessionCheck.IsWorkstationLocked());
        Assert.False(SessionCheck.IsAnyUserLogged());
    }

    [Fact]
    public void WindowsOnlyCallsTakeTheirErrorPaths()
    {
        Assert.StartsWith("Error restarting NorsaBexService: ", ServiceHelper.RestartService("NorsaBexService"));
        Assert.Equal("", RegistryHelper.ReadPracticeName());
        Assert.Equal("Something went wrong while authenticating user", new Auth().authenticationUser("/tmp/none.key"));
    }

    [Fact]
    public void LogStreamNameCarriesPrefixMachineAndUtcTime()
    {
        var name = new PrefixedLogStreamProvider("svc").GetLogStreamName();

        Assert.StartsWith($"svc-{Environment.MachineName}-{Environment.OSVersion}-", name);
        // name[^19..] is the last 19 characters, the length of a yyyy-MM-dd-HH-mm-ss time: 14
        // digits and 5 dashes.
        Assert.True(DateTime.TryParseExact(name[^19..], "yyyy-MM-dd-HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out _));
    }

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, "5")]
    [InlineData(HttpStatusCode.NotFound, "4")]
    [InlineData(HttpStatusCode.Unauthorized, "401")]
    [InlineData(HttpStatusCode.Redirect, "302")]
    [InlineData(HttpStatusCode.OK, null)]
    public void RestErrorsMapToTheCodesTheModelsRetryOn(HttpStatusCode status, string expected)
    {
        // By these cases, 503 and 404 come back as their first digit, 401 and 302 whole, and 200
        // as null.
        Assert.Equal(expected, new DentrixDesktop.Error().getRestErrors(new HttpResponseMessage(status), "{\"errors\":\"x\"}"));
    }

    [Theory]
    [InlineData("{\"data\":{\"attributes\":{\"selnevik_tmp_suspend\":true}}}", true, true)]
    [InlineData("{\"data\":{\"attributes\":{\"selnevik_tmp_suspend\":false}}}", true, false)]
    [InlineData("{\"selnevik_tmp_suspend\":true}", false, true)]
    [InlineData("{\"selnevik_tmp_suspend\":true}", true, false)]
    [InlineData("5", false, false)]
    public void SuspendIsReadFromThePracticeOrTheDataResponse(string response, bool practice, bool expected)
    {
        // With practice true the flag is read under data.attributes, otherwise at the top level; a
        // flag in the other place, or the non-object 5, gives false.
        Assert.Equal(expected, response.IsSuspendSyncRequired(practice));
    }

    [Fact]
    public void DeletablesWindowOpensAt1315AndClosesOnceRunThatDay()
    {
        var isTime = typeof(Data).GetMethod("IsTimeForDeletables", BindingFlags.NonPublic | BindingFlags.Static)!;
        Settings.Default.LastDeletableRunDate = DateTime.Today;
        Assert.False((bool)isTime.Invoke(null, null)!);
        Settings.Default.LastDeletableRunDate = DateTime.Today.AddDays(-1);
        // With the last run set to yesterday, it answers true exactly when the local clock is at
        // or past 13:15.
        Assert.Equal(DateTime.Now.TimeOfDay >= new TimeSpan(13, 15, 0), (bool)isTime.Invoke(null, null)!);
    }

    [Fact]
    public async Task ExecuteWithTimeoutThrowsWhenTheTaskOutlivesItsLimit()
    {
        await Assert.ThrowsAsync<TimeoutException>(() => Utilities.ExecuteWithTimeout(async () =>
        {
            await Task.Delay(2000);
            return "1";
        }, TimeSpan.FromMilliseconds(50), "slow"));
        // A 2 second task against a 50 ms limit throws; a completed task returns its value, and
        // the third argument can be left out.
        Assert.Equal("1", await Utilities.ExecuteWithTimeout(() => Task.FromResult("1"), TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void ARowThatFailsToReadIsSkippedWithStatusError()
    {
        Stubs.Reset();

        // 1e40 exceeds the largest .NET decimal, about 7.9e28, so reading row 1 fails; the result
        // is then marked error and keeps only row 2.
        var result = new DbAdapter().executeSql("select 1 as id, 1e40::numeric as amount union all select 2, 5 order by id", "rows");

        Assert.Equal("error", result["status"]);
        var row = Assert.Single((List<Dictionary<string, object>>)((Dictionary<string, object>)result["rows"])["rows"]);
        Assert.Equal(2, row["id"]);
    }

    [Fact]
    public async Task ReferralSourcesGoOutInBatchesOf500()
    {
        Stubs.Reset();
        var rows = Enumerable.Range(1, 1000).Select(i => new Dictionary<string, object> { ["id"] = i }).ToList();

        Assert.Equal("1", await new PatientReferralSources().publishReferralSources(rows));

        // 1000 rows must go out as two posts of 500, counted by each body's data array.
        Assert.Equal(new[] { 500, 500 }, Stubs.Received("POST", "data/patient_referral_sources").Select(b => b!["data"]!.AsArray().Count));
    }
}
