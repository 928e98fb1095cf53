/*
 * Rejects a request with invalid bound model state before the action runs. Setting Response skips
 * the action and returns 400 with a WebApiValidationResult built from the model state, while a
 * valid request goes on through the base filter.
 */
using Selmelia.WebApi.Validation;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Selmelia.WebApi.Filters
{
    public class ValidateModelActionFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (!actionContext.ModelState.IsValid)
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.BadRequest, new WebApiValidationResult(actionContext.ModelState));
            else
                base.OnActionExecuting(actionContext);
        }
    }
}
