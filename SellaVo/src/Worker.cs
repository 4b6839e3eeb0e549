/*
 * Each pass awaits CheckAndApplyPatchAsync with the stopping token and logs whether a patch was
 * applied. Only then does the delay start, so the interval runs from the end of one check to the
 * start of the next.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SellaVo.Configuration;
using SellaVo.Services.Updates;
using Serilog;

namespace SellaVo;

/// <summary>
/// Runs the patch check at start and then every PatchCheckIntervalMinutes until the host stops.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly PatchUpdateService _patchUpdateService;
    private readonly AppOptions _options;
    private readonly ILogger _logger;

    public Worker(PatchUpdateService patchUpdateService, IOptions<AppOptions> options, ILogger logger)
    {
        _patchUpdateService = patchUpdateService;
        _options = options.Value;
        _logger = logger.ForContext<Worker>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            _logger.Information("Checking for patch updates");
            var applied = await _patchUpdateService.CheckAndApplyPatchAsync(stoppingToken);
            _logger.Information("Patch check finished (applied: {Applied})", applied);
            try
            {
                // An interval of 0 makes the delay finish at once, so checks run back to back;
                // stopping during the wait throws OperationCanceledException.
                await Task.Delay(TimeSpan.FromMinutes(_options.PatchCheckIntervalMinutes), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
