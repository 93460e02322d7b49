/*
 * Describes one validation error to ignore. Each criterion that is set must agree with the
 * ValidationErrorInfo, and criteria left null accept any error, so an entry with nothing set
 * matches every error.
 */
using System;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Validation;

namespace quaneLin.Core3.OpenXmlFormat
{
    internal class ValidatorErrorIgnore
    {
        public string Description { get; set; }
        public ValidationErrorType? ErrorType { get; set; }
        public string Id { get; set; }
        public Type NodeType { get; set; }
        public Type PartType { get; set; }

        /// <summary>
        /// Description is a regular expression tried with Regex.IsMatch, so without anchors it also
        /// matches part of the text. Node and part types must be equal exactly, so subclasses do
        /// not match.
        /// </summary>
        public bool MatchesError(ValidationErrorInfo error)
        {
            bool result = true;

            if (Description != null)
            {
                result = result && Regex.IsMatch(error.Description, Description);
            }

            if (ErrorType.HasValue)
            {
                result = result && ErrorType == error.ErrorType;
            }

            if (Id != null)
            {
                result = result && Id == error.Id;
            }

            if (NodeType != null)
            {
                // An error with no Node passes this check even when NodeType is set, and the same
                // holds for Part below.
                result = result && ((error.Node != null) ? NodeType == error.Node.GetType() : true);
            }

            if (PartType != null)
            {
                result = result && ((error.Part != null) ? PartType == error.Part.GetType() : true);
            }

            return result;
        }
    }
}
