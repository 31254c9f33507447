/*
 * Links a user, by string id, to an event as one of its administrators.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelneRix.Models
{
    public class EventAdministrator
    {
        public int EventId { get; set; }
        public Event Event { get; set; }
        public string UserId { get; set; }
    }
}
