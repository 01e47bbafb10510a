/*
 * Holds a drug number, encrypted id and staff id as plain properties.
 */
namespace LanraTec.Models.Alerts
{
    public class AlertsRequestModel
    {
        public int DrugNumber { get; set; }

        public string EncryptedId { get; set; }

        public int StaffId { get; set; }
    }
}
