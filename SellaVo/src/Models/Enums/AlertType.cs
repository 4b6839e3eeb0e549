/*
 * UpdateFailed serializes as 0 and PatchApplied as 1.
 */
namespace SellaVo.Models.Enums;

public enum AlertType
{
    UpdateFailed,
    PatchApplied
}
