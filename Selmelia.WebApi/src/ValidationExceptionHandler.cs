/*
 * Turns a ValidationException raised while handling a request into a 400 response that carries its
 * ValidationResult; any other exception falls through to the default handler. ShouldHandle claims
 * ValidationException whatever the base would decide.
 */
using Selmelia.Validation;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;

namespace Selmelia.WebApi
{
    public class ValidationExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            var validationEx = context.Exception as ValidationException;
            if (validationEx != null)
            {
                // The request is stored so that the response can be built from it later, when Web
                // API executes the result.
                context.Result = new JsonResult
                {
                    Request = context.ExceptionContext.Request,
                    Content = validationEx.ValidationResult
                };

                return;
            }
            base.Handle(context);
        }

        public override bool ShouldHandle(ExceptionHandlerContext context)
        {
            return context.Exception is ValidationException || base.ShouldHandle(context);
        }

        // Minimal implementation of IHttpActionResult.
        private class JsonResult : IHttpActionResult
        {
            public HttpRequestMessage Request { get; set; }

            public object Content { get; set; }

            /// <summary>
            /// CreateResponse picks the body format by content negotiation on the request, so the
            /// status is always 400 but the format follows the client's Accept header.
            /// </summary>
            public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                // This is equivalent to constructing an HttpResponseMessage.
                var response = Request.CreateResponse(HttpStatusCode.BadRequest, Content);

                response.RequestMessage = Request;
                return Task.FromResult(response);
            }
        }
    }
}
