/*
 * Records an opt-out flag for one alert id and staff id.
 */
namespace LanraTec.Models.Alerts
{
    public class AlertOptOutModel
    {
        public int AlertId { get; set; }

        public bool OptOut { get; set; }

        public int StaffId { get; set; }
    }
}
