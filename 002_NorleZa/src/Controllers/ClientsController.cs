/*
 * Admin-only MVC controller that lists, creates, edits, shows and deletes IdentityServer client
 * records through the ConfigurationDbContext. The read actions load a client with its child
 * collections and copy it into a CreateClientViewModel, where the URI lists are newline-joined
 * strings. The POST Edit reverses this by clearing each child collection and rebuilding it from
 * the form. Create instead builds an IdentityServer4 Client model and converts it with ToEntity
 * before saving. Every path that renders the form refills ViewBag.GrantTypes and
 * ViewBag.AllowedScopes from the two private helpers, both on first display and when redisplaying
 * after failed validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorleZa.Models;
using NorleZa.Models.ClientsViewModels;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Mappers;
using IdentityServer4.EntityFramework.Entities;
using IdentityServer4.Models;
using Client = IdentityServer4.Models.Client;
using Secret = IdentityServer4.Models.Secret;

namespace NorleZa.Controllers
{
    /// <summary>
    /// The role check covers every action in the class, so only users in the "admin" role reach any
    /// of them.
    /// </summary>
    [Authorize(Roles = "admin")]
    public class ClientsController : Controller
    {
        /// <summary>
        /// Shared by all actions for reading and writing clients, and by GetAllScopes for reading
        /// identity and API resources.
        /// </summary>
        private readonly ConfigurationDbContext _configurationContext;

        public ClientsController(ConfigurationDbContext configurationDbContext)
        {
            _configurationContext = configurationDbContext;
        }

        /// <summary>
        /// notFound is true when Edit redirects here after failing to find a client; it is only
        /// handed to the view.
        /// </summary>
        public IActionResult Index(bool notFound = false)
        {
            var cvm = new ClientsIndexViewModel();

            // Stops the 404 page causing an infinite loop with this controller.
            ViewBag.NotFound = notFound;

            // The query stays deferred, so it runs when the view enumerates it, and it fetches
            // only the three projected columns, ordered by database key.
            cvm.ClientViewModels = _configurationContext.Clients
                .OrderBy(p => p.Id)
                .Select(p => new ClientsIndexViewModel.ClientViewModel()
                {
                    ClientName = p.ClientName,
                    ClientId = p.ClientId,
                    Id = p.Id
                });

            return View(cvm);
        }

        /// <summary>
        /// Looks the client up by numeric database key and fills the same view model Create uses,
        /// so one form serves both actions.
        /// </summary>
        public IActionResult Edit(int id)
        {
            // This could be a lot more elegant, but works for now.
            var client = _configurationContext.Clients
                .Include(p => p.AllowedGrantTypes)
                .Include(p => p.AllowedScopes)
                .Include(p => p.RedirectUris)
                .Include(p => p.PostLogoutRedirectUris)
                .Where(p => p.Id == id).FirstOrDefault();

            if (client == null)
            {
                return RedirectToAction("Index", new { notFound = true });
            }

            ViewBag.GrantTypes = GetAllGrantTypes();
            ViewBag.AllowedScopes = GetAllScopes();

            // The secret fields start blank because only a hash is stored; the POST Edit reads a
            // blank secret as "keep the current one".
            var viewModel = new CreateClientViewModel()
            {
                ClientId = client.ClientId,
                ClientName = client.ClientName,
                ClientSecret = "",
                ConfirmSecret = "",
                RequireConsent = client.RequireConsent
            };

            viewModel.AllowedScopes = client.AllowedScopes.Select(p => p.Scope).ToList();
            viewModel.GrantTypes = client.AllowedGrantTypes.Select(p => p.GrantType).ToList();

            // If the collection is null, the lifted comparison is false, and the property keeps
            // its default. Three URIs a, b, c become "a\nb\nc", which the POST splits back apart.
            if (client.RedirectUris?.Count > 0)
            {
                viewModel.RedirectUris = String.Join("\n", client.RedirectUris.Select(p => p.RedirectUri));
            }

            if (client.PostLogoutRedirectUris?.Count > 0)
            {
                viewModel.PostLogoutRedirectUris = String.Join("\n", client.PostLogoutRedirectUris.Select(p => p.PostLogoutRedirectUri));
            }

            return View(viewModel);
        }

        /// <summary>
        /// Finds the client by the ClientId string from the form, not by numeric key.
        /// </summary>
        [HttpPost]
        public IActionResult Edit(CreateClientViewModel model)
        {
            // When validation fails, control falls through to redisplay the form with the lists
            // refilled.
            if (ModelState.IsValid)
            {
                // This could be a lot more elegant, but works for now.
                var client = _configurationContext.Clients
                    .Include(p => p.AllowedGrantTypes)
                    .Include(p => p.AllowedScopes)
                    .Include(p => p.RedirectUris)
                    .Include(p => p.ClientSecrets)
                    .Include(p => p.PostLogoutRedirectUris)
                    .Where(p => p.ClientId == model.ClientId).FirstOrDefault();

                if (client == null)
                {
                    return RedirectToAction("Index", new { notFound = true });
                }

                client.ClientName = model.ClientName;

                // Each included collection is cleared and refilled, so the posted values replace
                // the whole set rather than merging with it.
                client.AllowedGrantTypes.Clear();
                client.AllowedGrantTypes.AddRange(model.GrantTypes.Select(p => new ClientGrantType() { GrantType = p }));
                client.RequireConsent = model.RequireConsent;

                // With a blank or whitespace secret, existing secrets stay as they are. Otherwise
                // all of them are replaced by one hashed secret of type SharedSecret.
                if (!String.IsNullOrWhiteSpace(model.ClientSecret))
                {
                    client.ClientSecrets.Clear();
                    client.ClientSecrets.Add(new ClientSecret() { Type = "SharedSecret", Value = model.ClientSecret.Sha256() });
                }

                client.RedirectUris.Clear();
                if (!String.IsNullOrWhiteSpace(model.RedirectUris))
                {
                    foreach (var uri in model.RedirectUris.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        client.RedirectUris.Add(new ClientRedirectUri() { RedirectUri = uri });
                    }
                }

                client.PostLogoutRedirectUris.Clear();
                if (!String.IsNullOrWhiteSpace(model.PostLogoutRedirectUris))
                {
                    foreach (var uri in model.PostLogoutRedirectUris.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        client.PostLogoutRedirectUris.Add(new ClientPostLogoutRedirectUri() { PostLogoutRedirectUri = uri });
                    }
                }

                client.AllowedScopes.Clear();
                client.AllowedScopes.AddRange(model.AllowedScopes.Select(p => new ClientScope() { Scope = p }));

                // Every change above is written in this single SaveChanges call.
                _configurationContext.SaveChanges();

                return RedirectToAction("Index");
            }

            ViewBag.GrantTypes = GetAllGrantTypes();
            ViewBag.AllowedScopes = GetAllScopes();

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Delete(int id)
        {
            // An unknown id deletes nothing but still returns to Index.
            var client = _configurationContext.Clients.Where(p => p.Id == id).FirstOrDefault();

            if (client != null)
            {
                // Marking the entry Deleted removes the row on SaveChanges without first loading
                // the child collections.
                _configurationContext.Entry(client).State = EntityState.Deleted;
                _configurationContext.SaveChanges();
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// Passes the entity itself, secrets included, to the view. Unlike Edit, a missing client
        /// redirects without the notFound flag.
        /// </summary>
        public IActionResult Details(int id)
        {
            // This could be a lot more elegant, but works for now.
            var client = _configurationContext.Clients
                .Include(p => p.AllowedGrantTypes)
                .Include(p => p.ClientSecrets)
                .Include(p => p.RedirectUris)
                .Include(p => p.PostLogoutRedirectUris)
                .Include(p => p.AllowedScopes)
                .Where(p => p.Id == id)
                .FirstOrDefault();

            if (client == null)
            {
                return RedirectToAction("Index");
            }

            return View(client);
        }

        [HttpGet]
        public IActionResult Create()
        {
            ViewBag.GrantTypes = GetAllGrantTypes();
            ViewBag.AllowedScopes = GetAllScopes();
            return View(new CreateClientViewModel());
        }

        /// <summary>
        /// Returns the list of supported grant types.
        /// </summary>
        private List<SelectListItem> GetAllGrantTypes()
        {
            // A fixed set of five grant types, each with the same Text and Value.
            return new[] { "authorization_code", "client_credentials", "hybrid", "implicit", "password" }.Select(p => new SelectListItem() { Text = p, Value = p }).ToList();
        }

        /// <summary>
        /// Returns the list of scopes.
        /// </summary>
        private List<SelectListItem> GetAllScopes()
        {
            // Items are added in this order: identity resources, then API resources, then six
            // fixed standard names. A name that appears both as a resource and in the fixed list
            // shows up twice.
            var scopes = new List<SelectListItem>();

            foreach (var resource in _configurationContext.IdentityResources)
            {
                scopes.Add(new SelectListItem() { Text = resource.DisplayName, Value = resource.Name });
            }

            foreach (var resource in _configurationContext.ApiResources)
            {
                scopes.Add(new SelectListItem() { Text = resource.DisplayName, Value = resource.Name });
            }

            foreach (var scope in new[] { "address", "email", "offline_access", "openid", "phone", "profile" })
            {
                scopes.Add(new SelectListItem() { Text = scope, Value = scope });
            }

            return scopes;
        }

        [HttpPost]
        public IActionResult Create(CreateClientViewModel model)
        {
            if (ModelState.IsValid)
            {
                // The posted grant-type and scope lists are assigned directly as the client's
                // lists.
                var client = new Client()
                {
                    ClientName = model.ClientName,
                    ClientId = model.ClientId,
                    AllowedGrantTypes = model.GrantTypes,
                    RequireConsent = model.RequireConsent,
                    AllowedScopes = model.AllowedScopes
                };

                if (!String.IsNullOrWhiteSpace(model.ClientSecret))
                {
                    // RequireClientSecret is set only here; with no secret, it keeps the model's
                    // default.
                    client.RequireClientSecret = true;
                    client.ClientSecrets.Add(new Secret(model.ClientSecret.Sha256()));
                }

                // client.RedirectUris
                if (!String.IsNullOrWhiteSpace(model.RedirectUris))
                {
                    // Uses the same newline split and trimming as the POST Edit, so both forms
                    // accept the same input.
                    client.RedirectUris = model.RedirectUris.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                }

                // client.PostLogoutRedirectUris
                if (!String.IsNullOrWhiteSpace(model.PostLogoutRedirectUris))
                {
                    client.PostLogoutRedirectUris = model.PostLogoutRedirectUris.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                }

                // ToEntity maps the model to the EF entity. The secret was hashed with Sha256
                // above, so only the hash is stored.
                _configurationContext.Clients.Add(client.ToEntity());
                _configurationContext.SaveChanges();
                return RedirectToAction("Index");
            }

            ViewBag.GrantTypes = GetAllGrantTypes();
            ViewBag.AllowedScopes = GetAllScopes();

            return View(model);
        }
    }
}
