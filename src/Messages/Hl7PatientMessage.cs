/*
 * Builds a text-only HL7 result message for one patient. The constructor assembles MSH, PID, PV1
 * and OBR segments plus one TX OBX, whose value carries the title and the comment, and stores them
 * in Body.
 */
using System.Text;
using LanraTec.Models.Data;

namespace LanraTec.Common.Messages
{
    public class Hl7PatientMessage : Hl7Message
    {
        public Hl7PatientMessage(string practiceSoftware, string practiceName, PatientModel patient, PractitionerModel recipient, string comment, string title, int sequence = 1)
            : base(practiceSoftware, practiceName, patient, recipient, comment, title, sequence)
        {
            var body = new StringBuilder();

            var practitionerName = recipient.HL7Name;
            // Adds a Dr prefix only when practiceSoftware equals
            // Constants.PracticeSoftware.BPSoftwareName.
            if (practiceSoftware == Constants.PracticeSoftware.BPSoftwareName)
                practitionerName = "Dr " + practitionerName;

            body.AppendLine(HL7Helper.GetMSH(practiceName, practiceSoftware));
            // Birth date goes out as a current-culture short date, which GetPID parses back in the
            // same culture.
            body.AppendLine(HL7Helper.GetPID(patient.Id, patient.Surnames, patient.FirstNames, patient.DateOfBirth.HasValue ? patient.DateOfBirth.Value.ToShortDateString() : "", patient.Gender, patient.AddressLine1, patient.AddressLine2, patient.Suburb, patient.State, patient.Postcode, patient.HomePhone, patient.MiddleNames));
            body.AppendLine(HL7Helper.GetPV1(practitionerName));
            body.AppendLine(HL7Helper.GetOBR(1, title, practitionerName));

            // | is the HL7 field separator, so it is replaced, and ~ separates repeats. For
            // example, Call us. Thanks|Bye becomes Call us.~Thanks~~Bye. A null comment throws
            // here.
            var description = title + "~~" + comment.Replace("|", "~~").Replace(". ", ".~");
            body.AppendLine(HL7Helper.GetOBX("TX", 1, "", title, description, 0d, "", "", ""));

            Body = body.ToString();
        }
    }
}
