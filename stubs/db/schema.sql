-- Stand-in for the Dentrix practice database (its admin schema), loaded into PostgreSQL.
-- A table for each view the service and BS_Auth read, with the columns their SQL uses, the
-- stored procedures they call (as functions: the proxy turns "call p(...)" into
-- "select * from p(...)"), and functions and operators that let PostgreSQL take the
-- Dentrix dialect (GETDATE, MONTH, YEAR, ISNULL, + on strings) as it is written.
DROP SCHEMA IF EXISTS admin CASCADE;
CREATE SCHEMA admin;

CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION public.month(timestamp) RETURNS int LANGUAGE sql AS 'SELECT extract(month FROM $1)::int';
CREATE OR REPLACE FUNCTION public.year(timestamp) RETURNS int LANGUAGE sql AS 'SELECT extract(year FROM $1)::int';
CREATE OR REPLACE FUNCTION public.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION public.text_plus(text, text) RETURNS text LANGUAGE sql AS 'SELECT $1 || $2';
DROP OPERATOR IF EXISTS public.+ (text, text);
CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.text_plus);

CREATE TABLE admin.v_provider (provider_id varchar PRIMARY KEY, first_name varchar, last_name varchar,
  issecondaryprovider int DEFAULT 0, inactive boolean DEFAULT false);
CREATE TABLE admin.v_staff (staff_id varchar PRIMARY KEY, first_name varchar, last_name varchar, inactive boolean DEFAULT false);
CREATE TABLE admin.v_operatory (op_id varchar PRIMARY KEY, op_title varchar);

