/*
 * Collects validation errors as an overall message plus one message per member, grouped per member
 * name.
 */
using System.Collections.Generic;

namespace Selmelia.WebApi.Validation
{
    public class ValidationResult
    {
        public ValidationResult() { }
        public ValidationResult(string errorMessage) { ErrorMessage = errorMessage; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Get-only but mutable, so the validator adds to it after construction.
        /// </summary>
        public List<MemberValidationResult> Members { get; } = new List<MemberValidationResult>();
    }

    public class MemberValidationResult
    {
        public string Member { get; set; }

        public string ErrorMessage { get; set; }
    }
}
