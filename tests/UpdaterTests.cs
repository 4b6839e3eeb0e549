/*
 * Tests the updater's services directly and through its host. BuildHost overrides the file and API
 * base URLs on the command line so they point at Stubs.ApiUrl, and private helpers of Program are
 * reached through reflection. The TLS test makes its own CA and leaf certificates and a CRL served
 * from the API's file tree. Process tests start copies of /bin/sleep under chosen names.
 * Windows-only reads such as the registry and the event log are expected to give empty or failure
 * results here.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SellaVo;
using SellaVo.Configuration;
using SellaVo.Services;
using SellaVo.Services.Updates;
using SellaVo.Utilities;

namespace Tests;

/// <summary>
/// The updater's jobs through its own classes, as far as this machine allows: Windows-only calls
/// take their error paths here.
/// </summary>
public class UpdaterTests
{
    /// <summary>
    /// The global Serilog logger, handed to each service that is built directly.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.Logger;

    /// <summary>
    /// Arguments in the --Section:Key=value form override the matching configuration keys, sending
    /// the host's requests to Stubs.ApiUrl.
    /// </summary>
    private static IHost BuildHost() => Program.CreateHostBuilder(new[]
    {
        $"--SellaVo:AwsS3BaseUrl={Stubs.ApiUrl}/files/", $"--SellaVo:TeamCareApiBaseUrl={Stubs.ApiUrl}/api/v1/teamcare/"
    }).Build();

    /// <summary>
    /// A copy of /bin/sleep under the given name gives a process that can be found by that name.
    /// The copy is made once and reused on later calls.
    /// </summary>
    private static Process StartProbe(string name, string seconds)
    {
        var probe = Path.Combine(Path.GetTempPath(), name);
        if (!File.Exists(probe)) File.Copy("/bin/sleep", probe);
        return Process.Start(probe, seconds);
    }

    [Fact]
    public async Task WorkerRunsThePatchCheckWhichStopsWithoutAVersion()
    {
        Stubs.Reset();
        using var host = BuildHost();
        // The check only counts if Worker is registered as a hosted service that StartAsync will
        // run.
        Assert.Contains(host.Services.GetServices<IHostedService>(), s => s is Worker);

        await host.StartAsync();
        // One second gives the worker time to run its first patch check before the host stops.
        await Task.Delay(1000);
        await host.StopAsync();

        // No patch version is served, so the check answers false and records no request whose file
        // name contains teamcare.
        Assert.False(await host.Services.GetRequiredService<PatchUpdateService>().CheckAndApplyPatchAsync(CancellationToken.None));
        Assert.Empty(Directory.GetFiles(Path.Combine(Stubs.ApiData, "requests"), "*teamcare*"));
    }

    [Fact]
    public async Task VersionClientReadsFromTheUpdateServerAndRetriesAServerError()
    {
        Stubs.Reset();
        Directory.CreateDirectory(Path.Combine(Stubs.ApiData, "files/dentrix/patch"));
        File.WriteAllText(Path.Combine(Stubs.ApiData, "files/dentrix/patch/version.txt"), "4.1.0\n");
        // The first GET of the version file gets a 503 and the next one gets the file.
        await Stubs.Http.PostAsync(Stubs.ApiUrl + "/stub/fail?path=/files/dentrix/patch/version.txt&status=503&count=1", null);
        using var host = BuildHost();
        var client = host.Services.GetRequiredService<IHttpClientFactory>().CreateClient("VersionClient");

        Assert.Equal("4.1.0\n", await client.GetStringAsync("dentrix/patch/version.txt"));
        // Two request records show that the client's handler retried the 503 rather than returning
        // it.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(Stubs.ApiData, "requests"), "*_GET_files_dentrix_patch_version.txt.json").Length);
    }

    [Fact]
    public void TlsAcceptsOnlyChainsThroughTheBundledCasForTheRightHostAndOnRepeats()
    {
        using var root = MakeCa("CN=Stand-in Root");
        using var other = MakeCa("CN=Other Root");
        // The CRL is signed by root, has number 1 and expires in seven days, so the leaf's
        // revocation check can succeed.
        var crl = new CertificateRevocationListBuilder().Build(root, 1, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Directory.CreateDirectory(Path.Combine(Stubs.ApiData, "files/tls"));
        // A random file name keeps this run's CRL apart from any earlier one, and the leaf points
        // at it over HTTP through the API.
        var crlName = $"tls/{Guid.NewGuid():N}.crl";
        File.WriteAllBytes(Path.Combine(Stubs.ApiData, "files", crlName), crl);
        using var leaf = MakeLeaf(root, "CN=good.test", Stubs.ApiUrl + "/files/" + crlName);
        using var stray = MakeLeaf(other, "CN=stray.test", null);

        var pem = Path.GetTempFileName();
        // The PEM holds both CAs, so LoadCertificatesFromPemFile must read every certificate in
        // the file.
        File.WriteAllText(pem, other.ExportCertificatePem() + "\n" + root.ExportCertificatePem() + "\n");
        var load = typeof(Program).GetMethod("LoadCertificatesFromPemFile", BindingFlags.NonPublic | BindingFlags.Static)!;
        var extraCAs = (X509Certificate2[])load.Invoke(null, new object[] { pem })!;
        Assert.Equal(2, extraCAs.Length);

        // Root also goes into the current user's root store for the test and is removed in
        // finally, leaving the store as it was before.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var trusted = X509CertificateLoader.LoadCertificate(root.RawData);
        store.Add(trusted);
        try
        {
            // A fresh client name per run keeps the repeated decision below from seeing results of
            // other runs.
            var client = "tls-" + Guid.NewGuid();
            // A chain error alone is accepted when the leaf chains through the extra CAs, and the
            // same answer must come on a repeat.
            Assert.True(TlsValidationLogger.LogAndDecide(new object(), leaf, null, SslPolicyErrors.RemoteCertificateChainErrors, client, extraCAs));
            Assert.True(TlsValidationLogger.LogAndDecide(new object(), leaf, null, SslPolicyErrors.RemoteCertificateChainErrors, client, extraCAs));
            // A name mismatch is rejected even though the chain is good.
            Assert.False(TlsValidationLogger.LogAndDecide(new object(), leaf, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch, client, extraCAs));
            // The stray leaf is rejected on a chain error although its issuer is in the bundle.
            // With no policy errors it is accepted, so these checks apply only when the platform
            // reports errors.
            Assert.False(TlsValidationLogger.LogAndDecide(new object(), stray, null, SslPolicyErrors.RemoteCertificateChainErrors, client, extraCAs));
            Assert.True(TlsValidationLogger.LogAndDecide(new object(), stray, null, SslPolicyErrors.None, client, extraCAs));
        }
        finally
        {
            store.Remove(trusted);
        }
    }

    /// <summary>
    /// Self-signed 2048-bit RSA CA with a critical CA basic constraint, no path length limit, and
    /// key usage for signing certificates and CRLs. The subject key identifier lets leaves carry a
    /// matching authority key identifier. Validity starts a day back so small clock differences do
    /// not matter.
    /// </summary>
    private static X509Certificate2 MakeCa(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>
    /// Leaf signed by issuer and tied to it through the authority key identifier. It gets a CRL
    /// distribution point only when crlUrl is given, and its serial is the first 8 bytes of a new
    /// GUID.
    /// </summary>
    private static X509Certificate2 MakeLeaf(X509Certificate2 issuer, string name, string crlUrl)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        if (crlUrl != null)
            request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
        return request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), Guid.NewGuid().ToByteArray()[..8]);
    }

    /// <summary>
    /// Names are matched without regard to case and split on comma or pipe. Unknown names are
    /// dropped, and an empty result or a null setting falls back to Tls12 | Tls13.
    /// </summary>
    [Theory]
    [InlineData("Tls12,Tls13", SslProtocols.Tls12 | SslProtocols.Tls13)]
    [InlineData("tls13", SslProtocols.Tls13)]
    [InlineData("Tls12|bogus", SslProtocols.Tls12)]
    [InlineData("bogus", SslProtocols.Tls12 | SslProtocols.Tls13)]
    [InlineData(null, SslProtocols.Tls12 | SslProtocols.Tls13)]
    public void TlsProtocolListsAreParsedWithAFallback(string setting, SslProtocols expected)
    {
        var parse = typeof(Program).GetMethod("ParseTlsProtocols", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(expected, parse.Invoke(null, new object[] { setting }));
    }

    [Fact]
    public async Task InstallerReturnsTheExitCodeOrLeavesItRunningWhenCancelled()
    {
        var msi = Path.GetTempFileName();
        var log = Path.GetTempFileName();
        var runner = new InstallerRunner(Log);
        // RunMsiAsync must hand back the exit code set here, 87.
        Environment.SetEnvironmentVariable("MSIEXEC_STUB_EXIT_CODE", "87");
        try
        {
            Assert.Equal(87, await runner.RunMsiAsync(msi, log, CancellationToken.None));
            // The log file names the package, so the install command line is written to it.
            Assert.Contains(msi, File.ReadAllText(log));
            // A package path that does not exist throws FileNotFoundException before anything is
            // started.
            await Assert.ThrowsAsync<FileNotFoundException>(() => runner.RunMsiAsync("/tmp/none.msi", log, CancellationToken.None));

            // The install is made to last 30 seconds while the token cancels after 500 ms. The
            // runner then returns DetachedExitCode and leaves the process running.
            Environment.SetEnvironmentVariable("MSIEXEC_STUB_SECONDS", "30");
            using var cancel = new CancellationTokenSource(500);
            Assert.Equal(InstallerRunner.DetachedExitCode, await runner.RunMsiAsync(msi, log, cancel.Token));
            // The detached installer is still alive, and it is killed here together with its child
            // processes so it does not outlive the test.
            var running = Process.GetProcessesByName("msiexec.exe");
            Assert.NotEmpty(running);
            foreach (var p in running) p.Kill(true);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MSIEXEC_STUB_EXIT_CODE", null);
            Environment.SetEnvironmentVariable("MSIEXEC_STUB_SECONDS", null);
        }
    }

    [Fact]
    public async Task HelperProcessManagerEndsEveryProcessOfTheName()
    {
        var manager = new HelperProcessManager(Log);
        using var first = StartProbe("dtxhelper", "60");
        using var second = StartProbe("dtxhelper", "60");

        // Both processes with the name must end within the 5-second limit.
        await manager.EnsureHelperNotRunningAsync("dtxhelper", TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.True(first.HasExited && second.HasExited);
        var clock = Stopwatch.StartNew();
        // With none left, the second call returns in well under a second.
        await manager.EnsureHelperNotRunningAsync("dtxhelper", TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));
    }

    [Fact]
    public void EventLogCollectionFallsBackToAFailureFile()
    {
        var collector = new EventLogCollector(Log);
        // Event log collection fails on this machine, so it returns a failure summary and a file
        // holding the error text instead of throwing.
        var (path, summary) = collector.CollectFilteredRecent(Path.GetTempFileName());

        Assert.StartsWith("EventLogSummary: failed to collect logs: ", summary);
        Assert.StartsWith("Failed to gather event logs: ", File.ReadAllText(path));
        // An already cancelled token throws OperationCanceledException instead of producing the
        // failure file.
        Assert.Throws<OperationCanceledException>(() => collector.CollectFilteredRecent(cancellationToken: new CancellationToken(true)));
    }

    [Fact]
    public async Task S3UploaderPutsTheFileIntoTheBucket()
    {
        Stubs.Reset();
        // AWS_ENDPOINT_URL_S3 is the AWS SDK's override for the S3 endpoint, so the upload goes to
        // the API, which stores objects under s3/bucket/key.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", Stubs.ApiUrl);
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "event log");
        var uploader = new S3Uploader(new AppOptions { AwsS3Bucket = "logs", AwsAccessKey = "stub", AwsSecretKey = "stub" });

        await uploader.UploadFileAsync(file, "machine1/events.txt");
        // A missing local file completes without throwing and creates no object.
        await uploader.UploadFileAsync("/tmp/none.txt", "machine1/none.txt");

        Assert.Equal("event log", File.ReadAllText(Path.Combine(Stubs.ApiData, "s3/logs/machine1/events.txt")));
        Assert.False(File.Exists(Path.Combine(Stubs.ApiData, "s3/logs/machine1/none.txt")));
    }

    [Fact]
    public void VersionsParseFromTextAndWindowsReadsComeBackEmpty()
    {
        // The first dotted number in the text is taken, and it needs at least two parts: "5" and
        // the empty string give null.
        Assert.Equal(new Version(2, 3, 1), VersionHelper.ParseVersion("v2.3.1 beta"));
        Assert.Equal(new Version(1, 2), VersionHelper.ParseVersion(" 1.2 "));
        Assert.Null(VersionHelper.ParseVersion("5"));
        Assert.Null(VersionHelper.ParseVersion(""));
        // Windows-only reads give null or an empty string here, while the updater's own version
        // comes from its assembly.
        Assert.Equal("4.0.0.0", VersionHelper.GetUpdaterVersion());
        Assert.Null(VersionHelper.GetServiceVersion(@"SOFTWARE\NorsaBex", "Service Version"));
        Assert.Equal("", SellaVo.Utilities.RegistryHelper.ReadPracticeName());
        Assert.Equal("", SellaVo.Utilities.RegistryHelper.ReadServiceVersion());
    }
}
