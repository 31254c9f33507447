/*
 * Renders a Razor view with a model to a string outside a real request. It builds a bare HTTP and
 * action context from the injected service provider and finds the view by name. It then wraps the
 * model in view data, renders into a StringWriter, and returns the collected text.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SelneRix.Services
{
    /// <summary>
    /// Class that used to render Razor Views into string.
    /// </summary>
    public class ViewRenderService : IViewRenderService
    {
        private readonly IRazorViewEngine _razorViewEngine;
        private readonly ITempDataProvider _tempDataProvider;
        private readonly IServiceProvider _serviceProvider;

        public ViewRenderService(IRazorViewEngine razorViewEngine,
            ITempDataProvider tempDataProvider,
            IServiceProvider serviceProvider)
        {
            _razorViewEngine = razorViewEngine;
            _tempDataProvider = tempDataProvider;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Method to convert razor view to string.
        /// </summary>
        /// <param name="viewName">Razor view name.</param>
        /// <param name="model">Model to pass in to view.</param>
        public async Task<string> RenderToStringAsync(string viewName, object model)
        {
            // RequestServices is set so that services the view resolves come from the
            // application's provider; with no real request, the context is otherwise empty.
            var httpContext = new DefaultHttpContext() { RequestServices = _serviceProvider };
            // Empty route data and an empty action descriptor are used, since no controller action
            // is running.
            var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());

            using (var sw = new StringWriter())
            {
                // With isMainPage false, _ViewStart pages are not included, so a layout set there
                // is not applied.
                var viewResult = _razorViewEngine.FindView(actionContext, viewName, false);

                if (viewResult.View == null)
                {
                    throw new ArgumentNullException($"{viewName} does not match any available view");
                }

                // The view data carries only the model, with an empty model state.
                var viewDictionary =
                    new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary())
                    {
                        Model = model
                    };

                // The view writes into sw, so the rendered text accumulates there.
                var viewContext = new ViewContext(
                    actionContext,
                    viewResult.View,
                    viewDictionary,
                    new TempDataDictionary(actionContext.HttpContext, _tempDataProvider),
                    sw,
                    new HtmlHelperOptions()
                );

                // Output is complete only after RenderAsync finishes, so ToString must come after
                // the await.
                await viewResult.View.RenderAsync(viewContext);
                return sw.ToString();
            }
        }
    }
}
