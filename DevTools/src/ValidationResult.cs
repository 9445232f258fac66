using System.Collections.Generic;

namespace DevTools {
    /// <summary>
    /// The outcome of XmlValidator.ValidateXmlAgainstSchema: whether the file is valid, and each
    /// error or warning found.
    /// </summary>
    public class ValidationResult {
        public ValidationResult(bool isValid, List<string> errors) {
            IsValid = isValid;
            Errors = errors;
        }

        public bool IsValid { get; }

        public List<string> Errors { get; }
    }
}
