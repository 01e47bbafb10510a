/*
 * Holds a template's integer id and name as plain properties.
 */
namespace LanraTec.Models.Templates
{
    public class TemplateModel
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
