/*
 * Before the application starts, WebActivator calls Start, which registers the
 * DataAnnotationsExtensions client-side validation adapters so those attributes also emit client
 * validation rules.
 */
using System.Web.Mvc;
using DataAnnotationsExtensions.ClientValidation;

[assembly: WebActivator.PreApplicationStartMethod(typeof(quanelin.Core3.Web.bralevia.CoreServices.App_Start.RegisterClientValidationExtensions), "Start")]
namespace quanelin.Core3.Web.bralevia.CoreServices.App_Start {
    public static class RegisterClientValidationExtensions {
        public static void Start() {
            DataAnnotationsModelValidatorProviderExtensions.RegisterValidationExtensions();
        }
    }
}
