/*
 * Describes a link with caption, type and path that builds URLs from map features or attribute
 * rows.
 */
using System;
using System.Data;

namespace quanelin.Core3.Web.MapResources
{
    public interface ILink
    {
        string Caption { get; }
        string Type { get; }
        string Path { get; }
        
        LinkUrl[] GetUrls(params MapFeature[] features);
        LinkUrl[] GetUrls(params DataRow[] featuresAttributes);
    }
}
