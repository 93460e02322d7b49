/*
 * Contract for layer attribute values that report their type name as a string.
 */
using System;
using quanelin.Core3.Web.MapResources.Formats;

namespace quanelin.Core3.Web.MapResources
{
    public interface ILayerAttributeValue
    {
        string Type { get; }
    }
}
