/*
 * Holds plain data for the write-back path: PatientDto and AppointmentDto carry request data into
 * the XML builder, and the result classes carry outcomes back. The delete and break results add no
 * members and differ from AppointmentResult only by type.
 */
namespace ZenleRix.WriteBack
{
    /// <summary>
    /// A patient to create, as parsed from a channel request.
    /// </summary>
    public class PatientDto
    {
        public string ProviderId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Null leaves BirthDate out of the create-patient XML.
        /// </summary>
        public DateTime? Dob { get; set; }
        public string AddressLine1 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string MobilePhone { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// An appointment to add or edit, as parsed from a channel request.
    /// </summary>
    public class AppointmentDto
    {
        public string ProviderId { get; set; }
        /// <summary>
        /// Nullable, so a request can omit it; null means no PatientId element in the appointment
        /// XML.
        /// </summary>
        public long? PatientId { get; set; }
        public string Operatory { get; set; }
        /// <summary>
        /// Supplies both the AppointmentDate element and the StartHour and StartMinute elements.
        /// </summary>
        public DateTime AppointmentDateTime { get; set; }
        /// <summary>
        /// Always written as Length, since an int is never blank.
        /// </summary>
        public int DurationMinutes { get; set; }
        public string Reason { get; set; }
        public string[] ProcedureCodes { get; set; }
        public string Note { get; set; }
        public string AppointmentId { get; set; }
        public string StaffId { get; set; }
        /// <summary>
        /// Nullable here, while AppointmentStatusResult holds a plain int.
        /// </summary>
        public int? StatusDefinitionId { get; set; }
        public string PatientName { get; set; }
        public int? AppointmentType { get; set; }
        public int? AppointmentClass { get; set; }
    }

    public class PatientResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string PatientId { get; set; }
        public string PatientGuid { get; set; }
    }

    public class AppointmentResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string AppointmentId { get; set; }
    }

    /// <summary>
    /// Pairs a patient outcome with an appointment outcome under one Success flag.
    /// </summary>
    public class PatientAppointmentResult
    {
        public bool Success { get; set; }
        public PatientResult Patient { get; set; }
        public AppointmentResult Appointment { get; set; }
    }

    public class AppointmentStatusResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string AppointmentId { get; set; }
        public int StatusDefinitionId { get; set; }
    }

    public class AppointmentDeleteResult : AppointmentResult
    {
    }

    public class AppointmentBreakResult : AppointmentResult
    {
    }
}
