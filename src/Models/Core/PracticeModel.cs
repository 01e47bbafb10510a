/*
 * Holds a practice's id, name, token, optional graph Guid and its software model.
 */
using System;

namespace LanraTec.Models.Core
{
    public class PracticeModel
    {
        public Guid? GraphId { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public PracticeSoftwareModel Software { get; set; }

        public string Token { get; set; }
    }
}
