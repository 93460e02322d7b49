/*
 * Builds exception message text: the key alone, or "key / count / values"; for example,
 * ("Value_too_big", "x", "10") gives "Value_too_big / 2 / x,10".
 */
using System;

namespace quanelin.Core3.Web.Providers
{
    public static class ErrorMessages
    {
        public static string GetString(string errorkey, params object[] errorvalues)
        {
            return errorkey + " / " + errorvalues.Length.ToString() + " / " + String.Join(",", errorvalues);
        }
        public static string GetString(string errorkey)
        {
            return errorkey;
        }

    }
}
