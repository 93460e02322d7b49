/*
 * Edit form model for one application that maps to and from Application. Through its Response base
 * it can also carry messages or an exception for the view.
 */
using DataAnnotationsExtensions;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quaneLin.Core3.Mvc;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Models
{
    public class ApplicationEditModel : Response
    {

        [Required]
        [Display(Name = "Name")]
        public string Name { get; set; }
        
        [Required]
        [Display(Name = "Titel")]
        public string Titel { get; set; }

        public ApplicationEditModel()
        {
        }
        
        public ApplicationEditModel(Exception ex) : base(ex)
        {
        }

        public static ApplicationEditModel FromApplication(Application app)
        {
            // Application.Title is copied into Titel, and ToApplication builds a new Application
            // from the two fields the other way.
            return new ApplicationEditModel() { Name = app.Name, Titel = app.Title };
        }

        public Application ToApplication()
        {
            var returnapp = new Application(Name, Titel);
            return returnapp;
        }

    }
}
