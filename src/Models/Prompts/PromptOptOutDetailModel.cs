/*
 * Pairs a prompt id with its title as plain properties.
 */
namespace LanraTec.Models.Prompts
{
    public class PromptOptOutDetailModel
    {
        public int PromptId { get; set; }

        public string Title { get; set; }
    }
}
