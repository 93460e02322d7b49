/*
 * View helpers that turn string lists and dictionaries into SelectListItem lists for drop-downs,
 * render text boxes and text areas with an optional readonly attribute, and render a dictionary as
 * indexed Key/Value inputs. They also check the current user against roles named in appSettings
 * and write a UserMessageList as three HTML lists. The drop-down overloads build items through
 * ListToSelectList or KeyValueListToSelectList and pass them to the built-in MVC helpers. The
 * TempData overload of UserMessageList renders through the overload that takes a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.Security;

namespace quaneLin.Core3.Mvc {
    public static class HtmlExtensions {
        /// <summary>
        /// Marks selectedvalue as chosen, and if it is not in list, puts it first as an extra
        /// selected item; a null list gives an empty drop-down.
        /// </summary>
        public static MvcHtmlString DropDownList<TModel>(this HtmlHelper<TModel> htmlHelper,
            string name, List<string> list, string selectedvalue = null) {

            IEnumerable<SelectListItem> selectList = ListToSelectList(list, selectedvalue, addSelectedValueIfNotInList: true);
            return htmlHelper.DropDownList(name, selectList);
        }

        /// <summary>
        /// Dictionary keys become option values and dictionary values the visible text;
        /// selectedvalue is matched against the keys, so {"1":"One"} with selectedvalue "1" selects
        /// One.
        /// </summary>
        public static MvcHtmlString DropDownList<TModel>(this HtmlHelper<TModel> htmlHelper,
            string name, Dictionary<string, string> list, string selectedvalue = null) {

            IEnumerable<SelectListItem> selectList = KeyValueListToSelectList(list, selectedvalue, addSelectedValueIfNotInList: true);
            return htmlHelper.DropDownList(name, selectList);
        }


        public static MvcHtmlString DropDownListFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper,
            Expression<Func<TModel, TProperty>> expression, List<string> list, string selectedvalue) {

            IEnumerable<SelectListItem> selectList = ListToSelectList(list, selectedvalue, addSelectedValueIfNotInList: true);
            return htmlHelper.DropDownListFor(expression, selectList);
        }

        public static MvcHtmlString DropDownListFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, 
            Expression<Func<TModel, TProperty>> expression, Dictionary<string, string> list, string selectedvalue) {

            IEnumerable<SelectListItem> selectList = KeyValueListToSelectList(list, selectedvalue, addSelectedValueIfNotInList: true);
            return htmlHelper.DropDownListFor(expression, selectList);
        }

        /// <summary>
        /// No item is marked selected here, so selection is left to the built-in helper.
        /// </summary>
        public static MvcHtmlString DropDownListFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, 
            Expression<Func<TModel, TProperty>> expression, List<string> list) {

            IEnumerable<SelectListItem> selectList = ListToSelectList(list);
            return htmlHelper.DropDownListFor(expression, selectList);
        }

        /// <summary>
        /// Builds the shown value from metadata itself: with an EditFormatString the model is
        /// formatted through it, and without one only a string model is shown, while any other type
        /// is passed on as null.
        /// </summary>
        public static MvcHtmlString TextBoxFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, 
            Expression<Func<TModel, TProperty>> expression, bool isreadonly) {

            ModelMetadata metaData = ModelMetadata.FromLambdaExpression(expression, htmlHelper.ViewData);
            string value = string.IsNullOrEmpty(metaData.EditFormatString) ? metaData.Model as string : string.Format(metaData.EditFormatString, metaData.Model);

            if (isreadonly) {
                // The field name is the expression text, so x => x.Address.City posts as
                // "Address.City" and binds back to the same property.
                return htmlHelper.TextBox(ExpressionHelper.GetExpressionText(expression), value, new { @readonly = "readonly" });
            } else {
                return htmlHelper.TextBox(ExpressionHelper.GetExpressionText(expression), value);
            }
        }


        public static MvcHtmlString TextAreaFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, 
            Expression<Func<TModel, TProperty>> expression, bool isreadonly) {

            if (isreadonly) {
                return htmlHelper.TextAreaFor(expression, new { @readonly = "readonly" });
            } else {
                return htmlHelper.TextAreaFor(expression);
            }
        }

        /// <summary>
        /// Renders one label, hidden key input and text box per entry, named name[i].Key and
        /// name[i].Value. For a property Props holding {"a":"1"} this gives Props[0].Key = a and
        /// Props[0].Value = 1; editorLine wraps each entry in an extra div.
        /// </summary>
        public static MvcHtmlString EditorFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper,
    Expression<Func<TModel, TProperty>> expression, Dictionary<string, string> dict, bool editorLine = false) {

            string name = ExpressionHelper.GetExpressionText(expression);
            string html = String.Empty;

            // Keys and values are read by the same position i through ElementAt, and i also
            // supplies the indexes 0, 1, 2 used in the input names.
            for (int i = 0; i < dict.Keys.Count; ++i) {
                var key = dict.Keys.ElementAt(i);
                var value = dict.Values.ElementAt(i);
                var keyName = string.Format("{0}[{1}].Key", name, i, key);
                var valueName = string.Format("{0}[{1}].Value", name, i, key);

                if (editorLine) {
                    html += "<div class=\"editor-line\">";
                }

                html += "<div class=\"editor-label\">";
                // The label targets the value text box and shows the key as its text.
                html += htmlHelper.Label(valueName, key);
                html += "</div>";

                html += "<div class=\"editor-field\">";
                html += htmlHelper.Hidden(keyName, key);
                html += htmlHelper.TextBox(valueName, value);
                html += "</div>";

                if (editorLine) {
                    html += "</div>";
                }
            }

            return MvcHtmlString.Create(html);
        }


        /// <summary>
        /// Each item becomes an option whose text and value both come from ToString; null items
        /// stay as options with null text and value, and a null list yields an empty list.
        /// </summary>
        public static List<SelectListItem> ListToSelectList<T>(IEnumerable<T> list) {
            List<SelectListItem> selectList = new List<SelectListItem>();

            if (list != null) {
                foreach (T item in list) {
                    if (item != null) {
                        selectList.Add(new SelectListItem { Text = item.ToString(), Value = item.ToString() });
                    } else {
                        selectList.Add(new SelectListItem { Text = null, Value = null });
                    }
                }
            }
            return selectList;
        }

        /// <summary>
        /// An item is selected when it Equals selectedvalue or when both are null; if several items
        /// are equal, each of them is marked.
        /// </summary>
        public static List<SelectListItem> ListToSelectList<T>(IEnumerable<T> list, T selectedvalue, bool showPleaseSelect = false, bool addSelectedValueIfNotInList = true) {
            List<SelectListItem> selectList = new List<SelectListItem>();

            if (list != null) {
                // The placeholder is added only for a non-null list and sits before the items with
                // an empty value.
                if (showPleaseSelect == true) {
                    selectList.Add(new SelectListItem { Text = "Bitte wählen", Value = "" });
                }

                Boolean found = false;

                foreach (T item in list) {
                    bool selected = (item != null) && item.Equals(selectedvalue) || (item == null && selectedvalue == null);
                    found |= selected;
                    selectList.Add(new SelectListItem { Text = item != null ? item.ToString() : null, Value = item != null ? item.ToString() : null, Selected = selected });
                }

                // A selectedvalue missing from list is inserted at index 0, ahead even of the
                // placeholder: list ["a","b"] with "c" gives c, a, b with c selected. A null
                // selectedvalue with no null item adds an empty selected entry.
                if (found == false && addSelectedValueIfNotInList == true) {
                    selectList.Insert(0, new SelectListItem { Text = selectedvalue != null ? selectedvalue.ToString() : null, Value = selectedvalue != null ? selectedvalue.ToString() : null, Selected = true });
                }
            }

            return selectList;
        }

        /// <summary>
        /// Works like the list version, but the option value comes from Key and the text from
        /// Value. selectedvalue is typed TValue yet compared to the Key, and Equals across types is
        /// false, so an int key against a string "1" never matches and the extra item is inserted.
        /// </summary>
        public static List<SelectListItem> KeyValueListToSelectList<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> list, TValue selectedvalue, bool showPleaseSelect = false, bool addSelectedValueIfNotInList = true) {
            List<SelectListItem> selectList = new List<SelectListItem>();

            if (list != null) {
                if (showPleaseSelect == true) {
                    selectList.Add(new SelectListItem { Text = "Bitte wählen", Value = "" });
                }

                Boolean found = false;
                foreach (KeyValuePair<TKey, TValue> item in list) {
                    bool selected = ((item.Key != null) && item.Key.Equals(selectedvalue)) || item.Key == null && selectedvalue == null;
                    found |= selected;
                    selectList.Add(new SelectListItem { Text = item.Value != null ? item.Value.ToString() : null, Value = item.Key != null ? item.Key.ToString() : null, Selected = selected });
                }

                if (found == false && addSelectedValueIfNotInList == true) {
                    selectList.Insert(0, new SelectListItem { Text = selectedvalue != null ? selectedvalue.ToString() : null, Value = selectedvalue != null ? selectedvalue.ToString() : null, Selected = true });
                }
            }

            return selectList;
        }

        /// <summary>
        /// Keyed options with no selection marking; the placeholder again appears only for a
        /// non-null list.
        /// </summary>
        public static List<SelectListItem> KeyValueListToSelectList<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> list, bool showPleaseSelect = false) {
            List<SelectListItem> selectList = new List<SelectListItem>();

            if (list != null) {
                if (showPleaseSelect == true) {
                    selectList.Add(new SelectListItem { Text = "Bitte wählen", Value = "" });
                }
                foreach (KeyValuePair<TKey, TValue> item in list) {
                    selectList.Add(new SelectListItem { Text = item.Value != null ? item.Value.ToString() : null, Value = item.Key != null ? item.Key.ToString() : null });
                }
            }

            return selectList;
        }

        /// <summary>
        /// Repeats the checks of AuthorizeRoleManagerAttribute in the same order for use in views:
        /// returns true if the signed-in user holds at least one role listed in
        /// appSettings[rolesAppSettingsKey].
        /// </summary>
        public static bool AuthorizeRoleManagerAllow<TModel>(this HtmlHelper<TModel> htmlHelper,
            string rolesAppSettingsKey, bool onlyIfRoleManagerEnabled = false) {

            // With the flag set and the role manager off, anonymous users also get true.
            if (onlyIfRoleManagerEnabled == true && Roles.Enabled == false) {
                return true; //kein Role-Mangement
            }

            if (rolesAppSettingsKey == null) {
                throw new ArgumentNullException("rolesAppSettingsKey");
            }

            if (!htmlHelper.ViewContext.HttpContext.User.Identity.IsAuthenticated) {
                return false;
            }

            string appSettingValue = ConfigurationManager.AppSettings[rolesAppSettingsKey];
            if (string.IsNullOrEmpty(appSettingValue)) {
                throw new Exception("AppSettings[" + rolesAppSettingsKey + "] is null");
            }
            

            // Entries are split on commas only and spaces are kept, so "Admin, Editor" asks for a
            // role named " Editor" with its leading space; empty entries such as a trailing comma
            // are dropped.
            string[] neededRoles = appSettingValue.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // The roles come from the configured role provider, looked up by the current
            // identity's name, and are matched by exact string equality.
            string[] roleNames = Roles.GetRolesForUser(htmlHelper.ViewContext.HttpContext.User.Identity.Name);

            foreach (string roleName in neededRoles) {
                if (roleNames.Contains(roleName)) {
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// A missing TempData entry, or one of another type, renders as three empty lists instead
        /// of failing.
        /// </summary>
        public static MvcHtmlString UserMessageList<TModel>(this HtmlHelper<TModel> htmlHelper, string tempdatakey = "UserMessages") {
            UserMessageList list = htmlHelper.ViewContext.TempData[tempdatakey] as UserMessageList;
            if (list == null) {
                list = new UserMessageList();
            }

            return htmlHelper.UserMessageList(list);
        }

        
        /// <summary>
        /// Always writes the info, warning and error lists in that order, each ul even when it is
        /// empty; message text is HTML-encoded so it shows as plain text.
        /// </summary>
        public static MvcHtmlString UserMessageList<TModel>(this HtmlHelper<TModel> htmlHelper, UserMessageList list) {

            string html = string.Empty;

            html += "<ul class=\"usermessages info\" >";
            foreach (var item in list.Infos) {
                html += string.Format("<li>{0}</li>", HttpUtility.HtmlEncode(item.Text));
            }
            html += "</ul>";


            html += "<ul class=\"usermessages warning\" >";
            foreach (var item in list.Warnings) {
                html += string.Format("<li>{0}</li>", HttpUtility.HtmlEncode(item.Text));
            }
            html += "</ul>";

            html += "<ul class=\"usermessages error\" >";
            foreach (var item in list.Errors) {
                html += string.Format("<li>{0}</li>", HttpUtility.HtmlEncode(item.Text));
            }
            html += "</ul>";

            return MvcHtmlString.Create(html);

        }
    }
}
