using System.ComponentModel.DataAnnotations;

namespace SelneRix.Models
{
    /// <summary>
    /// A link to a web page about the event.
    /// </summary>
    public class ExternalLink
    {
        [Key]
        public int ExternalLinkId { get; set; }
        [Required]
        public string Description { get; set; }
        [Required]
        public string URL { get; set; }

        public int EventId { get; set; }
        public Event Event { get; set; }
    }
}
