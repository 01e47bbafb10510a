/*
 * Base for HL7 messages. The constructor stores the message inputs and fixes a file name, and each
 * subclass assembles Body, which ToString returns. Body stays null until a subclass sets it.
 */
using System;
using LanraTec.Models.Data;

namespace LanraTec.Common.Messages
{
    public abstract class Hl7Message
    {
        private readonly string _title;
        private readonly string _comment;

        private readonly PatientModel _patient;
        private readonly string _practiceName;
        private readonly string _practiceSoftware;
        private readonly PractitionerModel _recipient;
        private readonly int _sequence;

        public string Body { get; protected set; }
        
        public string Filename { get; }

        protected Hl7Message(string practiceName, string practiceSoftware, PatientModel patient, PractitionerModel recipient, string title, string comment, int sequence = 1)
        {
            _comment = comment;
            _title = title;
            _patient = patient;
            _practiceName = practiceName;
            _practiceSoftware = practiceSoftware;
            _recipient = recipient;
            _sequence = sequence;
            // Timestamp to the second, a space, then the patient name. Two messages for one
            // patient in the same second therefore get the same name, and a null patient throws
            // here.
            Filename = $"{DateTime.Now:yyyyMMddHHmmss} {_patient.PatientName}.hl7";
        }

        public override string ToString()
        {
            return Body;
        }
    }
}
