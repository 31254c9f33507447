/*
 * Form model for a new user. User name and password are required, the email must look like an
 * address, and roles start as an empty list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace NorleZa.Models.UsersViewModels
{
    public class CreateUserViewModel
    {
        [Required]
        [Display(Name = "User name")]
        public string Username { get; set; }

        [EmailAddress]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public IList<string> Roles { get; set; } = new List<string>();
    }
}
