namespace ZenleRix.Model.DTOs
{
    /// <summary>
    /// One procedure code as posted to data/procedure_codes.
    /// </summary>
    public class ProcedureCodeDto
    {
        public int id { get; set; }
        public string ada_code { get; set; }
        public string description { get; set; }
        public int bill_to_insurance { get; set; }
    }
}
