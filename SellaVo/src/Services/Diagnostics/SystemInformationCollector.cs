namespace SellaVo.Services.Diagnostics;

/// <summary>
/// Registered by Program; nothing calls it yet.
/// </summary>
public sealed class SystemInformationCollector
{
}
