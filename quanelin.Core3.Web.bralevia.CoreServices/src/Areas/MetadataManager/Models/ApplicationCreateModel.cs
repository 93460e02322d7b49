/*
 * Form model for creating an application; Name and Titel are both required, so empty posts fail
 * model validation.
 */
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Models
{
    public class ApplicationCreateModel
    {
        [Required]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Required]
        [Display(Name = "Titel")]
        public string Titel { get; set; }
    }
}
