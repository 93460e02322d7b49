/*
 * Tests the XML profile provider, which keeps profiles in the per-test folder it is given as
 * dirpath. The properties helper defines one string property and one MapSetting property
 * serialized as XML. The context helper supplies the user name the values are filed under. Values
 * are written through one provider and read through new ones, so they must come from the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.IO;
using quanelin.Core3.Web.Providers;
using Xunit;

namespace quaneLin.Tests.Providers
{
    /// <summary>
    /// A profile value type stored as XML. Its public get/set properties let the XML serializer
    /// write it and read it back.
    /// </summary>
    public class MapSetting
    {
        public string Layer { get; set; }
        public List<double> Extent { get; set; }
    }

    public class XmlProfileTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "xmlprofile_" + Guid.NewGuid().ToString("N"));

        public XmlProfileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        SimpleXmlProfileProvider provider()
        {
            var p = new SimpleXmlProfileProvider();
            p.Initialize("xml", new NameValueCollection { { "dirpath", folder }, { "applicationName", "gis" } });
            return p;
        }

        static SettingsPropertyCollection properties()
        {
            var props = new SettingsPropertyCollection();
            props.Add(new SettingsProperty("Company") { PropertyType = typeof(string), SerializeAs = SettingsSerializeAs.String });
            props.Add(new SettingsProperty("WebClientSetting") { PropertyType = typeof(MapSetting), SerializeAs = SettingsSerializeAs.Xml });
            return props;
        }

        /// <summary>
        /// UserName decides whose profile is read or written.
        /// </summary>
        static SettingsContext context(string username)
        {
            var ctx = new SettingsContext();
            ctx["UserName"] = username;
            ctx["IsAuthenticated"] = true;
            return ctx;
        }

        [Fact]
        public void StoresAndReadsPropertiesOfAUser()
        {
            var p = provider();
            Assert.Equal("gis", p.ApplicationName);
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty prop in properties())
                values.Add(new SettingsPropertyValue(prop));
            // The angle brackets check that text is escaped in the stored XML and comes back
            // unchanged.
            values["Company"].PropertyValue = "Acme <GIS>";
            // The value 1.5 checks that fractional numbers survive the XML round trip.
            values["WebClientSetting"].PropertyValue = new MapSetting { Layer = "roads", Extent = new List<double> { 1.5, 2, 3, 4 } };
            p.SetPropertyValues(context("anna"), values);

            // a user without a profile gets no values, and another user's values stay apart
            var other = provider().GetPropertyValues(context("bob"), properties());
            // No values were ever set for bob, so his Company comes back null rather than anna's
            // value.
            Assert.Null(other["Company"].PropertyValue);

            var read = provider().GetPropertyValues(context("anna"), properties());
            Assert.Equal("Acme <GIS>", read["Company"].PropertyValue);
            var setting = (MapSetting)read["WebClientSetting"].PropertyValue;
            Assert.Equal("roads", setting.Layer);
            Assert.Equal(new List<double> { 1.5, 2, 3, 4 }, setting.Extent);
        }

        [Fact]
        public void UserNamesOutsideTheFolderAreRefused()
        {
            // A user name of "../escape" would lead out of the profile folder. The provider throws
            // a ProviderException with a general message instead.
            var e = Assert.Throws<ProviderException>(() => provider().GetPropertyValues(context(Path.Combine("..", "escape")), properties()));
            Assert.Equal("Error reading profile", e.Message);
            // No profile file was created in the folder's parent.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(folder), "escape.config")));
        }
    }
}
