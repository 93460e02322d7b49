using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace quaneLin.Core3.Mvc {
    public class TypedModelBinder : DefaultModelBinder {
        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext) {
            Type modelType = bindingContext.ModelType;

            if (!controllerContext.HttpContext.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }

            controllerContext.HttpContext.Request.InputStream.Position = 0;
            string bodyText = new StreamReader(controllerContext.HttpContext.Request.InputStream).ReadToEnd();
            if (String.IsNullOrEmpty(bodyText)) {
                return null;
            }

            Regex regex = new Regex(String.Format(@"{{[ ]*""{0}""[ ]*:[ ]*(.*)[ ]*}}", bindingContext.ModelName));
            string modelStateString = regex.Match(bodyText.Trim()).Groups[1].Value;

            JavaScriptSerializer ser = new JavaScriptSerializer();
            return ser.Deserialize(modelStateString, modelType);
        }

    }
}
