namespace ZenleRix.Model.DTOs
{
    /// <summary>
    /// Start and end times of up to three slots for each day of the week, as the schedule
    /// procedures return them.
    /// </summary>
    public abstract class DailySlotsDbDto
    {
        private readonly Dictionary<(string day, int slot), (string start, string end)> _slots = new();

        public void SetDailySlot(string day, int slot, string start, string end) =>
            _slots[(day.ToLowerInvariant(), slot)] = (start, end);

        public string GetDailySlotStart(string day, int slot) =>
            _slots.TryGetValue((day.ToLowerInvariant(), slot), out var s) ? s.start : null;

        public string GetDailySlotEnd(string day, int slot) =>
            _slots.TryGetValue((day.ToLowerInvariant(), slot), out var s) ? s.end : null;
    }

    public class PracticeDefaultDbDto : DailySlotsDbDto
    {
        public string PracticeName { get; set; }
    }

    public class OperatoryDefaultDbDto : DailySlotsDbDto
    {
        public string OperatoryId { get; set; }
        public string OperatoryTitle { get; set; }
    }
}
