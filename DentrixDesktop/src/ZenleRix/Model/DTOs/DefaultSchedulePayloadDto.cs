namespace ZenleRix.Model.DTOs
{
    /// <summary>
    /// One opening-hours slot as posted to data/default_schedules; practice slots carry the
    /// practice name, operatory slots the operatory id and title.
    /// </summary>
    public class DefaultSchedulePayloadDto
    {
        public string PracticeName { get; set; }
        public string OperatoryId { get; set; }
        public string OperatoryTitle { get; set; }
        public string DayOfWeek { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public int Slot { get; set; }
    }
}
