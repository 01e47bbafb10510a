/*
 * Holds an id, Name as first then last name, and HL7Name as last then first.
 */
namespace LanraTec.Models.Data
{
    public class PractitionerModel
    {
        public string HL7Name { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
