/*
 * Edit form for a user. Unlike the create form, the password is optional here, and the roles list
 * stays empty when none are posted.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace NorleZa.Models.UsersViewModels
{
    public class EditUserViewModel
    {
        [Required]
        [Display(Name = "User name")]
        public string Username { get; set; }

        [EmailAddress]
        public string Email { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "New password")]
        public string Password { get; set; }

        public IList<string> Roles { get; set; } = new List<string>();
    }
}
