/*
 * Binds any typed Dictionary<,> other than Dictionary<string, object>. The default binder first
 * fills a Dictionary<string, object> from the same value provider and model name. Each key and
 * value is then converted to the target's type arguments using the current culture. Every other
 * model type goes straight to the default binder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace quaneLin.Core3.Mvc {
    public class TypedDictionaryModelBinder : DefaultModelBinder {

        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext) {
            Type modelType = bindingContext.ModelType;

            if (!typeof(Dictionary<string, object>).Equals(modelType) && modelType.IsGenericType && modelType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {

              // The new context shares ModelState, PropertyFilter and ValueProvider with the
              // original, so binding errors land in the original request state; the model accessor
              // returns null, so binding starts from a fresh dictionary.
              ModelBindingContext newBindingContext = new ModelBindingContext() {
                  ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(() => {
                      return null;
                  }, typeof(Dictionary<string, object>)),
                  ModelName = bindingContext.ModelName,
                  ModelState = bindingContext.ModelState,
                  PropertyFilter = bindingContext.PropertyFilter,
                  ValueProvider = bindingContext.ValueProvider,
              };

              Dictionary<string, object> resultDict = base.BindModel(controllerContext, newBindingContext) as Dictionary<string, object>;
              IDictionary result = (IDictionary)Activator.CreateInstance(modelType);
              Type[] types = modelType.GetGenericArguments();

              if (resultDict != null) {
                  foreach (KeyValuePair<string, object> item in resultDict) {
                      // A key posted as "3" for a Dictionary<int, string> is converted to the int
                      // 3 before it is added.
                      result.Add(new ValueProviderResult(item.Key, null, CultureInfo.CurrentCulture).ConvertTo(types[0]), new ValueProviderResult(item.Value, null, CultureInfo.CurrentCulture).ConvertTo(types[1]));
                  }
              }

              return result;
            }


            return base.BindModel(controllerContext, bindingContext);
        }

    }
}
