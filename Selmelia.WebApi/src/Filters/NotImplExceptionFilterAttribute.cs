/*
 * Turns a ValidationException thrown by an action into a 400 Bad Request whose body is the
 * exception itself; any other exception gets no response here.
 */
using Selmelia.Validation;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;

namespace Selmelia.WebApi.Filters
{
    public class NotImplExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            if (context.Exception is ValidationException exception)
                context.Response = context.Request.CreateResponse<ValidationException>(HttpStatusCode.BadRequest, exception);
        }
    }
}
