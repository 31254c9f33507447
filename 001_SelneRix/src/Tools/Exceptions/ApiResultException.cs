/*
 * Exception that carries an MVC action result, an error text and a numeric error code together.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace SelneRix.Tools.Exceptions
{
    public class ApiResultException : Exception
    {
        public IActionResult ErrorResult { get; set; } = null;
        public string ErrorText { get; set; } = null;
        public int ErrorCode { get; set; }
    }
}
