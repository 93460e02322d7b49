/*
 * Lists the value kinds a Gp process parameter can hold.
 */
using System;

namespace quanelin.Core3.Web.MapResources
{
    public enum GpProcessParamType
    {
        Integer,
        Float,
        String,
        Geometry
    }
}
