using Selmelia.WebApi.Validation;
using System.Runtime.Serialization;

namespace Selmelia.Validation
{
    /// <summary>
    /// Carries the ValidationResult that a 400 answer sends back.
    /// </summary>
    public class ValidationException : System.Exception
    {
        public ValidationException(ValidationResult validationResult) : base(validationResult.ErrorMessage)
        {
            ValidationResult = validationResult;
        }

        public ValidationResult ValidationResult { get; }

        // Json.NET writes an exception through this, so a response made of the exception holds its result too.
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ValidationResult), ValidationResult);
        }
    }
}
