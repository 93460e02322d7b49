/*
 * Reads a JSON request body and flattens it into a case-insensitive dictionary whose keys follow
 * model-binding names, so DictionaryValueProvider can bind action parameters from it.
 * GetValueProvider calls GetDeserializedObject, which returns null for a non-JSON content type or
 * an empty body, and then the factory offers no provider. Otherwise the deserialized tree is
 * walked recursively by AddToBackingStore and AddDictionaryToBackingStore, which build keys with
 * MakePropertyKey and MakeArrayKey and store only leaf values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Collections;
using System.IO;

namespace quaneLin.Core3.Mvc
{
    public class ExtendedJsonValueProviderFactory : ValueProviderFactory
    {
        #region Methods

        /// <summary>
        /// Example: {"a":{"b":1},"c":[5,6]} gives "a.b"=1, "c[0]"=5 and "c[1]"=6. An empty object
        /// or list adds no key, and a bare top-level scalar lands under the empty key.
        /// </summary>
        private void AddToBackingStore(Dictionary<string, object> backingStore, string prefix, object value)
        {
            var d = value as IDictionary<string, object>;
            if (d != null)
            {
                foreach (var entry in d)
                {
                    // A nested object is flattened under its key, so its inner members get dotted keys.
                    var dict = entry.Value as IDictionary<string, object>;
                    if (dict != null)
                    {
                        AddDictionaryToBackingStore(backingStore, MakePropertyKey(prefix, entry.Key), dict);
                    }
                    else
                    {
                        AddToBackingStore(backingStore, MakePropertyKey(prefix, entry.Key), entry.Value);
                    }
                }

                return;
            }

            // JavaScriptSerializer returns JSON arrays as object[], which this IList check
            // catches.
            var list = value as IList;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    AddToBackingStore(backingStore, MakeArrayKey(prefix, i), list[i]);
                }

                return;
            }
            // primitive
            backingStore[prefix] = value;
        }

        private void AddDictionaryToBackingStore(Dictionary<string, object> backingStore, string key, IDictionary<string, object> source)
        {
            // Each member goes under the object's key and a dot, nested values flattened in turn.
            foreach (var item in source)
            {
                AddToBackingStore(backingStore, MakePropertyKey(key, item.Key), item.Value);
            }
        }

        private static object GetDeserializedObject(ControllerContext controllerContext)
        {
            // A prefix match, ignoring case, also accepts values such as "application/json;
            // charset=utf-8".
            if (!controllerContext.HttpContext.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                // not JSON request
                return null;
            }


            var reader = new StreamReader(controllerContext.HttpContext.Request.InputStream);
            var bodyText = reader.ReadToEnd();

            if (string.IsNullOrEmpty(bodyText))
            {
                // no JSON data
                return null;
            }

            var serializer = new JavaScriptSerializer();
            // Objects come back as Dictionary<string, object>, so the dictionary branches of the
            // flattening apply to them.
            var jsonData = serializer.DeserializeObject(bodyText);

            return jsonData;
        }

        public override IValueProvider GetValueProvider(ControllerContext controllerContext)
        {
            if (controllerContext == null)
            {
                throw new ArgumentNullException("controllerContext");
            }

            var jsonData = GetDeserializedObject(controllerContext);
            // A null result lets other value provider factories serve the request instead.
            if (jsonData == null)
            {
                return null;
            }

            // use case insensitive comparer for the dictionary
            var backingStore = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // An empty prefix gives top-level members bare keys such as "Name".
            AddToBackingStore(backingStore, String.Empty, jsonData);
            // The current culture governs conversion of the stored values during binding.
            return new DictionaryValueProvider<object>(backingStore, CultureInfo.CurrentCulture);
        }

        private static string MakeArrayKey(string prefix, int index)
        {
            // Invariant formatting keeps the index plain: prefix "items" with index 2 gives
            // "items[2]".
            return prefix + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
        }

        private static string MakePropertyKey(string prefix, string propertyName)
        {
            // Prefix "" with "Name" gives "Name", while "Order" with "Name" gives "Order.Name".
            return (String.IsNullOrEmpty(prefix)) ? propertyName : prefix + "." + propertyName;
        }

        #endregion
    }
}
