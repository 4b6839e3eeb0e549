/*
 * Holds the bound settings, with defaults that apply whenever the section leaves a key out.
 * GetExpandedPath is the only member with behaviour: it expands environment variables in a path
 * and turns null into an empty string.
 */
namespace SellaVo.Configuration;

/// <summary>
/// Settings of the "SellaVo" section of appsettings.json.
/// </summary>
public class AppOptions
{
    public string TlsVersion { get; set; } = "Tls12,Tls13";
    public bool EnableCertificateValidation { get; set; } = true;
    public string CertificatePath { get; set; } = "certs/ca-bundle.pem";
    public string AwsS3BaseUrl { get; set; } = "https://updates.example/";
    public string TeamCareApiBaseUrl { get; set; } = "https://app.clinic-cloud.example/api/v1/teamcare/";
    public int ApiTimeoutSeconds { get; set; } = 30;
    public int ApiRetryCount { get; set; } = 3;
    public int HttpClientMaxConnectionsPerServer { get; set; } = 10;
    public int HttpClientConnectionLifetimeMinutes { get; set; } = 5;
    /// <summary>
    /// Holds an environment variable token, so it must go through GetExpandedPath before it is used
    /// as a path.
    /// </summary>
    public string TempUpdatePath { get; set; } = "%TEMP%\\SellaVo";
    public string PmsType { get; set; } = "dentrix";
    public string PatchVersionEndpoint { get; set; } = "patch/version.txt";
    public string PatchDownloadEndpoint { get; set; } = "patch/";
    /// <summary>
    /// Empty by default, so no service is listed unless the configuration supplies some.
    /// </summary>
    public string[] MonitoredServices { get; set; } = Array.Empty<string>();
    public bool PatchBackupEnabled { get; set; } = true;
    public int PatchBackupRetentionDays { get; set; } = 7;
    public int ServiceStopTimeoutSeconds { get; set; } = 60;
    public int ServiceStartTimeoutSeconds { get; set; } = 60;
    /// <summary>
    /// Empty by default, like DefaultInstallPath and the bucket and key settings below, so these
    /// have no usable value unless the configuration supplies one.
    /// </summary>
    public string ServiceRegistryPath { get; set; } = "";
    public string ServiceVersionRegistryKey { get; set; } = "Service Version";
    public string InstallPathRegistryKey { get; set; } = "Install Path";
    public string DefaultInstallPath { get; set; } = "";
    public string AwsS3Bucket { get; set; } = "";
    public string AwsRegion { get; set; } = "us-east-1";
    public string AwsAccessKey { get; set; } = "";
    public string AwsSecretKey { get; set; } = "";
    /// <summary>
    /// How long the Worker waits between two patch checks.
    /// </summary>
    public int PatchCheckIntervalMinutes { get; set; } = 60;

    /// <summary>
    /// %TEMP%\SellaVo becomes the current temp folder followed by \SellaVo; variables that are not
    /// defined stay in the text unchanged.
    /// </summary>
    public static string GetExpandedPath(string path) =>
        Environment.ExpandEnvironmentVariables(path ?? string.Empty);
}
