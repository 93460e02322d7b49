/*
 * View models for provider sections. ProviderSettingsModel copies a ProviderSettings' name, type
 * and parameters into plain properties that forms can bind, and it compares by Name so lists of
 * providers can be sorted. ProviderSectionModel carries a section's default provider name, enabled
 * flag and provider list between the repositories and the views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using quaneLin.Core3.web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    public class ProviderSettingsModel : IComparable
    {
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Display(Name = "Type")]
        public string Type { get; set; }

        [Display(Name = "Parameters")]
        public Dictionary<string, string> Parameters { get; set; }

        public ProviderSettingsModel()
        {
            // Model binding uses this constructor, so Parameters starts empty rather than null.
            Parameters = new Dictionary<string, string>();
        }

        public ProviderSettingsModel(ProviderSettings proset)
        {
            Type = proset.Type;
            Name = proset.Name;
            Parameters = new Dictionary<string, string>();
            // Copies every parameter pair. Keys in the source collection are unique, so Add does
            // not meet a duplicate.
            foreach (string key in proset.Parameters.Keys)
            {
                var value = proset.Parameters[key];
                Parameters.Add(key, value);
            }
        }

        public int CompareTo(object obj)
        {
            // Any object that is not a ProviderSettingsModel compares as equal (0). Otherwise the
            // order is string order of Name, and a null Name on this instance throws.
            if (obj is ProviderSettingsModel)
            {
                var objState = obj as ProviderSettingsModel;
                return this.Name.CompareTo(objState.Name);
            }
            return 0;
        }
    }

    public class ProviderSectionModel
    {
        [Display(Name = "Default Provider")]
        public string DefaultProvider { get; set; }

        [Display(Name = "Enabled")]
        public bool Enabled { get; set; }

        [Display(Name = "Providers")]
        public List<ProviderSettingsModel> Providers { get; set; }

        public ProviderSectionModel()
        {
            // Starts with an empty list so code that builds a section model can add providers
            // without a null check.
            this.Providers = new List<ProviderSettingsModel>();
        }
    }
}
