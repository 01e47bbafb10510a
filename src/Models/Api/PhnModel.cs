/*
 * Holds one optional graph Guid, which is null when none is set.
 */
using System;

namespace LanraTec.Models.Api
{
    public class PhnModel
    {
        public Guid? GraphID { get; set; }
    }
}
