/*
 * Kinds of layer attribute values, with only a link collection defined.
 */
namespace quanelin.Core3.Web.MapResources
{
    public enum LayerAttributeValueType
    {
        LinkCollection
    }
}
