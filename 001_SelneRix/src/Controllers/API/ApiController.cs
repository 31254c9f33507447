/*
 * Base for API controllers: it holds the database context and builds error results whose body
 * carries a code and a message. It maps an ApiResultException's numeric code onto those results.
 * It also decides whether the caller may act on an event, from the admin role or an
 * event-administrator row matched against the caller's sub claim.
 */
using SelneRix.Data;
using SelneRix.Tools.Exceptions;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace SelneRix.Controllers.API
{
    public class ApiController : Controller
    {
        protected readonly SelneRixDbContext _context;

        public ApiController(SelneRixDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Response body for the error helpers below; each helper sets Code to the same value as
        /// the HTTP status it returns.
        /// </summary>
        private class ErrorCode
        {
            public int Code
            {
                get;set;
            }

            public string Message
            {
                get;set;
            }
        }

        protected BadRequestObjectResult BadRequest(string message)
        {
            return BadRequest(new ErrorCode { Code = 400, Message = message});
        }

        protected NotFoundObjectResult NotFound(string message)
        {
            return NotFound(new ErrorCode { Code = 404, Message = message});
        }

        protected ObjectResult Forbid(string message)
        {
            return StatusCode(403, new ErrorCode { Code = 403, Message = message});
        }

        protected ObjectResult Conflict(string message)
        {
            return StatusCode(409, new ErrorCode { Code = 409, Message = message });
        }

        protected ObjectResult InternalServerError(string message)
        {
            return StatusCode(500, new ErrorCode { Code = 500, Message = message });
        }

        /// <summary>
        /// Codes other than 400, 403, 404 and 409 fall into the 500 branch, so an exception
        /// carrying 401 becomes a 500 response with its ErrorText.
        /// </summary>
        protected IActionResult GetResultFromApiException(ApiResultException exception)
        {
            switch (exception.ErrorCode)
            {
                case 400:
                    return BadRequest(exception.ErrorText);
                case 404:
                    return NotFound(exception.ErrorText);
                case 403:
                    return Forbid(exception.ErrorText);
                case 409:
                    return Conflict(exception.ErrorText);
                case 500:
                default:
                    return InternalServerError(exception.ErrorText);
            }
        }

        /// <summary>
        /// Admins pass without a query; anyone else passes only if an EventAdministrators row links
        /// their sub claim to eventId.
        /// </summary>
        protected bool UserHasAccessToEvent(int eventId)
        {
            if (User.IsInRole("admin"))
            {
                return true;
            }
            return _context.EventAdministrators.Any(p => p.UserId == UserId && p.EventId == eventId);
        }

        /// <summary>
        /// Value of the first sub claim, or null when the principal has none.
        /// </summary>
        protected string UserId => User.Claims.Where(p => p.Type == "sub").Select(p => p.Value).FirstOrDefault();
    }
}
