/*
 * Writes patients and appointments into the practice database through its stored procedures and
 * reports each outcome as a result object with Success and Message. A public method builds one SQL
 * call: XML from DentrixXmlBuilder for patient and appointment data, plain numbers for status,
 * delete and break. It runs the blocking executeSql on the thread pool and reads the dictionary
 * that comes back, where a "status" entry of "success" means success. Database and other
 * exceptions inside each single-call method are caught and turned into messages through
 * DentrixErrorMapper. CreatePatientAndAppointmentAsync chains the two create calls, and
 * ConfirmAppointmentAsync reads the status code list, picks a code with FindConfirmationStatus,
 * then hands off to UpdateAppointmentStatusAsync.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DentrixDesktop.Model;
using Newtonsoft.Json;
using Serilog;

namespace ZenleRix.WriteBack
{
    public class DentrixWriter
    {
        /// <summary>
        /// One adapter, created with the writer, is used by every database call this instance
        /// makes, including the lookups in ConfirmAppointmentAsync and FetchProcedureCodeIdsAsync.
        /// </summary>
        private readonly DbAdapter _db;

        public DentrixWriter()
        {
            _db = new DbAdapter();
        }

        // Create only a patient
        public async Task<PatientResult> CreatePatientAsync(PatientDto patient, CancellationToken token = default)
        {
            var result = new PatientResult();
            try
            {
                // The patient DTO becomes an XML document, and SqlSafeQuote turns it into the
                // literal that is placed directly inside the call text below.
                var xml = DentrixXmlBuilder.BuildCreatePatientXml(patient);
                var safe = DentrixXmlBuilder.SqlSafeQuote(xml);
                
                Log.Information("[DentrixWrite] Calling sp_createpatient with XML length {Length}", xml.Length);
                
                // executeSql is synchronous, so it runs on the thread pool. The token only stops
                // the work if it is cancelled before the task starts. A cancelled start raises
                // TaskCanceledException, which the general catch below turns into a failed result.
                var dbResult = await Task.Run(() => _db.executeSql($"call admin.sp_createpatient({safe})", "sp_createpatient"), token);
                // A null dictionary from the adapter is reported as a failure with a fixed
                // message, without an exception.
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB.";
                    return result;
                }

                // Success is decided only by the "status" entry rendering as the exact string
                // "success". Any other value, or a missing entry, falls to the else branch, which
                // returns the whole dictionary as JSON.
                if (dbResult.TryGetValue("status", out var status) && status?.ToString() == "success")
                {
                    // The rows sit two levels down: the outer dictionary holds a dictionary under
                    // the procedure name, and that dictionary holds the row list under the same
                    // name. If either key is missing, the indexer throws KeyNotFoundException,
                    // which the general catch turns into a failed result.
                    dbResult = dbResult["sp_createpatient"] as Dictionary<string, object>;
                    var rows = dbResult["sp_createpatient"] as List<Dictionary<string, object>>;
                    
                    // Only the first row is read. An empty or non-list value still counts as
                    // success because the status already said so; it just carries no IDs.
                    if (rows != null && rows.Count > 0)
                    {
                        var row = rows[0];
                        
                        // Extract patient_guid and patient_id
                        row.TryGetValue("patient_guid", out var patientGuid);
                        // TryGetValue here is case-sensitive, so the columns must come back named
                        // exactly patient_guid and patient_id. Otherwise both IDs end up as empty
                        // strings.
                        row.TryGetValue("patient_id", out var patientId);
                        
                        result.Success = true;
                        // Empty strings rather than null are stored when a column is missing or
                        // null. CreatePatientAndAppointmentAsync relies on this when it tests with
                        // IsNullOrWhiteSpace before parsing.
                        result.PatientId = patientId?.ToString() ?? string.Empty;
                        result.PatientGuid = patientGuid?.ToString() ?? string.Empty;
                        result.Message = "Patient created successfully";
                        Log.Information("[DentrixWrite] Created patient with ID {PatientId} and GUID {PatientGuid}", result.PatientId, result.PatientGuid);
                        return result;
                    }
                    else
                    {
                        result.Success = true; // Still success since status is success
                        result.Message = "Patient created successfully, but no PatientId returned or unable to extract";
                        return result;
                    }
                }
                else
                {
                    result.Success = false;
                    // The raw dictionary is serialized so the caller sees exactly what the
                    // procedure returned, for example {"status":"error",...}.
                    result.Message = $"Dentrix returned: {SerializeResult(dbResult)}";
                    return result;
                }
            }
            catch (OdbcException oex)
            {
                // The mapper's text wins when it is non-blank. Otherwise the ODBC message is
                // wrapped with a database label. This branch writes no log entry, so the message
                // is the only record of the error.
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(oex);
                var dbDetail = $"Database error while creating patient: {oex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                return result;
            }
            catch (Exception ex)
            {
                // Every other exception, including a cancelled start and a missing-key error from
                // unwrapping the rows, is logged and then mapped the same way. The raw exception
                // text is used when the mapper has nothing to offer.
                Log.Error(ex, "[DentrixWrite] CreatePatientAsync exception");
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        // Create only an appointment (requires existing patient_id)
        public async Task<AppointmentResult> CreateAppointmentAsync(AppointmentDto appt, CancellationToken token = default)
        {
            var result = new AppointmentResult();
            try
            {
                // The appointment XML is expected to carry the patient_id of an existing patient.
                // CreatePatientAndAppointmentAsync fills it in from a new patient before calling
                // here.
                var xml = DentrixXmlBuilder.BuildAddAppointmentXml(appt);
                var safe = DentrixXmlBuilder.SqlSafeQuote(xml);
                // A blank note is replaced by a fixed default text. Single quotes are doubled
                // because the note is placed inside a quoted SQL string literal in the call below.
                var note = (string.IsNullOrWhiteSpace(appt.Note) ? "NorsaBex Appointment" : appt.Note).Replace("'", "''");
                
                Log.Information("[DentrixWrite] Calling sp_addpatientappointment with XML length {Length}", xml.Length);
                
                // The procedure takes two arguments: the quoted XML literal and the note in single
                // quotes.
                var dbResult = await Task.Run(() => _db.executeSql($"call admin.sp_addpatientappointment({safe}, '{note}')", "sp_addpatientappointment"), token);
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB.";
                    return result;
                }

                // The same success test and two-level unwrap as in CreatePatientAsync, this time
                // keyed by the appointment procedure's name.
                if (dbResult.TryGetValue("status", out var status) && status?.ToString() == "success")
                {
                    dbResult = dbResult["sp_addpatientappointment"] as Dictionary<string, object>;
                    var rows = dbResult["sp_addpatientappointment"] as List<Dictionary<string, object>>;
                    
                    if (rows != null && rows.Count > 0)
                    {
                        var row = rows[0];
                        // Only appointment_id, matched case-sensitively, is read from the first
                        // row. A missing value leaves AppointmentId as an empty string.
                        row.TryGetValue("appointment_id", out var apptId);
                        
                        result.Success = true;
                        result.AppointmentId = apptId?.ToString() ?? string.Empty;
                        result.Message = "Appointment created successfully";
                        Log.Information("[DentrixWrite] Created appointment with ID {AppointmentId}", result.AppointmentId);
                        return result;
                    }
                    else
                    {
                        // A success status with no rows still reports success, but with an empty
                        // AppointmentId that callers must be ready to handle.
                        result.Success = true; // Still success since status is success
                        result.Message = "Appointment created successfully but no AppointmentId returned or unable to extract";
                        return result;
                    }
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Dentrix returned: {SerializeResult(dbResult)}";
                    return result;
                }
            }
            catch (OdbcException ex)
            {
                // The error handling follows the same pattern as patient creation: mapper text
                // first, then the raw ODBC message with a database label.
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                var dbDetail = $"Database error while creating appointment: {ex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions thrown while building the XML or note land here too. For example, a
                // null appt throws when Note is read and is reported as a failed result.
                Log.Error(ex, "[DentrixWrite] CreateAppointmentAsync exception");
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        // Create both patient and appointment in one operation
        public async Task<PatientAppointmentResult> CreatePatientAndAppointmentAsync(PatientDto patient, AppointmentDto appointment, CancellationToken token = default)
        {
            // Both sub-results start as fresh objects, so the caller can read Patient and
            // Appointment without null checks on any path.
            var result = new PatientAppointmentResult 
            { 
                Patient = new PatientResult(),
                Appointment = new AppointmentResult()
            };
            
            // A null patient selects the appointment-only path. The appointment argument must be
            // non-null on both paths, because its PatientId is read or written outside any try
            // block.
            if (patient != null)
            {
                Log.Information("[DentrixWrite] Creating patient and appointment");
                
                // Create the patient first
                result.Patient = await CreatePatientAsync(patient, token);
                
                // The appointment is attempted only after a successful patient create. The overall
                // Success then equals the appointment's Success, so a new patient with a failed
                // appointment reports false overall.
                if (result.Patient.Success)
                {
                    // If patient creation was successful, use the new patient_id for the appointment
                    if (!string.IsNullOrWhiteSpace(result.Patient.PatientId) && 
                        long.TryParse(result.Patient.PatientId, out long newPatientId))
                    {
                        // This overwrites PatientId on the caller's AppointmentDto object, so the
                        // caller sees the new ID after the call. For example, a PatientId string
                        // of "10452" parses to 10452 and replaces whatever was there.
                        appointment.PatientId = newPatientId;
                        Log.Information("[DentrixWrite] Using newly created patient_id {PatientId} for appointment", newPatientId);
                    }
                    else
                    {
                        // This is reached when the create succeeded but returned no rows or a
                        // non-numeric ID. The appointment then goes ahead with the PatientId it
                        // already had.
                        Log.Warning("[DentrixWrite] Could not parse patient_id from result, using appointment's existing patient_id");
                    }
                    
                    // Create the appointment
                    result.Appointment = await CreateAppointmentAsync(appointment, token);
                    // Cancellation through the token is handled inside each create method, so it
                    // shows up as a failed sub-result rather than an exception.
                    result.Success = result.Appointment.Success;
                }
                else
                {
                    // Patient creation failed, don't attempt appointment creation
                    result.Appointment.Success = false;
                    // The Appointment object created at the start is filled in here, so its
                    // AppointmentId stays null on this path.
                    result.Appointment.Message = "Skipped due to patient creation failure";
                    result.Success = false;
                    Log.Warning("[DentrixWrite] Patient creation failed, skipping appointment creation");
                }
            }
            else
            {
                Log.Information("[DentrixWrite] Creating appointment only for existing patient_id {PatientId}", appointment.PatientId);
                
                // Only create appointment - no patient needed
                result.Patient.Success = true; // Mark as success since no patient creation was requested
                // Patient.Success is true on this path even though nothing was written, so callers
                // should check the Message or the overall Success, not Patient.Success alone.
                result.Patient.Message = "Not requested - using existing patient";
                
                result.Appointment = await CreateAppointmentAsync(appointment, token);
                result.Success = result.Appointment.Success;
            }
            
            return result;
        }

        // Updates an existing appointment's schedule
        public async Task<AppointmentResult> UpdateAppointmentAsync(AppointmentDto apptUpdate, CancellationToken token = default)
        {
            // AppointmentId is set before the try block so that every return path, including the
            // exception paths, reports which appointment was meant.
            var result = new AppointmentResult 
            { 
                AppointmentId = apptUpdate.AppointmentId.ToString()
            };
            
            try
            {
                // The same XML builder used for adding is used for editing. The edit procedure is
                // expected to find the target appointment from the ID inside that XML.
                var xml = DentrixXmlBuilder.BuildAddAppointmentXml(apptUpdate);
                var safe = DentrixXmlBuilder.SqlSafeQuote(xml);
                // Unlike the create path, a null note becomes an empty string instead of a default
                // text, and quotes are doubled for the SQL literal.
                var note = (apptUpdate.Note ?? "").Replace("'", "''");
                
                Log.Information("[DentrixWrite] Calling sp_editpatientappointment for appointment {AppointmentId} with XML length {Length}", 
                    apptUpdate.AppointmentId, xml.Length);
                
                // The edit procedure receives the same two arguments as the add procedure: the XML
                // literal and the quoted note.
                var dbResult = await Task.Run(() => _db.executeSql($"call admin.sp_editpatientappointment({safe}, '{note}')", "sp_editpatientappointment"), token);
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB.";
                    return result;
                }

                // No rows are read back. The status entry alone decides success, and AppointmentId
                // keeps the value taken from the input.
                if (dbResult.TryGetValue("status", out var status) && status?.ToString() == "success")
                {
                    result.Success = true;
                    result.Message = "Appointment updated successfully";
                    Log.Information("[DentrixWrite] Updated appointment {AppointmentId}", apptUpdate.AppointmentId);
                    return result;
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Dentrix returned: {SerializeResult(dbResult)}";
                    return result;
                }
            }
            catch (OdbcException ex)
            {
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                var dbDetail = $"Database error while updating appointment: {ex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                Log.Error(ex, "[DentrixWrite] UpdateAppointmentAsync failed for appointment {AppointmentId}", apptUpdate.AppointmentId);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DentrixWrite] UpdateAppointmentAsync exception for appointment {AppointmentId}", apptUpdate.AppointmentId);
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        /// <summary>
        /// Updates an appointment's status to the specified defid.
        /// Calls sp_setappointmentstatus(int_appointment_id, int_new_status_id).
        /// </summary>
        public async Task<AppointmentStatusResult> UpdateAppointmentStatusAsync(long appointmentId, int statusDefinitionId, CancellationToken token = default)
        {
            // Both inputs are copied into the result up front, so a failure still tells the caller
            // which appointment and which status were requested.
            var result = new AppointmentStatusResult 
            { 
                AppointmentId = appointmentId.ToString(),
                StatusDefinitionId = statusDefinitionId
            };
            
            try
            {
                Log.Information("[DentrixWrite] Calling sp_setappointmentstatus for appointment {AppointmentId} with status {StatusId}", 
                    appointmentId, statusDefinitionId);
                // Both values are numeric types written straight into the call text, so they need
                // no quoting. For example, appointment 5012 and status 2 give call
                // admin.sp_setappointmentstatus(5012, 2).
                var sql = $"call admin.sp_setappointmentstatus({appointmentId}, {statusDefinitionId})";
                var dbResult = await Task.Run(() => _db.executeSql(sql, "sp_setappointmentstatus"), token);
                
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB.";
                    return result;
                }

                // Only the status entry is checked, because this procedure's rows are not used.
                if (dbResult.TryGetValue("status", out var status) && status?.ToString() == "success")
                {
                    result.Success = true;
                    result.Message = "Appointment status updated successfully";
                    Log.Information("[DentrixWrite] Updated appointment {AppointmentId} status to {StatusId}", 
                        appointmentId, statusDefinitionId);
                    return result;
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Dentrix returned: {SerializeResult(dbResult)}";
                    return result;
                }
            }
            catch (OdbcException ex)
            {
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                var dbDetail = $"Database error while updating appointment status: {ex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                Log.Error(ex, "[DentrixWrite] UpdateAppointmentStatusAsync failed for appointment {AppointmentId}", appointmentId);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DentrixWrite] UpdateAppointmentStatusAsync exception for appointment {AppointmentId}", appointmentId);
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        /// <summary>
        /// Confirms an appointment by setting it to the confirmation status defid.
        /// First queries v_appt_status_codes to find the actual confirmation status code(s).
        /// Prefers defid = 2 ("FIRM" in Dentrix) as the primary confirmation status.
        /// </summary>
        public async Task<AppointmentStatusResult> ConfirmAppointmentAsync(long appointmentId, CancellationToken token = default)
        {
            // This method makes two database calls in a row: a read of the status code list, then
            // the status change through UpdateAppointmentStatusAsync.
            var result = new AppointmentStatusResult 
            { 
                AppointmentId = appointmentId.ToString()
            };
            
            try
            {
                Log.Information("[DentrixWrite] Looking up confirmation status code for appointment");
                
                // Query the actual status codes from Dentrix
                var sql = "SELECT defid, descript FROM admin.v_appt_status_codes ORDER BY defid";
                // The adapter is given the view name as its key, so the rows come back nested
                // under "v_appt_status_codes" in the same two-level shape as the create calls.
                var dbResult = await Task.Run(() => _db.executeSql(sql, "v_appt_status_codes"), token);
                
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB while looking up status codes.";
                    return result;
                }
                
                // A failed read of the status codes stops the method before any change is made to
                // the appointment.
                if (!dbResult.TryGetValue("status", out var status) || status?.ToString() != "success")
                {
                    result.Success = false;
                    result.Message = $"Failed to query status codes: {SerializeResult(dbResult)}";
                    return result;
                }
                
                // Unlike the create methods, this unwrap uses a null check and TryGetValue. A
                // missing level therefore produces a clear failure message instead of an
                // exception.
                dbResult = dbResult["v_appt_status_codes"] as Dictionary<string, object>;
                if (dbResult == null || !dbResult.TryGetValue("v_appt_status_codes", out var statusObj))
                {
                    result.Success = false;
                    result.Message = "Unable to extract status codes from query result.";
                    return result;
                }
                
                // A value that is not a list of row dictionaries ends up null and is reported the
                // same way as an empty list.
                var statusCodes = statusObj as List<Dictionary<string, object>>;
                if (statusCodes == null || statusCodes.Count == 0)
                {
                    result.Success = false;
                    result.Message = "No appointment status codes found in Dentrix.";
                    Log.Warning("[DentrixWrite] No status codes found in v_appt_status_codes");
                    return result;
                }
                
                // Find the best-matching confirmation status code
                var confirmedStatus = FindConfirmationStatus(statusCodes);
                
                // FindConfirmationStatus returns null only when no row scores above zero and no
                // row has defid "2". The message then points the user to the practice's status
                // definitions.
                if (confirmedStatus == null)
                {
                    result.Success = false;
                    result.Message = "Could not locate appointment confirmation status. Please ensure a confirmation status (e.g., 'FIRM', 'Confirmed') exists in Practice Definitions > Appointment Status.";
                    Log.Error("[DentrixWrite] No suitable confirmation status found in {Count} status codes", statusCodes.Count);
                    return result;
                }
                
                // Get the defid from the found status code
                var defidStr = GetCaseInsensitiveString(confirmedStatus, "defid");
                var statusDescript = GetCaseInsensitiveString(confirmedStatus, "descript");
                
                // A defid whose text is not a plain integer, such as a blank or missing value,
                // stops the method here without touching the appointment.
                if (string.IsNullOrWhiteSpace(defidStr) || !int.TryParse(defidStr, out int defidInt))
                {
                    result.Success = false;
                    result.Message = "Unable to parse confirmation status definition ID.";
                    return result;
                }
                
                Log.Information("[DentrixWrite] Found confirmation status '{Descript}' (defid={StatusId}), confirming appointment {AppointmentId}", 
                    statusDescript, defidInt, appointmentId);
                
                // Apply the confirmation status
                result = await UpdateAppointmentStatusAsync(appointmentId, defidInt, token);
                // Only a successful change gets the confirmation wording, which names the chosen
                // status description.
                if (result.Success)
                {
                    result.Message = $"Appointment confirmed successfully (status set to '{statusDescript}')";
                }
                return result;
            }
            catch (OdbcException ex)
            {
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                var dbDetail = $"Database error while confirming appointment: {ex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                Log.Error(ex, "[DentrixWrite] ConfirmAppointmentAsync failed for appointment {AppointmentId}", appointmentId);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DentrixWrite] ConfirmAppointmentAsync exception for appointment {AppointmentId}", appointmentId);
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        /// <summary>
        /// Finds the confirmation status code from the list of available status codes.
        /// Scores each status by defid and confirmation keywords, preferring "FIRM".
        /// </summary>
        private static Dictionary<string, object> FindConfirmationStatus(List<Dictionary<string, object>> statusCodes)
        {
            // Each row is scored and the highest score wins. Because LINQ's OrderByDescending
            // keeps the original order for equal scores, and the query sorts by defid, a tie goes
            // to the lower defid.
            if (statusCodes == null || statusCodes.Count == 0)
                return null;
            
            // Keywords that indicate confirmation status in Dentrix
            var confirmKeywords = new[] { "firm", "confirm", "approved", "scheduled", "booked", "verified" };
            
            // Find all confirmation-related statuses and select the one with the best match
            var candidates = statusCodes
                .Select(row =>
                {
                    // defid is kept as a string. The defid 2 bonus needs an exact "2", while the
                    // low-defid bonus further down parses it as an integer.
                    var defidStr = GetCaseInsensitiveString(row, "defid");
                    var descript = GetCaseInsensitiveString(row, "descript") ?? "";
                    
                    // Parse code and description (format: "FIRM      This is a firm apt")
                    var parts = System.Text.RegularExpressions.Regex.Split(descript.Trim(), @"\s{2,}");
                    // The description is split on runs of two or more whitespace characters, so
                    // the first part is the short code and the second is the longer text. For
                    // example, "FIRM      This is a firm apt" gives code "firm" and desc "this is
                    // a firm apt". A description with no such run leaves desc empty.
                    var code = (parts.Length > 0) ? parts[0].ToLower().Trim() : "";
                    var desc = (parts.Length > 1) ? parts[1].ToLower().Trim() : "";
                    
                    // Worked example: defid "2" with code "firm" and desc "this is a firm apt"
                    // scores 100 + 50 + 25 + 15 + 4 = 194. Defid "1" with code "unconf" and desc
                    // "unconfirmed" scores 15 (desc contains "confirm") − 50 ("unconfirm") + 5 =
                    // −30.
                    int score = 0;
                    
                    // Strongly prefer the standard confirmation status (defid = 2) in Dentrix
                    if (defidStr == "2")
                    {
                        // Even with the penalty below, a defid "2" row scores at least 100 − 50 +
                        // 4 = 54, so it always passes the greater-than-zero check at selection.
                        score += 100;
                        Log.Information("[DentrixWrite] Status at defid=2: code='{Code}', desc='{Desc}' (score +100)", code, desc);
                    }
                    
                    // Exact code matches (case-insensitive)
                    if (code == "firm") score += 50;
                    else if (code == "confirmed" || code == "confirm") score += 45;
                    else if (code == "approved" || code == "approve") score += 40;
                    else if (code == "booked" || code == "book") score += 40;
                    else if (code == "scheduled" || code == "schedule") score += 35;
                    
                    // Partial matches in code
                    foreach (var keyword in confirmKeywords)
                    {
                        // Each keyword loop adds its bonus at most once per row, because the break
                        // stops at the first match.
                        if (code.Contains(keyword))
                        {
                            score += 25;
                            Log.Information("[DentrixWrite] Code '{Code}' contains keyword '{Keyword}' (score +25)", code, keyword);
                            break;
                        }
                    }
                    
                    // In description
                    foreach (var keyword in confirmKeywords)
                    {
                        // The description bonus is added on top of the code bonuses, so one word
                        // such as "firm" appearing in both the code and the description counts
                        // several times.
                        if (desc.Contains(keyword))
                        {
                            score += 15;
                            Log.Information("[DentrixWrite] Description '{Desc}' contains keyword '{Keyword}' (score +15)", desc, keyword);
                            break;
                        }
                    }
                    
                    // Penalize negative/intermediate statuses
                    var negativeKeywords = new[] { "cancel", "broke", "broken", "no-show", "noshow", "no show", "pending", "tentative", "unconfirm", "waiting", "wait", "emergency", "arrived", "ready", "message", "multi", "flex", "????", "not confirmed", "incomplete", "temp", "temporary" };
                    // The penalty checks the code and description joined by a space. A word
                    // therefore counts as negative in either part, and a phrase such as "no show"
                    // can match across the boundary between them.
                    var fullTextLower = (code + " " + desc).ToLower();
                    foreach (var negative in negativeKeywords)
                    {
                        // Only one −50 penalty is applied per row, no matter how many negative
                        // words appear, because the loop breaks at the first match.
                        if (fullTextLower.Contains(negative))
                        {
                            score -= 50;
                            Log.Information("[DentrixWrite] Status contains negative keyword '{Negative}' in '{FullText}' (score -50)", negative, fullTextLower);
                            break;
                        }
                    }
                    
                    // Prefer lower definitions (more primary statuses are typically lower numbers)
                    if (int.TryParse(defidStr, out int defidNum) && defidNum <= 5)
                    {
                        // Defids 1 to 5 get bonuses of 5 down to 1. A defid of 0 parses and gets
                        // 6, and a negative defid gets more. A defid of 3 with no keywords still
                        // scores 3, which is enough to be chosen.
                        score += (6 - defidNum); // Bonus for low definition numbers
                    }
                    
                    // The anonymous object keeps the original row so that the winner can be
                    // returned as the same dictionary the caller passed in.
                    return new
                    {
                        Row = row,
                        Score = score,
                        Defid = defidStr,
                        Code = code,
                        DescFull = desc,
                        Description = descript
                    };
                })
                .OrderByDescending(x => x.Score)
                .ToList();
            
            // Log the top candidates
            Log.Information("[DentrixWrite] Status code scores:");
            // Only the five highest scores are logged, in descending order.
            foreach (var c in candidates.Take(5))
            {
                Log.Information("  defid={Defid}, code='{Code}', desc='{Desc}', score={Score}", 
                    c.Defid, c.Code, c.Description, c.Score);
            }
            
            // Because the list was built from a non-empty input, it is never empty here. The null
            // check is only part of the FirstOrDefault pattern.
            var best = candidates.FirstOrDefault();
            // A best score of zero or below means every row was penalised or had nothing to match,
            // so the scored winner is rejected.
            if (best != null && best.Score > 0)
            {
                Log.Information("[DentrixWrite] Selected confirmation status: defid={Defid}, code='{Code}', desc='{Desc}' (score={Score})", 
                    best.Defid, best.Code, best.Description, best.Score);
                return best.Row;
            }
            
            // Fallback: if no high-scoring candidate, default to defid = 2 (standard FIRM status in Dentrix)
            var fallback = statusCodes.FirstOrDefault(r => GetCaseInsensitiveString(r, "defid") == "2");
            if (fallback != null)
            {
                var fallbackDesc = GetCaseInsensitiveString(fallback, "descript");
                Log.Warning("[DentrixWrite] No high-score match found, falling back to defid=2: '{Descript}'", fallbackDesc);
                return fallback;
            }
            
            return null;
        }

        // Deletes an existing appointment
        public async Task<AppointmentDeleteResult> DeleteAppointmentAsync(long appointmentId, CancellationToken token = default)
        {
            // As in the other single-call methods, the ID is stored first so that every return
            // path names the appointment.
            var result = new AppointmentDeleteResult 
            { 
                AppointmentId = appointmentId.ToString()
            };
            
            try
            {
                Log.Information("[DentrixWrite] Calling sp_deleteappointment_ddp for appointment {AppointmentId}", appointmentId);
                
                // The numeric ID is written straight into the call text. For example, 7731 gives
                // call admin.sp_deleteappointment_ddp(7731).
                var sql = $"call admin.sp_deleteappointment_ddp({appointmentId})";
                var dbResult = await Task.Run(() => _db.executeSql(sql, "sp_deleteappointment_ddp"), token);
                
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB.";
                    return result;
                }

                // The outcome rests on the status entry alone, and no rows are read.
                if (dbResult.TryGetValue("status", out var status) && status?.ToString() == "success")
                {
                    result.Success = true;
                    result.Message = "Appointment deleted successfully";
                    Log.Information("[DentrixWrite] Deleted appointment {AppointmentId}", appointmentId);
                    return result;
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Dentrix returned: {SerializeResult(dbResult)}";
                    return result;
                }
            }
            catch (OdbcException ex)
            {
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                var dbDetail = $"Database error while deleting appointment: {ex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                Log.Error(ex, "[DentrixWrite] DeleteAppointmentAsync failed for appointment {AppointmentId}", appointmentId);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DentrixWrite] DeleteAppointmentAsync exception for appointment {AppointmentId}", appointmentId);
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        // Breaks an existing appointment (frees up the time but doesn't remove it)
        public async Task<AppointmentBreakResult> BreakAppointmentAsync(long appointmentId, CancellationToken token = default)
        {
            var result = new AppointmentBreakResult 
            { 
                AppointmentId = appointmentId.ToString()
            };
            
            try
            {
                Log.Information("[DentrixWrite] Calling sp_breakappointment_ddp for appointment {AppointmentId}", appointmentId);
                
                // This uses the same plain-number call pattern as delete, with a different
                // procedure.
                var sql = $"call admin.sp_breakappointment_ddp({appointmentId})";
                var dbResult = await Task.Run(() => _db.executeSql(sql, "sp_breakappointment_ddp"), token);
                
                if (dbResult == null)
                {
                    result.Success = false;
                    result.Message = "No response from Dentrix DB.";
                    return result;
                }

                // The success message says the appointment moved to the Unscheduled List. That
                // wording comes from this method; nothing is read back to confirm it.
                if (dbResult.TryGetValue("status", out var status) && status?.ToString() == "success")
                {
                    result.Success = true;
                    result.Message = "Appointment broken successfully (moved to Unscheduled List)";
                    Log.Information("[DentrixWrite] Broke appointment {AppointmentId}", appointmentId);
                    return result;
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Dentrix returned: {SerializeResult(dbResult)}";
                    return result;
                }
            }
            catch (OdbcException ex)
            {
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                var dbDetail = $"Database error while breaking appointment: {ex.Message}";
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = dbDetail + " (ctreeSQL/FairCom error).";
                result.Success = false;
                Log.Error(ex, "[DentrixWrite] BreakAppointmentAsync failed for appointment {AppointmentId}", appointmentId);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DentrixWrite] BreakAppointmentAsync exception for appointment {AppointmentId}", appointmentId);
                var friendly = DentrixErrorMapper.MapExceptionToFriendlyMessage(ex);
                if (!string.IsNullOrWhiteSpace(friendly))
                    result.Message = friendly;
                else
                    result.Message = $"Exception: {ex.Message}";
                result.Success = false;
                return result;
            }
        }

        /// <summary>
        /// Turns a raw adapter dictionary into text for failure messages.
        /// </summary>
        private static string SerializeResult(Dictionary<string, object> dbResult)
        {
            try
            {
                // Values are serialized as they are, including nested dictionaries and row lists,
                // so the message shows the full result.
                return JsonConvert.SerializeObject(dbResult);
            }
            catch
            {
                // Dictionary.ToString returns only the type name, so this fallback loses the
                // contents but still gives a non-null message.
                return dbResult.ToString();
            }
        }

        /// <summary>
        /// Maps procedure codes to proccode IDs with one IN query, skipping input that fails the
        /// character check. It returns an empty map, not null, for empty input, empty filtered
        /// input, or a query that finds no rows. It has no try block, so adapter exceptions and
        /// missing-key errors reach the caller.
        /// </summary>
        private async Task<Dictionary<string, string>> FetchProcedureCodeIdsAsync(string[] adaCodes, CancellationToken token)
        {
            // Keys are matched without regard to case, so a lookup with "d0120" finds a row stored
            // as "D0120".
            var resultMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (adaCodes == null || adaCodes.Length == 0)
                return resultMap;
            // Only letters, digits, dot, hyphen and underscore may appear in a code. Anything
            // else, such as a space inside the code or a quote, is logged and dropped before the
            // query is built.
            var allowed = new System.Text.RegularExpressions.Regex("^[A-Za-z0-9\\.\\-\\_]+$");
            // The order of steps matters: blank entries are dropped, the rest are trimmed before
            // validation, and duplicates are removed ignoring case. For example, " D1110 ",
            // "d1110" and "" become one entry, "D1110".
            var prepared = adaCodes
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Where(c => {
                    var ok = allowed.IsMatch(c);
                    if (!ok) Log.Warning("[DentrixWrite] ADA code '{Code}' failed validation and will be skipped.", c);
                    return ok;
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // If every code was rejected, the method returns without running a query, which also
            // avoids an empty IN () list.
            if (prepared.Count == 0)
                return resultMap;

            // Each code is wrapped in single quotes with any quote doubled, then joined by commas.
            // For example, ["D0120","D1110"] gives 'D0120','D1110'.
            var qParts = prepared.Select(s => "'" + s.Replace("'", "''") + "'");
            var inClause = string.Join(",", qParts);
            // Column aliases id and ada_code are the names the loop below reads back. The category
            // and diagcode filters limit which proccode rows are returned.
            var sql = $"select proccodeid AS id, adacode AS ada_code FROM admin.proccode WHERE category <> 999 AND diagcode = 0 AND adacode IN ({inClause})";

            var caller = "proccode_lookup";
            // The caller label doubles as the key under which the adapter nests the rows, and the
            // next two lines use it for both levels.
            var dbResult = await Task.Run(() => _db.executeSql(sql, caller), token);
            if (dbResult == null)
                return resultMap;
            // The status entry is not checked here. A failed query without the nested key throws
            // KeyNotFoundException, which reaches the caller of this method.
            dbResult = dbResult[caller] as Dictionary<string, object>;
            // The pattern match both checks that the value is a row list and binds it, so a
            // non-list value returns the empty map.
            if (!(dbResult[caller] is List<Dictionary<string, object>> rows) || rows.Count == 0)
                return resultMap;

            foreach (var row in rows)
            {
                var ada = GetCaseInsensitiveString(row, "ada_code");
                var id = GetCaseInsensitiveString(row, "id");
                // Rows with a blank code or blank ID are skipped. If two rows share a code,
                // ignoring case, the first one returned is kept.
                if (!string.IsNullOrWhiteSpace(ada) && !string.IsNullOrWhiteSpace(id) && !resultMap.ContainsKey(ada))
                    resultMap[ada] = id;
            }

            return resultMap;
        }

        /// <summary>
        /// Looks up a value by key with no regard to case and returns its text, because column name
        /// case depends on how the adapter reports rows.
        /// </summary>
        private static string GetCaseInsensitiveString(Dictionary<string, object> dict, string key)
        {
            // A null dictionary or an empty key returns null without scanning anything.
            if (dict == null || string.IsNullOrEmpty(key))
                return null;
            // This is a linear scan that returns the first key matching without regard to case, in
            // the dictionary's enumeration order. When nothing matches, FirstOrDefault returns the
            // default pair, whose Key is null.
            var kv = dict.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
            // A missing key and a null value both give null. For example, a defid column holding
            // null reads the same as no defid column at all.
            if (kv.Key == null || kv.Value == null)
                return null;
            return kv.Value.ToString();
        }
    }
}
