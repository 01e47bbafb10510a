/*
 * Holds a drug name, filled from the aliased "Name" column of drugs.
 */
namespace LanraTec.Models.Data
{
    public class DrugModel
    {
        public string Name { get; set; }
    }
}
