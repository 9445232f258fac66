/*
 * Checks an XML stream against an XSD file by reading it to the end through a schema-validating
 * reader and collecting each validation event as a text line. Malformed XML adds one more line.
 * The result counts as valid only when nothing was collected.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace DevTools {
    public static class XmlValidator {
        public static ValidationResult ValidateXmlAgainstSchema(Stream xmlStream, string xsdPath) {
            var errors = new List<string>();
            var schemas = new XmlSchemaSet();
            // Passing null takes the target namespace from the schema file itself.
            schemas.Add(null, xsdPath);

            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                Schemas = schemas,
                DtdProcessing = DtdProcessing.Prohibit,
                ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                  XmlSchemaValidationFlags.ProcessSchemaLocation |
                                  XmlSchemaValidationFlags.ReportValidationWarnings
            };

            // Warnings go into the same list as errors, so a document with only warnings is
            // reported invalid.
            settings.ValidationEventHandler += (s, e) => {
                if (e.Exception is XmlSchemaException ex && ex.LineNumber > 0) {
                    errors.Add($"{e.Severity}: Line {ex.LineNumber}, Pos {ex.LinePosition}: {ex.Message}");
                } else {
                    errors.Add($"{e.Severity}: {e.Message}");
                }
            };

            try {
                using (XmlReader reader = XmlReader.Create(xmlStream, settings)) {
                    // Reading every node is what drives validation, because events fire during
                    // Read.
                    while (reader.Read()) { }
                }
            } catch (XmlException ex) {
                // Parsing stops at the first well-formedness error, so nothing after it is
                // checked.
                errors.Add($"Error: XML not well-formed at line {ex.LineNumber}, pos {ex.LinePosition}: {ex.Message}");
            }

            return new ValidationResult(errors.Count == 0, errors);
        }
    }
}
