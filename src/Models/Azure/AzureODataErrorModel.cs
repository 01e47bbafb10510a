/*
 * The middle part of the error shape, holding the message object under Message.
 */
namespace LanraTec.Models.Azure
{
    public class AzureODataErrorModel
    {
        public AzureErrorMessageModel Message { get; set; }
    }
}
