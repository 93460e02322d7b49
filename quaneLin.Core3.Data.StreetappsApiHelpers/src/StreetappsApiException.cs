/*
 * Exception type carrying a message and, optionally, its underlying cause.
 */
using System;

namespace quaneLin.Core3.Data.StreetappsApiHelpers
{
    public class StreetappsApiException : Exception
    {
        /// <summary>
        /// The inner exception becomes InnerException.
        /// </summary>
        public StreetappsApiException(string msg, Exception inner) : base(msg, inner) { }
        public StreetappsApiException(string msg) : base(msg) { }
    }
}
