/*
 * Records an opt-out flag for one prompt id and staff id.
 */
namespace LanraTec.Models.Prompts
{
    public class PromptOptOutModel
    {
        public bool OptOut { get; set; }

        public int PromptId { get; set; }

        public int StaffId { get; set; }
    }
}
