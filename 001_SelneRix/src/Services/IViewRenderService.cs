/*
 * Declares one asynchronous contract that renders a named view with a model and returns the output
 * as a string.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRix.Services
{
    public interface IViewRenderService
    {
        /// <summary>
        /// The model is typed as object, so nothing checks at compile time that it matches the
        /// view.
        /// </summary>
        Task<string> RenderToStringAsync(string viewName, object model);
    }
}
