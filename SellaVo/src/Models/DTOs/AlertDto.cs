/*
 * Posted as JSON by SendAlertAsync to alerts, with both enum properties sent as numbers.
 */
using SellaVo.Models.Enums;

namespace SellaVo.Models.DTOs;

public class AlertDto
{
    public AlertType AlertType { get; set; }
    public AlertSeverity Severity { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
}
