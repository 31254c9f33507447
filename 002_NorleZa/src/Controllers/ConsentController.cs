/*
 * Shows and records consent for an authorization request. Both actions look up the request from
 * the return URL through IdentityServer and answer 400 when it is unknown. GET renders the
 * request; POST grants all requested scopes or denies, then redirects to the return URL so the
 * flow resumes. The Authorize attribute admits signed-in users only.
 */
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorleZa.Controllers
{
    /// <summary>
    /// The consent page that IdentityServer sends signed-in users to for a client that requires consent.
    /// </summary>
    [Authorize]
    public class ConsentController : Controller
    {
        private readonly IIdentityServerInteractionService _interaction;

        public ConsentController(IIdentityServerInteractionService interaction)
        {
            _interaction = interaction;
        }

        [HttpGet]
        public async Task<IActionResult> Index(string returnUrl)
        {
            var request = await _interaction.GetAuthorizationContextAsync(returnUrl);
            if (request == null)
            {
                return BadRequest();
            }

            ViewBag.ReturnUrl = returnUrl;
            return View(request);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Index(string returnUrl, bool allow)
        {
            var request = await _interaction.GetAuthorizationContextAsync(returnUrl);
            if (request == null)
            {
                return BadRequest();
            }

            // Allowing grants every requested scope at once; no per-scope choice is offered.
            await _interaction.GrantConsentAsync(request, allow ? new ConsentResponse { ScopesConsented = request.ScopesRequested } : ConsentResponse.Denied);
            // Redirecting to returnUrl resumes the authorize request, which now sees the recorded
            // answer.
            return Redirect(returnUrl);
        }
    }
}
