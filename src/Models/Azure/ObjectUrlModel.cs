/*
 * Holds a single Url string, with no other members or logic.
 */
namespace LanraTec.Models.Azure
{
    public class ObjectUrlModel
    {
        public string Url { get; set; }
    }
}
