/*
 * Turns patient and appointment DTOs into compact single-line XML strings for the stored
 * procedures, and quotes text as SQL literals. Every value passes through Field, so a null or
 * blank value becomes an absent element rather than an empty one. Numbers and dates are formatted
 * with the invariant culture, so the output does not depend on the machine's locale.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ZenleRix.WriteBack
{
    /// <summary>
    /// Builds the XML documents that sp_createpatient, sp_addpatientappointment and
    /// sp_editpatientappointment take. Empty fields are left out; XLinq escapes the text.
    /// </summary>
    public static class DentrixXmlBuilder
    {
        public static string BuildCreatePatientXml(PatientDto patient)
        {
            // A null Dob gives a null string and so no BirthDate element; otherwise the date is
            // written as year-month-day.
            return new XElement("Patient",
                Field("ProviderId", patient.ProviderId),
                Field("FirstName", patient.FirstName),
                Field("LastName", patient.LastName),
                Field("BirthDate", patient.Dob?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Field("AddressLine1", patient.AddressLine1),
                Field("City", patient.City),
                Field("State", patient.State),
                Field("Zip", patient.Zip),
                Field("MobilePhone", patient.MobilePhone),
                Field("Email", patient.Email)).ToString(SaveOptions.DisableFormatting);
        }

        public static string BuildAddAppointmentXml(AppointmentDto appointment)
        {
            // StartHour and StartMinute come from this DateTime without zero padding: a 9:05 start
            // gives StartHour 9 and StartMinute 5. Length is an int, so it always appears, even as
            // 0. A null ProcedureCodes array adds no element, but an empty array yields an empty
            // ProcedureCodes element.
            var start = appointment.AppointmentDateTime;
            return new XElement("Appointment",
                Field("AppointmentId", appointment.AppointmentId),
                Field("PatientId", appointment.PatientId?.ToString(CultureInfo.InvariantCulture)),
                Field("PatientName", appointment.PatientName),
                Field("ProviderId", appointment.ProviderId),
                Field("StaffId", appointment.StaffId),
                Field("OperatoryId", appointment.Operatory),
                Field("AppointmentDate", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Field("StartHour", start.Hour.ToString(CultureInfo.InvariantCulture)),
                Field("StartMinute", start.Minute.ToString(CultureInfo.InvariantCulture)),
                Field("Length", appointment.DurationMinutes.ToString(CultureInfo.InvariantCulture)),
                Field("Reason", appointment.Reason),
                Field("StatusId", appointment.StatusDefinitionId?.ToString(CultureInfo.InvariantCulture)),
                Field("AppointmentType", appointment.AppointmentType?.ToString(CultureInfo.InvariantCulture)),
                Field("AppointmentClass", appointment.AppointmentClass?.ToString(CultureInfo.InvariantCulture)),
                appointment.ProcedureCodes == null
                    ? null
                    : new XElement("ProcedureCodes", appointment.ProcedureCodes.Select(c => Field("Code", c))))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns the text as one SQL string literal, quotes included: O'Brien becomes 'O''Brien'.
        /// </summary>
        public static string SqlSafeQuote(string text)
        {
            // A null text gives the empty literal ''.
            return "'" + (text ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// XElement skips null content, which is how a null returned here leaves the element out of
        /// its parent.
        /// </summary>
        private static XElement Field(string name, string value) =>
            string.IsNullOrWhiteSpace(value) ? null : new XElement(name, value);
    }
}
