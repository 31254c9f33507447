/*
 * Serves the sign-in form and checks submitted credentials with ASP.NET Core Identity. On success,
 * it returns the user to the return URL if that URL is local or IdentityServer accepts it, and
 * otherwise to the site root. On failure, it shows the form again with an error, the return URL
 * and the entered user name.
 */
using System.Threading.Tasks;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using NorleZa.Models;

namespace NorleZa.Controllers
{
    /// <summary>
    /// The sign-in page that IdentityServer sends users to.
    /// </summary>
    public class AccountController : Controller
    {
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly IIdentityServerInteractionService _interaction;

        public AccountController(SignInManager<ApplicationUser> signInManager, IIdentityServerInteractionService interaction)
        {
            _signInManager = signInManager;
            _interaction = interaction;
        }

        [HttpGet]
        public IActionResult Login(string returnUrl = null)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Login(string username, string password, string returnUrl = null)
        {
            // Null inputs become empty strings, the sign-in cookie isn't persistent, and failures
            // don't count towards lockout.
            var result = await _signInManager.PasswordSignInAsync(username ?? "", password ?? "", false, lockoutOnFailure: false);
            if (result.Succeeded)
            {
                // Only return URLs passing one of these checks are followed; any other URL leads
                // to the root instead.
                if (Url.IsLocalUrl(returnUrl) || _interaction.IsValidReturnUrl(returnUrl))
                {
                    return Redirect(returnUrl);
                }
                return Redirect("~/");
            }

            ModelState.AddModelError(string.Empty, "Invalid user name or password.");
            ViewBag.ReturnUrl = returnUrl;
            ViewBag.Username = username;
            return View();
        }
    }
}
