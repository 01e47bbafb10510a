/*
 * Holds an action id, encrypted id, staff id and a list of prompt ids, which starts as null.
 */
using System.Collections.Generic;

namespace LanraTec.Models.Actions
{
    public class ActionPromptModel
    {
        public int ActionId { get; set; }

        public string EncryptedId { get; set; }

        public List<int> PromptIds { get; set; }

        public int StaffId { get; set; }
    }
}