CREATE TABLE admin.v_patients (patient_id serial PRIMARY KEY, patient_guid varchar DEFAULT gen_random_uuid()::varchar,
  first_name varchar DEFAULT '', mi varchar DEFAULT '', last_name varchar DEFAULT '', status varchar DEFAULT 'Patient',
  gender varchar DEFAULT '', city varchar DEFAULT '', state varchar DEFAULT '', zipcode varchar DEFAULT '',
  mobile_phone varchar DEFAULT '', home_phone varchar DEFAULT '', other_phone varchar DEFAULT '', work_phone varchar DEFAULT '',
  address_line1 varchar DEFAULT '', address_line2 varchar DEFAULT '', guar_id int, birth_date date DEFAULT '1980-01-01',
  email varchar DEFAULT '', provider_id varchar, modifiedtimestamp timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_guarantor_balance (guar_id int PRIMARY KEY, balance_0_30_days numeric DEFAULT 0,
  balance_31_60_days numeric DEFAULT 0, balance_61_90_days numeric DEFAULT 0, balance_91_plus_days numeric DEFAULT 0);
CREATE TABLE admin.v_insurance_plans (ins_id int PRIMARY KEY, ins_co_name varchar DEFAULT '', address_line1 varchar DEFAULT '',
  address_line2 varchar DEFAULT '', city varchar DEFAULT '', state varchar DEFAULT '', zipcode varchar DEFAULT '',
  phone varchar DEFAULT '', max_cov_person numeric DEFAULT 0, renew_month int DEFAULT 0, last_update timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_patient_insurance (patient_id int PRIMARY KEY, primary_insurance_carrier_id int,
  secondary_insurance_carrier_id int, modified_time_stamp timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_claim_summary (claim_guid varchar PRIMARY KEY, date_claim timestamp, claim_provider_pay numeric DEFAULT 0,
  claim_estimate numeric DEFAULT 0, total_received numeric DEFAULT 0, ins_type int DEFAULT 1, claim_type int DEFAULT 0,
  status int DEFAULT 0, insurance_carrier_id int, date_received timestamp, date_sent timestamp,
  automodifiedtimestamp timestamp DEFAULT localtimestamp);

CREATE TABLE admin.proccode (proccodeid int PRIMARY KEY, adacode varchar, descript varchar DEFAULT '',
  donotbillinsflag int DEFAULT 0, category int DEFAULT 1, diagcode int DEFAULT 0, automodifiedtimestamp timestamp DEFAULT localtimestamp);
CREATE VIEW admin.v_proccodes AS SELECT proccodeid, adacode, descript FROM admin.proccode;
CREATE TABLE admin.v_proclog (procid serial PRIMARY KEY, patid int, txcaseid int DEFAULT 0, provid varchar, entrydate timestamp DEFAULT localtimestamp,
  procdate date, proccodeid int, proclogorder int DEFAULT 0, proclogclass int DEFAULT 0, chartstatus int DEFAULT 102,
  amt numeric DEFAULT 0, toothrangestart int DEFAULT 0, automodifiedtimestamp timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_adjustment_types (def_id int PRIMARY KEY, descript varchar);
CREATE TABLE admin.v_timeclockpunches (attach2id varchar, punchdate date, time1 varchar DEFAULT '', time2 varchar DEFAULT '',
  time3 varchar DEFAULT '', time4 varchar DEFAULT '', time5 varchar DEFAULT '', time6 varchar DEFAULT '', time7 varchar DEFAULT '',
  time8 varchar DEFAULT '', modifiedtimestamp timestamp DEFAULT localtimestamp);

CREATE TABLE admin.v_appt_status_codes (defid int PRIMARY KEY, descript varchar);
CREATE TABLE admin.v_appt (appointment_id serial PRIMARY KEY, patient_id int, patient_name varchar DEFAULT '',
  patient_phone varchar DEFAULT '', appointment_date date, operatory_id varchar, start_hour int, start_minute int,
  length int, amount numeric DEFAULT 0, create_date timestamp DEFAULT localtimestamp, provider_id varchar, staff_id varchar,
  reason varchar, appointment_type int, appointment_class int, broken int DEFAULT 0, status_id int DEFAULT 0,
  codetype1 int DEFAULT 0, codeid1 int, codetype2 int DEFAULT 0, codeid2 int, codetype3 int DEFAULT 0, codeid3 int,
  codetype4 int DEFAULT 0, codeid4 int, codetype5 int DEFAULT 0, codeid5 int, codetype6 int DEFAULT 0, codeid6 int,
  codetype7 int DEFAULT 0, codeid7 int, codetype8 int DEFAULT 0, codeid8 int, modified_time_stamp timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_notes (noteid int, notetype int, notetext varchar);
CREATE TABLE admin.v_appt_book_events (event_id serial PRIMARY KEY, operatory_id varchar, event_date date, start_time int,
  end_time int, note varchar DEFAULT '', descript varchar DEFAULT '', modified_time_stamp timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_schedule_exceptions (exception_id serial PRIMARY KEY, op_id varchar, prov_id varchar, exception_date date,
  start_time varchar, end_time varchar, closed boolean DEFAULT false, reason varchar DEFAULT '',
  automodifiedtimestamp timestamp DEFAULT localtimestamp);

CREATE TABLE admin.referral (refid int PRIMARY KEY, reftype int, addrid int, automodifiedtimestamp timestamp DEFAULT localtimestamp);
CREATE TABLE admin.v_referral (ref_id int PRIMARY KEY, first_name varchar DEFAULT '', last_name varchar DEFAULT '',
  email_address1 varchar DEFAULT '', address_line1 varchar DEFAULT '', address_line2 varchar DEFAULT '', city varchar DEFAULT '',
  state varchar DEFAULT '', zip varchar DEFAULT '', phone varchar DEFAULT '');
CREATE TABLE admin.refacts (refactsid serial PRIMARY KEY, refid int, refbytype int DEFAULT 0, refactstype int DEFAULT 0,
  refactdate timestamp, patid int, automodifiedtimestamp timestamp DEFAULT localtimestamp);

CREATE TABLE admin.documents (document_id serial PRIMARY KEY, entity_type int, entity_id int, full_path varchar,
  document_category varchar, short_description varchar, reference_date date, note_text varchar,
  imported_at timestamp DEFAULT localtimestamp);

-- Default opening hours: start and end of up to three slots a day, for the practice and for
-- each operatory, in the columns the schedule procedures return.
DO $$
DECLARE cols text;
BEGIN
  SELECT string_agg(format('%s_start_time%s varchar, %s_end_time%s varchar', d, s, d, s), ', ')
    INTO cols
    FROM unnest(ARRAY['sunday','monday','tuesday','wednesday','thursday','friday','saturday']) d, generate_series(1, 3) s;
  EXECUTE 'CREATE TABLE admin.practice_schedule (practice_name varchar, ' || cols || ')';
  EXECUTE 'CREATE TABLE admin.operatory_schedule (op_id varchar PRIMARY KEY, op_title varchar, ' || cols || ')';
END $$;

CREATE FUNCTION admin.sp_getpracticeschedule() RETURNS SETOF admin.practice_schedule LANGUAGE sql
  AS 'SELECT * FROM admin.practice_schedule';
CREATE FUNCTION admin.sp_getoperatoryschedule(op text) RETURNS SETOF admin.operatory_schedule LANGUAGE sql
  AS 'SELECT * FROM admin.operatory_schedule WHERE op_id = op';

-- Raises the Dentrix error a real server gives, with its number in the message.
CREATE FUNCTION admin.dtx_error(code int, message text) RETURNS void LANGUAGE plpgsql
  AS $$ BEGIN RAISE EXCEPTION '[%] %', code, message; END $$;

-- The text of one element, with the XML escapes undone.
CREATE FUNCTION admin.xml_text(doc xml, name text) RETURNS text LANGUAGE sql AS $$
  SELECT nullif(replace(replace(replace(replace(replace((xpath('/*/' || name || '/text()', doc))[1]::text,
    '&lt;', '<'), '&gt;', '>'), '&quot;', '"'), '&apos;', ''''), '&amp;', '&'), '') $$;

CREATE FUNCTION admin.sp_createpatient(doc text) RETURNS TABLE (patient_id int, patient_guid varchar) LANGUAGE plpgsql AS $$
DECLARE x xml := doc::xml; new_id int; prov text := admin.xml_text(x, 'ProviderId');
BEGIN
  IF coalesce(admin.xml_text(x, 'LastName'), '') = '' OR coalesce(admin.xml_text(x, 'FirstName'), '') = '' THEN
    PERFORM admin.dtx_error(52011, 'Invalid Name');
  END IF;
  IF prov IS NOT NULL AND NOT EXISTS (SELECT 1 FROM admin.v_provider p WHERE p.provider_id = prov) THEN
    PERFORM admin.dtx_error(51101, 'Invalid provider');
  END IF;
  INSERT INTO admin.v_patients (first_name, last_name, birth_date, address_line1, city, state, zipcode, mobile_phone, email, provider_id)
  VALUES (admin.xml_text(x, 'FirstName'), admin.xml_text(x, 'LastName'), admin.xml_text(x, 'BirthDate')::date,
          coalesce(admin.xml_text(x, 'AddressLine1'), ''), coalesce(admin.xml_text(x, 'City'), ''), coalesce(admin.xml_text(x, 'State'), ''),
          coalesce(admin.xml_text(x, 'Zip'), ''), coalesce(admin.xml_text(x, 'MobilePhone'), ''), coalesce(admin.xml_text(x, 'Email'), ''), prov)
  RETURNING v_patients.patient_id INTO new_id;
  UPDATE admin.v_patients p SET guar_id = new_id WHERE p.patient_id = new_id;
  RETURN QUERY SELECT p.patient_id, p.patient_guid FROM admin.v_patients p WHERE p.patient_id = new_id;
END $$;

-- Checks what an added or edited appointment refers to, then writes its row.
CREATE FUNCTION admin.save_appointment(x xml, appt_id int) RETURNS int LANGUAGE plpgsql AS $$
DECLARE pat int := admin.xml_text(x, 'PatientId')::int; op text := admin.xml_text(x, 'OperatoryId');
        prov text := admin.xml_text(x, 'ProviderId'); codes int[]; new_id int;
BEGIN
  IF NOT EXISTS (SELECT 1 FROM admin.v_patients p WHERE p.patient_id = pat) THEN PERFORM admin.dtx_error(51001, 'Patient not found'); END IF;
  IF op IS NOT NULL AND NOT EXISTS (SELECT 1 FROM admin.v_operatory o WHERE o.op_id = op) THEN PERFORM admin.dtx_error(51104, 'Operatory not found'); END IF;
  IF prov IS NOT NULL AND NOT EXISTS (SELECT 1 FROM admin.v_provider p WHERE p.provider_id = prov) THEN PERFORM admin.dtx_error(51101, 'Invalid provider'); END IF;
  SELECT array_agg(c.proccodeid ORDER BY n) INTO codes
    FROM unnest(xpath('/*/ProcedureCodes/Code/text()', x)::text[]) WITH ORDINALITY u(code, n) JOIN admin.proccode c ON c.adacode = u.code;
  IF appt_id IS NULL THEN
    INSERT INTO admin.v_appt (patient_id) VALUES (pat) RETURNING appointment_id INTO new_id;
  ELSE
    new_id := appt_id;
  END IF;
  UPDATE admin.v_appt a SET patient_id = pat,
    patient_name = coalesce(admin.xml_text(x, 'PatientName'), (SELECT p.last_name || ', ' || p.first_name FROM admin.v_patients p WHERE p.patient_id = pat)),
    appointment_date = admin.xml_text(x, 'AppointmentDate')::date, start_hour = admin.xml_text(x, 'StartHour')::int,
    start_minute = admin.xml_text(x, 'StartMinute')::int, length = admin.xml_text(x, 'Length')::int, operatory_id = op,
    provider_id = prov, staff_id = admin.xml_text(x, 'StaffId'), reason = admin.xml_text(x, 'Reason'),
    status_id = coalesce(admin.xml_text(x, 'StatusId')::int, a.status_id),
    appointment_type = admin.xml_text(x, 'AppointmentType')::int, appointment_class = admin.xml_text(x, 'AppointmentClass')::int,
    codeid1 = codes[1], codeid2 = codes[2], codeid3 = codes[3], codeid4 = codes[4], codeid5 = codes[5], codeid6 = codes[6],
    codeid7 = codes[7], codeid8 = codes[8], modified_time_stamp = localtimestamp
  WHERE a.appointment_id = new_id;
  RETURN new_id;
END $$;

CREATE FUNCTION admin.sp_addpatientappointment(doc text, note text) RETURNS TABLE (appointment_id int) LANGUAGE plpgsql AS $$
DECLARE new_id int := admin.save_appointment(doc::xml, NULL);
BEGIN
  INSERT INTO admin.v_notes VALUES (new_id, 2, note);
  RETURN QUERY SELECT new_id;
END $$;

CREATE FUNCTION admin.check_appointment(appt_id bigint) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
  IF NOT EXISTS (SELECT 1 FROM admin.v_appt a WHERE a.appointment_id = appt_id) THEN
    PERFORM admin.dtx_error(51601, 'Appointment not found');
  END IF;
END $$;

CREATE FUNCTION admin.sp_editpatientappointment(doc text, note text) RETURNS TABLE (appointment_id int) LANGUAGE plpgsql AS $$
DECLARE x xml := doc::xml; appt_id int := admin.xml_text(x, 'AppointmentId')::int;
BEGIN
  PERFORM admin.check_appointment(appt_id);
  PERFORM admin.save_appointment(x, appt_id);
  DELETE FROM admin.v_notes n WHERE n.noteid = appt_id AND n.notetype = 2;
  INSERT INTO admin.v_notes VALUES (appt_id, 2, note);
  RETURN QUERY SELECT appt_id;
END $$;

CREATE FUNCTION admin.sp_setappointmentstatus(appt_id bigint, new_status int) RETURNS TABLE (appointment_id int, status_id int) LANGUAGE plpgsql AS $$
BEGIN
  PERFORM admin.check_appointment(appt_id);
  IF NOT EXISTS (SELECT 1 FROM admin.v_appt_status_codes s WHERE s.defid = new_status) THEN
    PERFORM admin.dtx_error(51602, 'Appointment status definition not found');
  END IF;
  RETURN QUERY UPDATE admin.v_appt a SET status_id = new_status, modified_time_stamp = localtimestamp
    WHERE a.appointment_id = appt_id RETURNING a.appointment_id, a.status_id;
END $$;

CREATE FUNCTION admin.sp_deleteappointment_ddp(appt_id bigint) RETURNS TABLE (appointment_id int) LANGUAGE plpgsql AS $$
BEGIN
  PERFORM admin.check_appointment(appt_id);
  DELETE FROM admin.v_notes n WHERE n.noteid = appt_id AND n.notetype = 2;
  RETURN QUERY DELETE FROM admin.v_appt a WHERE a.appointment_id = appt_id RETURNING a.appointment_id;
END $$;

CREATE FUNCTION admin.sp_breakappointment_ddp(appt_id bigint) RETURNS TABLE (appointment_id int) LANGUAGE plpgsql AS $$
BEGIN
  PERFORM admin.check_appointment(appt_id);
  IF (SELECT a.status_id FROM admin.v_appt a WHERE a.appointment_id = appt_id) IN (-106, 150) THEN
    PERFORM admin.dtx_error(52334, 'Completed Appointments cannot be broken');
  END IF;
  RETURN QUERY UPDATE admin.v_appt a SET broken = 1, modified_time_stamp = localtimestamp
    WHERE a.appointment_id = appt_id RETURNING a.appointment_id;
END $$;

-- The document import BS_Auth calls: entity type, entity id, full path, category, short
-- description, reference date and note. A patient document needs a known patient.
CREATE FUNCTION admin.sp_importdocument(entity_type text, entity_id text, full_path text, category text,
  description text, reference_date text, note text) RETURNS TABLE (document_id int) LANGUAGE plpgsql AS $$
BEGIN
  IF entity_type::int = 1 AND NOT EXISTS (SELECT 1 FROM admin.v_patients p WHERE p.patient_id = entity_id::int) THEN
    PERFORM admin.dtx_error(51001, 'Patient not found');
  END IF;
  RETURN QUERY INSERT INTO admin.documents (entity_type, entity_id, full_path, document_category, short_description, reference_date, note_text)
    VALUES (entity_type::int, entity_id::int, full_path, category, description, nullif(reference_date, '')::date, note)
    RETURNING documents.document_id;
END $$;
