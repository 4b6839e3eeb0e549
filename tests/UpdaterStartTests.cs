using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SellaVo;
using SellaVo.Services.Updates;

namespace Tests;

public class UpdaterStartTests
{
    [Fact]
    public async Task HostRunsThePatchCheckThroughTheWorker()
    {
        using var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
        var patchService = host.Services.GetRequiredService<PatchUpdateService>();
        Assert.Contains(host.Services.GetServices<IHostedService>(), s => s is Worker);

        // The registry read fails off Windows, so the check ends without an update.
        Assert.False(await patchService.CheckAndApplyPatchAsync(CancellationToken.None));
    }
}
