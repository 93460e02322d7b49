/*
 * Checks an xlsx package with the Open XML SDK validator for a chosen format version. It reports
 * true only when every reported error matches an entry of a fixed ignore list. Both IsValidXlsx
 * overloads open the package read-only, with markup compatibility processing for that version, and
 * delegate to isValidOpenXmlDoc. The ignore entries cover schema range errors on particular
 * worksheet attributes, such as column widths, page margins and dpi, and are matched through
 * ValidatorErrorIgnore.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using System.Collections.Generic;
using System.IO;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// Stateless apart from the static ignore list, so both static entry points can be called
    /// without an instance.
    /// </summary>
    public class Validator
    {
        /// <summary>
        /// Validate xlsx agains schema
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static bool IsValidXlsx(string filepath, XlsxFormatVersions formatversion)
        {
            // The same version drives both the markup compatibility processing on open and the
            // validator below, so a document is read and checked against one format version.
            OpenSettings opensettings = new OpenSettings()
            {
                AutoSave = false,
                MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(MarkupCompatibilityProcessMode.ProcessAllParts, XlsxHelpers.ConvertToFileFormatVersions(formatversion))
            };

            // The document is opened read-only and closed before the method returns.
            using (var mydoc = SpreadsheetDocument.Open(filepath, isEditable: false, openSettings: opensettings))
                // validate
                return isValidOpenXmlDoc(mydoc, XlsxHelpers.ConvertToFileFormatVersions(formatversion));
        }

        /// <summary>
        /// Validate xlsx agains schema
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static bool IsValidXlsx(Stream stream, XlsxFormatVersions formatversion)
        {
            OpenSettings opensettings = new OpenSettings()
            {
                AutoSave = false,
                MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(MarkupCompatibilityProcessMode.ProcessAllParts, XlsxHelpers.ConvertToFileFormatVersions(formatversion))
            };

            // The stream overload opens the package from the caller's stream in read-only mode and
            // validates it the same way as the file overload.
            var mydoc = SpreadsheetDocument.Open(stream, isEditable: false, openSettings: opensettings);
            // validate
            return isValidOpenXmlDoc(mydoc, XlsxHelpers.ConvertToFileFormatVersions(formatversion));
        }

        /// <summary>
        /// Checks whether the document has no validation errors besides the ignored ones.
        /// </summary>
        /// <param name="mydoc"></param>
        /// <returns></returns>
        private static bool isValidOpenXmlDoc(OpenXmlPackage mydoc, DocumentFormat.OpenXml.FileFormatVersions fversion)
        {
            // The validator checks against the schema of the given version, so the same file can
            // pass under one version and fail under another.
            OpenXmlValidator validator = new OpenXmlValidator(fversion);

            // Validation stops at the first error that no ignore entry matches, and later errors
            // are not examined.
            foreach (ValidationErrorInfo error in validator.Validate(mydoc))
            {
                // return with false if it's not in the ignore list
                bool ignore = false;
                // One matching entry is enough to ignore an error, and entries are tried in list
                // order.
                foreach (ValidatorErrorIgnore ei in errors2ignore)
                {
                    if (ei.MatchesError(error))
                    {
                        ignore = true;
                        break;
                    }
                }

                if (!ignore)
                {
                    // A single error outside the ignore list makes the whole document invalid.
                    return false;
                }
            }

            // Reached when there were no errors at all or when every error was ignored.
            return true;
        }

        /// <summary>
        /// All five entries require a Schema error with id Sem_AttributeValueDataTypeDetailed
        /// inside a WorksheetPart, and each is narrowed by node type and by a description pattern.
        /// </summary>
        private static readonly List<ValidatorErrorIgnore> errors2ignore = new List<ValidatorErrorIgnore>()
        {
            new ValidatorErrorIgnore()
            {
                // \A and \Z anchor the pattern to the whole description, and '.*' accepts any
                // attribute value and any limit, so only the attribute name and the kind of
                // constraint decide the match.
                Description = @"\AThe attribute 'defaultColWidth' has invalid value '.*'\. The MaxInclusive constraint failed\. The value must be less than or equal to .*\.\Z",
                ErrorType = DocumentFormat.OpenXml.Validation.ValidationErrorType.Schema,
                Id = "Sem_AttributeValueDataTypeDetailed",
                NodeType = typeof(SheetFormatProperties),
                PartType = typeof(WorksheetPart)
            },
            new ValidatorErrorIgnore()
            {
                Description = @"\AThe attribute 'width' has invalid value '.*'\. The MaxInclusive constraint failed. The value must be less than or equal to .*\.\Z",
                ErrorType = DocumentFormat.OpenXml.Validation.ValidationErrorType.Schema,
                Id = "Sem_AttributeValueDataTypeDetailed",
                NodeType = typeof(Column),
                PartType = typeof(WorksheetPart)
            },
            new ValidatorErrorIgnore()
            {
                Description = @"\AThe attribute 'top' has invalid value '.*'\. The MaxExclusive constraint failed. The value must be less than .*\.\Z",
                ErrorType = DocumentFormat.OpenXml.Validation.ValidationErrorType.Schema,
                Id = "Sem_AttributeValueDataTypeDetailed",
                NodeType = typeof(PageMargins),
                PartType = typeof(WorksheetPart)
            },
            new ValidatorErrorIgnore()
            {
                Description = @"\AThe attribute 'bottom' has invalid value '.*'\. The MaxExclusive constraint failed. The value must be less than .*\.\Z",
                ErrorType = DocumentFormat.OpenXml.Validation.ValidationErrorType.Schema,
                Id = "Sem_AttributeValueDataTypeDetailed",
                NodeType = typeof(PageMargins),
                PartType = typeof(WorksheetPart)
            },
            new ValidatorErrorIgnore()
            {
                Description = @"\AThe attribute 'verticalDpi' has invalid value '.*'\. The MinInclusive constraint failed. The value must be greater than or equal to .*\.\Z",
                ErrorType = DocumentFormat.OpenXml.Validation.ValidationErrorType.Schema,
                Id = "Sem_AttributeValueDataTypeDetailed",
                NodeType = typeof(PageSetup),
                PartType = typeof(WorksheetPart)
            }
        };
    }
}
