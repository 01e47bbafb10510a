/*
 * Holds only a consultation id, filled from the aliased "Id" column.
 */
namespace LanraTec.Models.Data
{
    public class ConsultationModel
    {
        public int Id { get; set; }
    }
}
