/*
 * The innermost part of the error shape, holding the message text under Value.
 */
namespace LanraTec.Models.Azure
{
    public class AzureErrorMessageModel
    {
        public string Value { get; set; }
    }
}
