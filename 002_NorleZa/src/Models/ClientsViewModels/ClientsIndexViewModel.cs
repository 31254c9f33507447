/*
 * List page model for clients. Each entry carries the numeric key, the client id string and the
 * display name.
 */
using System.Collections.Generic;

namespace NorleZa.Models.ClientsViewModels
{
    public class ClientsIndexViewModel
    {
        public IEnumerable<ClientViewModel> ClientViewModels { get; set; }

        public class ClientViewModel
        {
            public int Id { get; set; }
            public string ClientId { get; set; }
            public string ClientName { get; set; }
        }
    }
}
