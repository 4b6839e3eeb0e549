/*
 * Info, High and Critical serialize as 0, 1 and 2.
 */
namespace SellaVo.Models.Enums;

public enum AlertSeverity
{
    Info,
    High,
    Critical
}
