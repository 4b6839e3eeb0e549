using DentrixDesktop.Model;
using ZenleRix.Properties;

namespace Tests;

public class SyncTests
{
    [Fact]
    public async Task FullSyncPostsEveryResourceAndPublishesTheStartTime()
    {
        Stubs.Reset();

        Assert.Equal("1", await new Refresher(null).refreshData());

        foreach (var resource in new[] { "insurance_carriers", "patients", "patient_referral_sources", "patient_referrals",
                     "providers", "procedure_codes", "default_schedules", "schedules",
                     "operatories", "time_clock_punches", "appointments", "schedule_blocks", "treatments",
                     "ledger_transactions", "insurance_claims" })
        {
            Assert.True(Stubs.Posted(resource).Count > 0, resource + " was not posted");
        }
        Assert.NotNull(Stubs.Practice()["last_sync"]);
        Assert.Equal(0, Settings.Default.lastExecutingModelNo);
        Assert.Equal("", Settings.Default.syncStartTime);
    }
}
