/*
 * Pairs an alert id with its title, with no logic of its own.
 */
namespace LanraTec.Models.Alerts
{
    public class AlertOptOutDetailModel
    {
        public int AlertId { get; set; }

        public string Title { get; set; }
    }
}
