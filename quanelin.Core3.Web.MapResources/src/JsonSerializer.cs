/*
 * Thin wrappers over Newtonsoft Json.NET that turn MapFeature values, lists of them, or any
 * reference type into JSON text and back with default settings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace quanelin.Core3.Web.MapResources
{
    public static class JsonSerializer
    {
        public static string Serialize(IEnumerable<MapFeature> features)
        {
            return JsonConvert.SerializeObject(features);
        }
        public static string Serialize(MapFeature feature)
        {
            return JsonConvert.SerializeObject(feature);
        }
        public static List<MapFeature> DeserializeFeatureList(string jsonstring)
        {
            return JsonConvert.DeserializeObject<List<MapFeature>>(jsonstring);
        }
        public static MapFeature DeserializeFeature(string jsonstring)
        {
            return JsonConvert.DeserializeObject<MapFeature>(jsonstring);
        }

        public static T Deserialize<T>(string jsonstring) where T : class
        {
            // A JSON null yields null; malformed text still throws from the library.
            return JsonConvert.DeserializeObject(jsonstring, typeof(T)) as T;
        }
    }
}
