/*
 * Posted as JSON by SendUpdateStatusAsync to update-status, with camel-cased property names and
 * UpdateType sent as a number.
 */
using SellaVo.Models.Enums;

namespace SellaVo.Models.DTOs;

public class UpdateStatusDto
{
    public string MachineName { get; set; }
    public DateTime Timestamp { get; set; }
    public string Status { get; set; }
    public UpdateType UpdateType { get; set; }
    public string CurrentVersion { get; set; }
    public string TargetVersion { get; set; }
}
