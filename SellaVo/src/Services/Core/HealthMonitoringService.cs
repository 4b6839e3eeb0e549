namespace SellaVo.Services.Core;

/// <summary>
/// Registered by Program; nothing calls it yet.
/// </summary>
public sealed class HealthMonitoringService
{
}
