/*
 * Holds an encrypted id and a staff id as plain properties.
 */
namespace LanraTec.Models.Prompts
{
    public class PromptsRequestModel
    {
        public string EncryptedId { get; set; }

        public int StaffId { get; set; }
    }
}
