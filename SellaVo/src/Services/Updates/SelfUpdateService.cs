namespace SellaVo.Services.Updates;

/// <summary>
/// Registered by Program; nothing calls it yet.
/// </summary>
public sealed class SelfUpdateService
{
}
