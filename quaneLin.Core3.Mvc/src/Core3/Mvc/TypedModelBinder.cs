/*
 * Binds a parameter from a JSON request body by taking the top-level property named like the model
 * and converting it with JavaScriptSerializer; a body {"id":5} binds parameter id to 5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace quaneLin.Core3.Mvc {
    public class TypedModelBinder : DefaultModelBinder {
        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext) {
            Type modelType = bindingContext.ModelType;

            // A non-JSON request, an empty body, a body that is not a JSON object or a missing
            // property all bind to null.
            if (!controllerContext.HttpContext.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            // The stream is rewound because the body may already have been read earlier in the
            // request.
            controllerContext.HttpContext.Request.InputStream.Position = 0;
            string bodyText = new StreamReader(controllerContext.HttpContext.Request.InputStream).ReadToEnd();
            if (String.IsNullOrEmpty(bodyText)) {
                return null;
            }

            JavaScriptSerializer ser = new JavaScriptSerializer();
            IDictionary<string, object> body = ser.Deserialize<object>(bodyText) as IDictionary<string, object>;
            object value;
            return (body != null && body.TryGetValue(bindingContext.ModelName, out value)) ? ser.ConvertToType(value, modelType) : null;
        }

    }
}
