using System.Net.Http.Json;
using SellaVo.Models.DTOs;
using Serilog;

namespace SellaVo.Services.Core;

/// <summary>
/// Posts update status and alerts as JSON through the "TeamCareApi" client. Failures are logged,
/// never thrown, since callers send alerts from inside their own catch blocks.
/// </summary>
public sealed class TeamCareApiClient
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger _logger;

    public TeamCareApiClient(IHttpClientFactory httpFactory, ILogger logger)
    {
        _httpFactory = httpFactory;
        _logger = logger.ForContext<TeamCareApiClient>();
    }

    public Task SendUpdateStatusAsync(UpdateStatusDto status, CancellationToken ct) =>
        PostAsync("update-status", status, ct);

    public Task SendAlertAsync(AlertDto alert, CancellationToken ct) =>
        PostAsync("alerts", alert, ct);

    private async Task PostAsync<T>(string endpoint, T body, CancellationToken ct)
    {
        try
        {
            var client = _httpFactory.CreateClient("TeamCareApi");
            using var response = await client.PostAsJsonAsync(endpoint, body, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("TeamCare API {Endpoint} returned {Status}", endpoint, response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to post to TeamCare API {Endpoint}", endpoint);
        }
    }
}
