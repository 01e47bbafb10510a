/*
 * Holds a single template id as an integer, with no other members.
 */
namespace LanraTec.Models.Audit
{
    public class AuditTemplateModel
    {
        public int TemplateId { get; set; }
    }
}
