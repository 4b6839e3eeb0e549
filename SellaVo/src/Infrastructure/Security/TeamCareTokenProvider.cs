namespace SellaVo.Infrastructure.Security;

/// <summary>
/// Registered by Program; nothing calls it yet.
/// </summary>
public sealed class TeamCareTokenProvider
{
}
