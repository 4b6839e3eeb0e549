/*
 * Patch, the sole member, serializes as 0.
 */
namespace SellaVo.Models.Enums;

public enum UpdateType
{
    Patch
}
