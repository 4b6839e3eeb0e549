namespace ZenleRix.Model.DTOs
{
    /// <summary>
    /// One appointment book event as read from v_appt_book_events; the start and end times are
    /// minutes after midnight of the event date.
    /// </summary>
    public class ScheduleBlockDto
    {
        public int Id { get; set; }
        public string OperatoryId { get; set; }
        public DateTime EventDate { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public string Reason { get; set; }
        public string Description { get; set; }
        public DateTime? ModifiedTimestamp { get; set; }

        public DateTime StartDateTime => EventDate.Date.AddMinutes(StartTime);

        public int DurationMinutes => EndTime - StartTime;
    }
}
