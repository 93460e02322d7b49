/*
 * An obsolete, empty subclass that inherits all of its behaviour from the XML membership provider
 * it extends.
 */
namespace quanelin.Core3.Web.bralevia.Providers
{
    using System;
    using System.Runtime.CompilerServices;

    [Obsolete("use providers in quanelin.Core3.Web.Providers")]
    public class SimpleXmlMembershipProvider : quanelin.Core3.Web.Providers.SimpleXmlMembershipProvider
    {
    }
}
