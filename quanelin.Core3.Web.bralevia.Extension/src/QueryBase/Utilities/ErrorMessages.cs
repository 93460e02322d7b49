/*
 * Formats error text from the key alone, or from the key, " / " and the number of values, as in
 * "E1 / 2".
 */
using System;

namespace quanelin.Core3.Web.bralevia.Extension.QueryBase.Utilities
{
    public static class ErrorMessages
    {
        public static String GetString(String errorkey, Object[] errorvalues)
        {
            return errorkey + " / " + errorvalues.Length.ToString();
        }

        public static String GetString(String errorkey)
        {
            return errorkey;
        }
    }
}
