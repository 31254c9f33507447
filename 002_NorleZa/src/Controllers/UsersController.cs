/*
 * MVC controller for administering user accounts: it lists users with their roles, shows one user,
 * and creates, deletes and edits users, assigning roles by name. Reads for the list and details
 * pages query the EF context directly, while writes go through UserManager, and RoleManager
 * supplies the role choices for the forms. When a form action fails validation or an Identity
 * call, it renders the view again and rebuilds the role dropdown, because ViewBag is not kept
 * between requests. A missing user sends the browser to Index with notFound=true.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorleZa.Models;
using NorleZa.Data;
using System.Linq;
using System.Threading.Tasks;
using NorleZa.Models.UsersViewModels;

namespace NorleZa.Controllers
{
    public class UsersController : Controller
    {
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly UserManager<ApplicationUser> _userManager;

        /// <summary>
        /// Used for direct reads and for saving the user entity after UserManager calls in Edit.
        /// </summary>
        private readonly ApplicationDbContext _applicationDbContext;

        public UsersController(
            ApplicationDbContext applicationDbContext,
            RoleManager<IdentityRole> roleManager,
            UserManager<ApplicationUser> userManager
            )
        {
            _applicationDbContext = applicationDbContext;
            _roleManager = roleManager;
            _userManager = userManager;
        }

        public async Task<IActionResult> Index(bool notFound = false)
        {
            // False on a plain visit, and true after another action redirects here because it
            // found no user.
            ViewBag.NotFound = notFound;
            // Include loads each user's role links in the same query, and AsNoTracking fits
            // because the list is only displayed.
            var users = await _applicationDbContext.Users
                .Include(p => p.Roles)
                .AsNoTracking()
                .ToListAsync();
            return View(users);
        }

        public IActionResult Details(string id)
        {
            var user = _applicationDbContext.Users.Include(p => p.Roles).Where(p => p.Id == id).FirstOrDefault();
            if (user == null)
            {
                return new RedirectToActionResult("Index", "Users", new { notFound = true });
            }

            return View(user);
        }

        [HttpGet]
        public async Task<IActionResult> Create()
        {
            var model = new CreateUserViewModel();
            // The role name serves as both text and value because AddToRolesAsync takes role
            // names.
            ViewBag.Roles = await _roleManager.Roles.Select(p => new SelectListItem()
            {
                Text = p.Name,
                Value = p.Name
            }).ToListAsync();
            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> Create(CreateUserViewModel model)
        {
            if (ModelState.IsValid)
            {
                var user = new ApplicationUser
                {
                    UserName = model.Username,
                    Email = model.Email,
                };

                // On failure, the IdentityResult errors are copied into ModelState by AddErrors
                // and the form is shown again.
                var result = await _userManager.CreateAsync(user, model.Password);
                if (result.Succeeded)
                {
                    // If no role was posted, Roles may be null, so the lifted comparison yields
                    // false and no role call is made.
                    if (model?.Roles?.Count() > 0)
                    {
                        await _userManager.AddToRolesAsync(user, model.Roles);
                    }

                    return RedirectToAction("Index");
                }
                AddErrors(result);
            }

            // Reached when validation or user creation failed.
            ViewBag.Roles = await _roleManager.Roles.Select(p => new SelectListItem()
            {
                Text = p.Name,
                Value = p.Name
            }).ToListAsync();
            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> Delete(string id)
        {
            // An unknown id redirects to Index with the not-found flag instead of failing.
            var user = await _userManager.FindByIdAsync(id);
            if (user == null) { return RedirectToAction("Index", new { notFound = true }); }
            await _userManager.DeleteAsync(user);
            return RedirectToAction("Index");
        }

        [HttpGet]
        public async Task<IActionResult> Edit(string id)
        {
            var user = await _userManager.FindByIdAsync(id);
            if (user == null) { return RedirectToAction("Index", new { notFound = true }); }
            // Roles holds the user's current role names so the view can preselect them, and
            // Password is left empty.
            var vm = new EditUserViewModel()
            {
                Username = user.UserName,
                Email = user.Email,
                Roles = await _userManager.GetRolesAsync(user)
            };
            ViewBag.Roles = await _roleManager.Roles.Select(p => new SelectListItem()
            {
                Text = p.Name,
                Value = p.Name
            }).ToListAsync();
            return View(vm);
        }

        [HttpPost]
        public async Task<IActionResult> Edit(EditUserViewModel model)
        {
            if (ModelState.IsValid)
            {
                // The posted Username, not an id, decides which user is edited.
                var user = await _userManager.FindByNameAsync(model.Username);
                if (user == null) { return RedirectToAction("Index", new { notFound = true }); }

                //change password if provided
                if (!string.IsNullOrWhiteSpace(model.Password))
                {
                    // A reset token is generated and used at once, so a new password can be set
                    // without the old one.
                    var result = await _userManager.ResetPasswordAsync(user, await _userManager.GeneratePasswordResetTokenAsync(user), model.Password);
                    if (!result.Succeeded)
                    {
                        // The errors make ModelState invalid: the form is shown again with them, and nothing is changed.
                        AddErrors(result);
                        return await Edit(model);
                    }
                }

                //remove all role assignments for the user
                var allRoles = await _userManager.GetRolesAsync(user);
                // Every current role is removed and then the posted roles are added, so the form's
                // selection replaces the old set. For example, a user in Admin and Editor whose
                // form sends only Editor ends up in Editor alone.
                await _userManager.RemoveFromRolesAsync(user, allRoles);
                _applicationDbContext.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                await _applicationDbContext.SaveChangesAsync();

                //add roles user has been assigned to
                if (model.Roles?.Count() > 0)
                    await _userManager.AddToRolesAsync(user, model.Roles);

                //update email if changed
                user.Email = model.Email;
                // Recomputes NormalizedEmail from the newly assigned Email, and the following save
                // writes both values.
                await _userManager.UpdateNormalizedEmailAsync(user);
                _applicationDbContext.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                await _applicationDbContext.SaveChangesAsync();

                return RedirectToAction("Index");
            }
            ViewBag.Roles = await _roleManager.Roles.Select(p => new SelectListItem()
            {
                Text = p.Name,
                Value = p.Name
            }).ToListAsync();
            return View(model);
        }

        /// <summary>
        /// Each error description is added under an empty key, so it shows as a model-level error
        /// rather than on a field.
        /// </summary>
        private void AddErrors(IdentityResult result)
        {
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError(string.Empty, error.Description);
            }
        }
    }
}
