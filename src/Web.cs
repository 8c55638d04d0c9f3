using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Landedex.Services;

namespace Landedex.Web
{
    /// <summary>
    /// Switches the request's security context to the signed-in user's membership in an account.
    /// </summary>
    public interface IAuthorizationService
    {
        void AuthorizeAccount(string accountName);
        void AuthorizeSystemAccount();
    }

    /// <summary>
    /// Exempts an action from the controller's "Cookie or Token" policy.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class MyAllowAnonymousAttribute : Attribute, IAllowAnonymous
    {
    }

    /// <summary>
    /// Keeps MVC from reading a form body, so an action can stream a large multipart upload.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
    {
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            var factories = context.ValueProviderFactories;
            factories.RemoveType<FormValueProviderFactory>();
            factories.RemoveType<FormFileValueProviderFactory>();
            factories.RemoveType<JQueryFormValueProviderFactory>();
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }

    /// <summary>
    /// Turns the project's exceptions into answers whose body is the message.
    /// </summary>
    public class ExceptionStatusFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            int? status = null;
            if (context.Exception is ResourceNotFoundException)
                status = 404;
            else if (context.Exception is AccessDeniedException)
                status = 403;
            else if (context.Exception is UnauthorizedAccessException)
                status = 401;
            else if (context.Exception is BusinessLogicException || context.Exception is ArgumentException)
                status = 400;

            if (status.HasValue)
            {
                context.Result = new ObjectResult(new { message = context.Exception.Message }) { StatusCode = status };
                context.ExceptionHandled = true;
            }
        }
    }
}
