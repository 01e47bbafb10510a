/*
 * Wraps a list of prompt id and title pairs, which is null until set.
 */
using System.Collections.Generic;

namespace LanraTec.Models.Prompts
{
    public class PromptsModel
    {
        public List<PromptOptOutDetailModel> Prompts { get; set; }
    }
}
