/*
 * Converts Web API model state into a ValidationResult. Entries with no errors are skipped, an
 * entry with an empty key sets the overall ErrorMessage, and every other entry becomes a member
 * result.
 */
using System.Web.Http.ModelBinding;
using System.Collections.Generic;
using System.Linq;

namespace Selmelia.WebApi.Validation
{
    public class WebApiValidationResult : ValidationResult
    {
        public WebApiValidationResult() { }
        public WebApiValidationResult(string errorMessage) : base(errorMessage) { }

        public WebApiValidationResult(IEnumerable<KeyValuePair<string, ModelState>> modelState)
        {
            foreach (var item in modelState)
            {
                if (item.Value.Errors.Count == 0)
                    continue;

                // Each error gives its message immediately followed by any exception message, and
                // the errors are joined with "\r\n".
                var message = item.Value.Errors.Select(x => x.ErrorMessage + x.Exception?.Message).Aggregate((x, y) => x + "\r\n" + y);

                if (string.IsNullOrEmpty(item.Key))
                    ErrorMessage = message;
                else
                {
                    var parts = item.Key.Split('.');
                    // Takes the second dot-separated segment, so "value.Name" gives Name and
                    // "a.b.c" gives b; a key with no dot is used whole.
                    var membername = parts.Length > 1 ? parts[1] : parts[0];
                    Members.Add(new MemberValidationResult() { Member = membername, ErrorMessage = message });
                }
            }
        }
    }
}
