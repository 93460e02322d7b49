/*
 * Defines plain data models for user messages, collected errors and bug reports. A new bug report
 * already holds an exception model, and that model already holds an empty error list, so neither
 * needs a null check. The text fields of the report take their display labels from localized
 * resources.
 */
using System.ComponentModel.DataAnnotations;
using quanelin.Core3.Web.bralevia.CoreServices.Resources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    public enum MessageType
    {
        Info,
        Error,
        Warn
    }

    public class MessageModel
    {
        public MessageType Type { get; set; }

        public string Message { get; set; }
    }

    public class ErrorModel
    {
        public string Message { get; set; }
    }

    public class ExceptionModel
    {
        public System.Collections.Generic.List<ErrorModel> Errors { get; set;}
        public ExceptionModel()
        {
            Errors = new System.Collections.Generic.List<ErrorModel>();
        }
    }

    public class BugModel
    {
        public ExceptionModel Exception { get; set; }
       

        /// <summary>
        /// Name is a key into ExtensionModelsResources, not the literal label, so renaming the
        /// resource entry breaks the label lookup.
        /// </summary>
        [DataType(DataType.Text)]
        [Display(Name = "Description", ResourceType = typeof(ExtensionModelsResources))]
        public string Description { get; set; }

        [DataType(DataType.Text)]
        [Display(Name = "YourEmail", ResourceType = typeof(ExtensionModelsResources))]
        public string SenderEmail { get; set; }

        [DataType(DataType.Text)]
        [Display(Name = "YourName", ResourceType = typeof(ExtensionModelsResources))]
        public string SenderName { get; set; }

        [DataType(DataType.Text)]
        [Display(Name = "Applicationname", ResourceType = typeof(ExtensionModelsResources))]
        public string AppName { get; set; }

        public BugModel()
        {
            Exception = new ExceptionModel();
        }
    }
}
