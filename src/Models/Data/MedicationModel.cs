/*
 * A prescription row: id and drug number from the query, with Drug filled by GetDrugs.
 */
namespace LanraTec.Models.Data
{
    public class MedicationModel
    {
        public DrugModel Drug { get; set; }

        public int DrugNumber { get; set; }

        public int Id { get; set; }
    }
}
