/*
 * Holds only the practice software's name, which the example prints beside the practice.
 */
namespace LanraTec.Models.Core
{
    public class PracticeSoftwareModel
    {
        public string Name { get; set; }
    }
}
