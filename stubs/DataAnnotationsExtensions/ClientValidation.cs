// Stand-in for the DataAnnotationsExtensions package (not served). The web application (011) imports
// its namespaces but uses none of its validation attributes; it only calls
// RegisterValidationExtensions at start. The stand-in has no attributes, so there are no client
// validation adapters to register and the call leaves MVC's own adapters as they are.
namespace DataAnnotationsExtensions.ClientValidation
{
    public static class DataAnnotationsModelValidatorProviderExtensions
    {
        public static void RegisterValidationExtensions()
        {
        }
    }
}
