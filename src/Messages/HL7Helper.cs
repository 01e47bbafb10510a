/*
 * Builds single HL7 v2.3 segment lines as pipe-delimited strings: message header, patient, visit,
 * order, observation and note. Hl7PatientMessage joins them in that order to form a result
 * message. Each timestamp is read from DateTime.Now to the minute, so segments built on either
 * side of a minute boundary can carry different times.
 */
using System;
using System.Globalization;

namespace LanraTec.Common.Messages
{
    public static class HL7Helper
    {
        /// <summary>
        /// sequenceNumber becomes the control ID, zero-padded to eight digits, so 1 gives 00000001.
        /// </summary>
        public static string GetMSH(string practiceName, string practiceSoftware, int sequenceNumber = 1)
        {
            // MSH|^~\&|<Sending Application>|<Sending Facility>|<Receiving Application>|<Receiving Facility>|<Date/Time of Message>||<Message Type>|<Message Control ID>|<Processing ID>|<Version ID>
            return "MSH|^~\\&|LanraTec|LanraTec - Alert|" + practiceSoftware + "|" + practiceName + "|" + DateTime.Now.ToString("yyyyMMddHHmm") + "||ORU^R01|" + sequenceNumber.ToString("D8") + "|P|2.3";
        }

        public static string GetPID(int patientID, string patientSurname, string patientFirstName, string patientDOB, string gender, string addressLine1, string addressLine2, string suburb, string state, string postcode, string phone, string patientMiddleName = "")
        {
            // patientDOB is parsed with the current culture. Empty or unparseable text leaves the
            // birth date field blank; otherwise the date becomes yyyyMMdd.
            var dob = DateTime.TryParse(patientDOB, out var date) ? date.ToString("yyyyMMdd") : "";
            // Gender keeps only its first letter, upper-cased, so female gives F. Name and address
            // parts are joined as ^ components, and the country is fixed as AU.
            return "PID|1|" + patientID + "|" + patientID + "||" + patientSurname + "^" + patientFirstName + "||" + dob + "|" + (string.IsNullOrEmpty(gender) ? "" : gender.Substring(0, 1).ToUpper()) + "|||" + addressLine1 + "^" + addressLine2 + "^" + suburb + "^" + state + "^" + postcode + "|AU|" + phone;
        }

        public static string GetPV1(string practioner)
        {
            // Spaces become ^ so each word lands in its own component (Dr Jo Smith gives
            // Dr^Jo^Smith), and the result is written into two fields.
            return "PV1|1|U||U|||" + practioner.Replace(' ', '^') + "|" + practioner.Replace(' ', '^');
        }

        public static string GetOBR(int HL7ID, string subject, string recipient)
        {
            return "OBR||" + HL7ID + "||GROUP951^" + subject + "|||" + DateTime.Now.ToString("yyyyMMddHHmm") + "|||||||" + DateTime.Now.ToString("yyyyMMddHHmm") + "||" + recipient + "||||||" + DateTime.Now.ToString("yyyyMMddHHmm") + "|||||";
        }

        /// <summary>
        /// NM values use the invariant culture so 5.5 never becomes 5,5. Any other value type
        /// writes observationDescription in place of the number.
        /// </summary>
        public static string GetOBX(string valueType, int sequenceNumber, string messageContent, string LOINC, string observationDescription, double observationValue, string units, string normalRange, string observationStatus)
        {
            // OBX|<Set ID>|<Value Type>|<LOINC>||<Observation Value: the number for NM, else the description>|<Units>|<Normal Range>|A|||<Observation Status>|||<Observation Date/Time>
            var value = valueType == "NM" ? observationValue.ToString(CultureInfo.InvariantCulture) : observationDescription;
            return "OBX|" + sequenceNumber + "|" + valueType + "|" + LOINC + "||" + value + "|" + units + "|" + normalRange + "|A|||" + observationStatus + "|||" + DateTime.Now.ToString("yyyyMMddHHmm");
        }

        public static string GetNTE(string comment, int commentID = 1)
        {
            // commentID numbers the note; the comment text goes into the third field.
            return $"NTE|{commentID}||{comment}";
        }
    }
}
