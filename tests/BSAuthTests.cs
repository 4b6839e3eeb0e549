/*
 * Each test calls Stubs.Reset, then drives BSAuthClient and checks its reply, Settings.Default,
 * the API's recorded requests or the database. Approval tests start ApproveLinkDialog unawaited
 * before the credential call and await it afterwards. WorkerTests runs the whole host against an
 * API that no longer lists the stored token.
 */
using System.Diagnostics;
using ZenleRix;
using ZenleRix.Properties;

namespace Tests;

/// <summary>
/// BS_Auth under Mono, started by BSAuthClient through the schtasks stand-in and spoken to over
/// its pipe, as the service does.
/// </summary>
public class BSAuthTests
{
    /// <summary>
    /// Sets one process variable for a single InitializeCredentialsAsync call and puts the earlier
    /// value back in finally, even when the call throws; a variable that was unset before is
    /// removed again, since setting null deletes it.
    /// </summary>
    private static async Task<string> GetCredentialsWith(string variable, string value)
    {
        var before = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, value);
        try
        {
            return await BSAuthClient.InitializeCredentialsAsync(CancellationToken.None);
        }
        finally
        {
            Environment.SetEnvironmentVariable(variable, before);
        }
    }

    /// <summary>
    /// Presses Enter in BS_Auth's link dialog once it shows on the Xvfb display.
    /// </summary>
    internal static async Task ApproveLinkDialog()
    {
        // Polls 60 times at 500 ms, about 30 seconds, and returns without error if the window
        // never shows, leaving the outcome to the credential call.
        for (var i = 0; i < 60; i++)
        {
            await Task.Delay(500);
            using var search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"Confirm Server Link\"") { RedirectStandardOutput = true })!;
            var window = (await search.StandardOutput.ReadToEndAsync()).Split('\n')[0].Trim();
            if (window != "")
            {
                await Task.Delay(500);
                // With --sync, xdotool waits until the window really has focus, so Return goes to
                // the dialog and not to whatever held focus before.
                Process.Start("xdotool", $"windowfocus --sync {window} key Return")!.WaitForExit();
                return;
            }
        }
    }

    [Fact]
    public async Task WithAStoredTokenTheConnectionStringIsFetchedAndStored()
    {
        Stubs.Reset();
        Settings.Default.connectionString = "";

        Assert.Equal("SUCCESS", await BSAuthClient.InitializeCredentialsAsync(CancellationToken.None));

        Assert.Equal(Environment.GetEnvironmentVariable("DENTRIX_API_CONNECTION_STRING"), Settings.Default.connectionString);
        Assert.Empty(Process.GetProcessesByName("BS_Auth"));
    }

    [Fact]
    public async Task ApprovedLinkStoresTheIssuedToken()
    {
        Stubs.Reset();
        Settings.Default.authToken = "";

        var approve = ApproveLinkDialog();
        Assert.Equal("SUCCESS", await BSAuthClient.InitializeCredentialsAsync(CancellationToken.None));
        await approve;

        // The API appends every token it issues to tokens.txt, so its last line is the one this
        // link produced.
        Assert.Equal(File.ReadAllLines(Path.Combine(Stubs.ApiData, "tokens.txt")).Last(), Settings.Default.authToken);
        // Reset's own link request ran before Reset deleted the request records, so the one
        // recorded here is the client's.
        Assert.Single(Stubs.Received("POST", "practice/link"));
    }

    [Fact]
    public async Task UnansweredOrUnnamedLinkIsRefused()
    {
        Stubs.Reset();
        Settings.Default.authToken = "";

        Assert.Equal("Error: TimedOut", await BSAuthClient.InitializeCredentialsAsync(CancellationToken.None));
        // The link reply carries the title from practice.json, so the client now gets a title of a
        // single space.
        Stubs.SetPractice(p => p["title"] = " ");
        Assert.Equal("Error: Error", await BSAuthClient.InitializeCredentialsAsync(CancellationToken.None));
        Assert.Equal("", Settings.Default.authToken);
    }

    [Fact]
    public async Task DentrixRefusalsComeBackAsErrors()
    {
        Stubs.Reset();
        Settings.Default.connectionString = "";

        Assert.StartsWith("Error: Dentrix Version Must be G6.2 or higher. Your version is 16",
            await GetCredentialsWith("DENTRIX_API_VERSION", "16.1"));
        Assert.Equal("Error: Could not get Connection String. Code: 2",
            await GetCredentialsWith("DENTRIX_API_CONNECTION_STRING", ""));
        Assert.Equal("", Settings.Default.connectionString);
    }

    [Fact]
    public async Task UploadedDocumentLandsInThePracticeDatabase()
    {
        Stubs.Reset();
        var file = Path.Combine(Path.GetTempPath(), "xray.png");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

        var reply = await BSAuthClient.UploadDocumentAsync(
            new[] { Stubs.Odbc, "1", "1", file, "X-Ray", "Bitewing", "2026-12-01", "left side" }, CancellationToken.None);

        Assert.Equal("Document was successfully imported", reply);
        var row = Assert.Single(Stubs.Query("select entity_id, full_path, document_category, note_text from admin.documents"));
        Assert.Equal(file, row["full_path"]);
        Assert.Equal("left side", row["note_text"]);
    }
}

public class WorkerTests
{
    [Fact]
    public async Task AfterA401TheWorkerGetsNewCredentialsAndWaitsTheRetryInterval()
    {
        Stubs.Reset();
        Settings.Default["webSocketUrl"] = "ws://127.0.0.1:9/cable";
        // Reset leaves this interval alone while zeroing the other int settings, so the value set
        // here holds.
        Settings.Default.logoutRetryInterval = 600000;
        var old = Settings.Default.authToken;
        var tokens = Path.Combine(Stubs.ApiData, "tokens.txt");
        var issued = File.ReadAllText(tokens);
        // Emptying tokens.txt makes the API answer the stored token with 401; finally appends the
        // saved lines back so Stubs' cached token stays valid for later tests.
        File.WriteAllText(tokens, "");
        using var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
        try
        {
            var approve = BSAuthTests.ApproveLinkDialog();
            await host.StartAsync();
            await approve;
            // Waits up to 120 × 250 ms, 30 seconds, for a token other than the old one to be
            // saved.
            for (var i = 0; i < 120 && (Settings.Default.authToken == "" || Settings.Default.authToken == old); i++) await Task.Delay(250);
            await Task.Delay(5000);
            await host.StopAsync();

            Assert.Single(Stubs.Received("POST", "practice/link"));
            Assert.Equal(File.ReadAllLines(tokens).Last(), Settings.Default.authToken);
            // The middleware records refused requests too, so a refused GET counts toward this
            // single one; none arrived in the 5 seconds after the new token was saved.
            Assert.Single(Stubs.Received("GET", "practice"));
        }
        finally
        {
            File.AppendAllText(tokens, issued);
        }
    }
}
