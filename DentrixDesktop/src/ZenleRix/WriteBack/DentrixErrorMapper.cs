/*
 * Turns Dentrix numeric error codes found in an exception's message into short readable
 * descriptions. A static table pairs each known code with a title and a hint.
 * MapExceptionToFriendlyMessage scans the message text for five-digit numbers beginning with 5 and
 * looks each one up in that table. AddOrUpdateMapping edits the same shared table, so a mapping
 * added at startup is seen by every later lookup in the process.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace ZenleRix.WriteBack
{
    /// <summary>
    /// Static and stateless apart from the shared table, so callers use it directly without
    /// creating an instance. Codes are grouped by area in the table, but lookup only uses the
    /// integer key, so the grouping has no effect at run time.
    /// </summary>
    public static class DentrixErrorMapper
    {
        // Known Dentrix numeric error codes mapped to human-friendly hints
        private static readonly Dictionary<int, (string Title, string Hint)> _map = new()
        {
            // Patient & Account
            { 51001, ("Patient not found", "The specified patient ID does not exist in the database.") },
            { 51002, ("Patient archived", "Patient status is archived. Requested function cannot be performed.") },
            { 51003, ("Referring patient archived", "Referring patient status is archived. Requested function cannot be performed.") },
            { 52005, ("Patient not found", "The specified patient ID does not exist in the database.") },
            { 52011, ("Invalid Name", "Patient name is invalid or missing.") },
            { 52012, ("Max Family Size Exceeded (18)", "Cannot add more than 18 members to a family.") },
            { 52013, ("Patient is not a Guarantor", "The specified patient is not designated as a guarantor.") },

            // Provider & Staff
            { 51101, ("Invalid provider", "The provider specified was not found or is invalid for this operation.") },
            { 51102, ("Provider inactive", "The provider exists but is inactive. Use an active provider or reactivate in Dentrix.") },
            { 51103, ("Secondary provider not allowed", "The stored procedure doesn't accept a secondary provider for this field.") },
            { 51104, ("Operatory not found", "Operatory/OpId is invalid. Confirm operatory IDs in Dentrix and send the correct operatory identifier.") },
            { 51105, ("Invalid staff ID", "The staff id provided doesn't exist. Verify staff/employee identifiers.") },

            // Appointments & Scheduling
            { 51601, ("Appointment not found", "The specified appointment ID does not exist in the database.") },
            { 51602, ("Appointment status definition not found", "The status definition ID provided is invalid.") },
            { 51603, ("Appointment note not found", "The Appointment ID passed in for the procedure does not match an existing Appointment Note in the database.") },
            { 51604, ("Appointment Day Note not found", "The specified appointment day note was not found.") },
            { 52300, ("Appointment length exceeds 24 time unit maximum", "Appointment duration is too long. Maximum is 24 time units.") },
            { 52303, ("Operatory already in use", "Operatory is already in use at requested time.") },
            { 52304, ("Provider overbooked", "Provider is over booked at requested time. Another scheduling is not permitted.") },
            { 52305, ("Invalid appointment for operation", "Appointment ID must be a valid scheduled appointment.") },
            { 52306, ("Invalid Appointment Flag", "The appointment flag value is invalid.") },
            { 52307, ("Invalid Initial Reason", "The initial reason provided is invalid.") },
            { 52308, ("Invalid Appointment Type", "The appointment type specified is invalid.") },
            { 52309, ("Invalid Appointment Follow-up", "The follow-up value specified is invalid.") },
            { 52310, ("Procedure not associated with Appointment Patient", "The procedure is not linked to the appointment's patient.") },
            { 52315, ("Invalid Appointment Reason Type Code", "The reason type code is invalid.") },
            { 52316, ("Invalid Appointment Reason Code", "The reason code is invalid.") },
            { 52317, ("Appointment Patient Name Missing", "Patient name is required for the appointment.") },
            { 52318, ("Phone Number Invalid", "The phone number format is invalid.") },
            { 52319, ("Appointment time hour invalid", "Hour value is invalid (0-23 expected).") },
            { 52320, ("Appointment time minute invalid", "Minute value is invalid (0-59 expected).") },
            { 52323, ("Invalid Referral Type", "The referral type specified is invalid.") },
            { 52324, ("Invalid Amount Format", "The amount format is invalid.") },
            { 52325, ("Invalid Amount", "The amount value is invalid.") },
            { 52329, ("Appointment Patient Name Missing", "Patient name is required for the appointment.") },
            { 52330, ("Invalid Appointment Set Amount", "The set amount for the appointment is invalid.") },
            { 52331, ("XML parse error", "The appointment/patient XML could not be parsed by Dentrix. Validate the XML structure and required elements.") },
            { 52332, ("Operatory cannot be cleared when Appointment Date is NULL", "Cannot clear operatory without an appointment date.") },
            { 52333, ("Appointments must be broken using the sp_breakappointment function", "Use the designated stored procedure to break appointments.") },
            { 52334, ("Completed Appointments cannot be broken", "Cannot break an appointment that is already completed.") },
            { 52335, ("Invalid Missed Appointment Count", "The missed appointment count value is invalid.") },

            // Insurance & Claims
            { 52200, ("Unable to locate insurance", "The specified insurance record was not found.") },
            { 52201, ("Outstanding insurance claims", "The requested function cannot be performed as the patient currently has outstanding claims.") },
            { 52202, ("Insured record cannot be found", "The insured record specified does not exist.") },
            { 52203, ("Invalid claim status", "The status specified for the claim is not valid according to the available claim statuses.") },

            // Billing & Financial
            { 52025, ("Payment Write Failed", "Failed to write payment record.") },
            { 52026, ("NonZero Payment Write", "Payment write completed but with non-zero result.") },
            { 52601, ("Provider Totals could not be read", "Unable to read provider totals from the database.") },
            { 51401, ("Referral source not found", "The Referral ID passed in for the procedure does not match an existing Referral Source in the database OR the Referral ID does not match the Referral Type required.") },
            { 51402, ("Referral specialty definition ID not found", "The referral specialty definition ID is invalid.") },
            { 51403, ("Referral not found", "The Referral Acts ID passed in for the procedure does not match an existing Patient Referral in the database.") },

            // Definitions & Lookup
            { 52900, ("Unable to parse DateTime string", "Date/time format not recognized. Use ISO format (e.g. 2025-10-07T13:00:00) or valid locale format.") },
            { 52901, ("Invalid Definition", "The definition ID provided is invalid.") },
            { 52902, ("Invalid Fee Schedule", "The fee schedule specified is invalid.") },
            { 52903, ("Invalid Address ID", "The address ID provided is invalid.") },
            { 52904, ("Malicious String", "The input contains potentially malicious content.") },
            { 52905, ("Invalid State", "The state value is invalid.") },
            { 52906, ("Invalid Email Address Length", "The email address exceeds the maximum length.") },
            { 52907, ("Invalid Email Address Pattern", "The email address format is invalid.") },
            { 52908, ("Invalid Zip Code", "The zip code format is invalid.") },
            { 52909, ("Could not create Address record", "Failed to create address record in the database.") },
            { 52910, ("Could not create Note record", "Failed to create note record in the database.") },

            // Data Entry & Validation
            { 52912, ("Unable to insert record", "Failed to insert record into the database.") },
            { 52913, ("Invalid Date", "The date value is invalid.") },
            { 52914, ("Empty String Provided", "A required field was empty.") },
            { 52915, ("Not a valid percent value", "Value must be between 0-100.") },
            { 52916, ("Invalid Future Date", "The date specified is in the future but shouldn't be.") },
            { 52917, ("Invalid SSN", "The Social Security Number format is invalid.") },
            { 52918, ("Future Date Error", "Date-related validation error.") },
            { 52919, ("Duplicate SSN", "The Social Security Number is already in use.") },
            { 52920, ("User does not have rights", "User does not have rights for this function.") },
            { 52921, ("User Cancelled", "Operation was cancelled by the user.") },
            { 52922, ("Required field missing", "Required field or input is missing.") },
            { 52923, ("Feature not supported", "The requested feature is not supported.") },

            // System & Database
            { 51701, ("Database locked", "Database is locked and cannot be updated. Try again later.") },
        };

        /// <summary>
        /// Try to extract numeric error codes from an exception message and return a friendly description.
        /// Returns null if nothing matched.
        /// </summary>
        public static string MapExceptionToFriendlyMessage(Exception ex)
        {
            // A null exception short-circuits to null, the same result as an exception whose text
            // holds no codes, so callers treat both cases alike.
            if (ex == null)
            {
                // Null here means there is nothing to show, not that the lookup failed.
                return null;
            }

            // The message is scanned first, and the full ToString text is used only if Message is
            // null. Only the text of this exception is searched.
            string text = ex.Message ?? ex.ToString();
            
            // Find any 5-digit sequences starting with 5 in the exception message
            MatchCollection matches = Regex.Matches(text, @"\b(5\d{4})\b");
            // The regex needs word boundaries on both sides, so "52303" matches in "Error 52303:
            // busy", but the digits inside "520301" or "A52303" do not. The 5 prefix keeps
            // four-digit times and other short numbers from matching.
            List<string> hints = new List<string>();
            // Matches are visited in the order they appear in the text. A code that appears twice
            // yields two entries, because nothing removes repeats.
            foreach (Match m in matches)
            {
                // The pattern only admits five ASCII-style digits starting with 5, so the parse
                // succeeds for values from 50000 to 59999. The check only guards the conversion to
                // an int key.
                if (int.TryParse(m.Value, out int code))
                {
                    // Several codes share a title, for example 51001 and 52005 both read "Patient
                    // not found", so distinct codes can produce identical wording.
                    if (_map.TryGetValue(code, out var info))
                    {
                        // Only the Title goes into the message, and the Hint stays in the table.
                        // For example, text containing 51102 gives "Dentrix error 51102: Provider
                        // inactive.".
                        hints.Add($"Dentrix error {code}: {info.Title}.");
                    }
                    else
                    {
                        // A code in the 5xxxx range that is not in the table still produces an
                        // entry, with the matched digits repeated at the end. A message that only
                        // contains such a number therefore returns non-null. For example, 59999
                        // gives "Dentrix error 59999: (no friendly mapping available) raw message:
                        // 59999".
                        hints.Add($"Dentrix error {code}: (no friendly mapping available) raw message: {m.Value}");
                    }
                }
            }

            // At least one code-shaped number was found, whether it is mapped or not.
            if (hints.Count > 0)
            {
                // Entries are joined in text order. For example, "51101 then 51102" gives "Dentrix
                // error 51101: Invalid provider. | Dentrix error 51102: Provider inactive.".
                return string.Join(" | ", hints);
            }

            // No five-digit number starting with 5 appeared in the text, so there is nothing
            // friendly to report.
            return null;
        }

        // Adds or replaces the friendly mapping for a Dentrix error code.
        public static void AddOrUpdateMapping(int code, string title, string hint)
        {
            // Assigning through the indexer inserts a new code or overwrites an existing one
            // without throwing on duplicates. The change lands in the static table shared by every
            // caller, so it affects all later calls to MapExceptionToFriendlyMessage. A null title
            // is stored as given and then appears as empty text in the interpolated message, for
            // example "Dentrix error 51999: .". The code is stored as any int, but only values
            // from 50000 to 59999 can ever be matched by the scan.
            _map[code] = (title, hint);
        }
    }
}
