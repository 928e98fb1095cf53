/*
 * Carries an HTTP status code, a response object and an optional description inside an exception;
 * the base constructor gets no message, so Message stays the default one.
 */
using System.Net;

namespace Selmelia.WebApi.Validation
{
    public class ActionException : System.Exception
    {
        public ActionException(HttpStatusCode statusCode, object response, string description = null)
        {
            StatusCode = statusCode;
            Response = response;
            Description = description;
        }

        public HttpStatusCode StatusCode { get; set; }

        public string Description { get; set; }

        public object Response { get; set; }
    }
}
