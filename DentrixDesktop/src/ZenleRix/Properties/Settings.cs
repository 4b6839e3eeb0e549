/*
 * Exposes the service's persisted settings through one shared, synchronized instance. Each
 * property reads and writes the base class indexer under a key equal to its own name, so renaming
 * a property without its key breaks the lookup. User-scoped properties have setters, and their
 * values reach the user config file only when Save is called; application-scoped ones are
 * getter-only. When no value is stored, the DefaultSettingValue text is converted to the property
 * type, so "0" becomes int 0 and a date text becomes a DateTime.
 */
namespace ZenleRix.Properties
{
    /// <summary>
    /// The service's settings: user-scoped values the code saves between runs, and the
    /// application-scoped server addresses, read from DentrixDesktop.dll.config when it names them.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that settings can be read and written from several
        /// threads through one lock.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>
        /// Worker sets this to an empty string and saves it when a refresh returns 401, then asks
        /// for new credentials.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string authToken
        {
            get => (string)this["authToken"];
            set => this["authToken"] = value;
        }

        /// <summary>
        /// Worker copies this into Connection.GetConnection after the credential check, whether or
        /// not getting credentials succeeded, so the empty default can reach the database layer.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string connectionString
        {
            get => (string)this["connectionString"];
            set => this["connectionString"] = value;
        }

        /// <summary>
        /// The getter casts straight to int, which relies on the settings system having converted
        /// the stored text by the property type; the same holds for every int setting in this
        /// class.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int insuranceCarriers
        {
            get => (int)this["insuranceCarriers"];
            set => this["insuranceCarriers"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int patients
        {
            get => (int)this["patients"];
            set => this["patients"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int referralSources
        {
            get => (int)this["referralSources"];
            set => this["referralSources"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int referrals
        {
            get => (int)this["referrals"];
            set => this["referrals"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int coverages
        {
            get => (int)this["coverages"];
            set => this["coverages"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int procedureCodes
        {
            get => (int)this["procedureCodes"];
            set => this["procedureCodes"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int scheduleBlocks
        {
            get => (int)this["scheduleBlocks"];
            set => this["scheduleBlocks"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int appointments
        {
            get => (int)this["appointments"];
            set => this["appointments"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int treatments
        {
            get => (int)this["treatments"];
            set => this["treatments"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int ledgerTransactions
        {
            get => (int)this["ledgerTransactions"];
            set => this["ledgerTransactions"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int adjustmentTransactions
        {
            get => (int)this["adjustmentTransactions"];
            set => this["adjustmentTransactions"] = value;
        }

        /// <summary>
        /// Kept as text with a date-like default rather than as a DateTime, so a reader gets a
        /// string and must parse it; insuranceClaims works the same way.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1990-01-01")]
        public string timeClockPunches
        {
            get => (string)this["timeClockPunches"];
            set => this["timeClockPunches"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1990-01-01")]
        public string insuranceClaims
        {
            get => (string)this["insuranceClaims"];
            set => this["insuranceClaims"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int lastExecutingModelNo
        {
            get => (int)this["lastExecutingModelNo"];
            set => this["lastExecutingModelNo"] = value;
        }

        /// <summary>
        /// Unlike the two text date settings above, this is a real DateTime; its default text is
        /// parsed when no user value is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("2000-01-01")]
        public global::System.DateTime LastDeletableRunDate
        {
            get => (global::System.DateTime)this["LastDeletableRunDate"];
            set => this["LastDeletableRunDate"] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string syncStartTime
        {
            get => (string)this["syncStartTime"];
            set => this["syncStartTime"] = value;
        }

        /// <summary>
        /// Milliseconds: after a 401 the Worker passes this to Task.Delay, so the default 240000
        /// waits 240 s, which the log line shows as 240000 / 1000 = 240.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("240000")]
        public int logoutRetryInterval
        {
            get => (int)this["logoutRetryInterval"];
            set => this["logoutRetryInterval"] = value;
        }

        /// <summary>
        /// Application-scoped values have no setter and are never saved by the code; a value in the
        /// config file overrides the attribute default.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("https://app.clinic-cloud.example/api/v1/selnevik/")]
        public string apiBaseUrl => (string)this["apiBaseUrl"];

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("https://updates.example/service/update-via-msi/version.txt")]
        public string versionUrl => (string)this["versionUrl"];

        /// <summary>
        /// Worker reads this once when it starts the WebSocket client, so a new value takes effect
        /// only on the next run.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("wss://app.clinic-cloud.example/cable")]
        public string webSocketUrl => (string)this["webSocketUrl"];
    }
}
