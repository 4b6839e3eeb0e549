namespace ZenleRix.Model.DTOs
{
    /// <summary>
    /// One schedule block as posted to data/schedule_blocks.
    /// </summary>
    public class ScheduleBlockPayload
    {
        public int id { get; set; }
        public string operatory_id { get; set; }
        public string scheduled_at { get; set; }
        public string reason { get; set; }
        public int duration { get; set; }
    }
}
