/*
 * Wraps a list of alert id and title pairs, and the list starts null.
 */
using System.Collections.Generic;

namespace LanraTec.Models.Alerts
{
    public class AlertsModel
    {
        public List<AlertOptOutDetailModel> Alerts { get; set; }
    }
}
