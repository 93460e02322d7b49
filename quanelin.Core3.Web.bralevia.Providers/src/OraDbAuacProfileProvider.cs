/*
 * An obsolete, empty subclass that inherits all of its behaviour from the OraDb profile provider
 * it extends.
 */
namespace quanelin.Core3.Web.bralevia.Providers
{
    using System;
    using System.Runtime.CompilerServices;

    [Obsolete("use providers in quanelin.Core3.Web.Providers")]
    public class OraDbAuacProfileProvider : quanelin.Core3.Web.Providers.OraDbAuacProfileProvider
    {
    }
}
