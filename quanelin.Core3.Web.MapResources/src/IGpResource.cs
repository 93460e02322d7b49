using System;
using System.Collections.Generic;
using quanelin.Core3.Web.MapResources.Formats;
using NetTopologySuite.IO;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// Implementations check the input against the service setup and throw when that check fails;
    /// returntype decides what kind of object comes back.
    /// </summary>
    public interface IGpResource
    {
        /// <summary>
        /// Processes and returns sanitized input resource --> Input is verified with GPService-setup, which serves as
        /// service declaration-specification. Exceptions will be thrown, when IGPResource validation will fail. In this case
        /// it's a coding error.
        /// </summary>
        /// <param name="processparams">Unvalidated userinput</param>
        object Process(IEnumerable<GpProcessParam> processparams, Type returntype);
    }
}
