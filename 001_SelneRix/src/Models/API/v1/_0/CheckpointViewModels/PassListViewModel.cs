/*
 * Lists one recorded pass: which registration of which event reached which checkpoint, and when.
 */
using System;

namespace SelneRix.Models.API.v1._0.CheckpointViewModels
{
    public class PassListViewModel
    {
        public int EventId { get; set; }
        public int RegistrationId { get; set; }
        public int CheckpointId { get; set; }
        public DateTime Time { get; set; }
    }
}
