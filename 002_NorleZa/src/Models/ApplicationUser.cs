/*
 * Identity user that exposes its user-role join rows as a navigable Roles collection.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace NorleZa.Models
{
    public class ApplicationUser : IdentityUser
    {
        public ICollection<IdentityUserRole<string>> Roles { get; set; } = new List<IdentityUserRole<string>>();
    }
}
