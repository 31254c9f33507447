/*
 * Form model for a new client. Only ClientId is required, and the secret must match its
 * confirmation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace NorleZa.Models.ClientsViewModels
{
    public class CreateClientViewModel
    {
        [Required]
        [Display(Name = "Client ID")]
        public string ClientId { get; set; }

        [Display(Name = "Name")]
        public string ClientName { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Secret")]
        public string ClientSecret { get; set; }

        [DataType(DataType.Password)]
        [Compare(nameof(ClientSecret), ErrorMessage = "The secret and its confirmation do not match.")]
        [Display(Name = "Confirm secret")]
        public string ConfirmSecret { get; set; }

        [Display(Name = "Require consent")]
        public bool RequireConsent { get; set; }

        /// <summary>
        /// Lists start empty, so a post without these values binds them as empty, not null.
        /// </summary>
        public List<string> GrantTypes { get; set; } = new List<string>();

        public List<string> AllowedScopes { get; set; } = new List<string>();

        /// <summary>
        /// Redirect URIs and post-logout URIs each arrive as a single string, not as a list.
        /// </summary>
        [Display(Name = "Redirect URIs")]
        public string RedirectUris { get; set; }

        [Display(Name = "Post-logout redirect URIs")]
        public string PostLogoutRedirectUris { get; set; }
    }
}
