/*
 * Holds a report's id, name and content, which the example prints.
 */
namespace LanraTec.Models.Reports
{
    public class ReportModel
    {
        public string Content { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
