using ArcGIS.Core.Data;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    public class Helper_Uni
    {
        private Global m_Global { get; set; }

        private Messages m_Messages { get; set; }

        private readonly string m_ModuleName = "Helper_Uni";

        public Helper_Uni(Global global, Messages messages)
        {
            m_Global = global;
            m_Messages = messages;
        }

        /// <summary>
        /// Convert.ToInt64 on an object uses the current culture for strings. A null object
        /// converts to 0, so null gives true, and "3.7" gives false.
        /// </summary>
        public async Task<bool> IsInt64Async(object val)
        {
            try
            {
                try
                {
                    long longVal = Convert.ToInt64(val);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsInt64Async");
                return false;
            }
        }

        /// <summary>
        /// Only an empty or whitespace string gives true directly. A null argument throws at Trim,
        /// is reported, and gives false.
        /// </summary>
        public async Task<bool> IsStringNullOrEmptyOrInt64Async(string strVal)
        {
            try
            {
                strVal = strVal.Trim();
                if (String.IsNullOrEmpty(strVal)) { return true; }

                bool isInteger = await IsInt64Async(strVal);
                return isInteger;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsStringNullOrEmptyOrInt64Async");
                return false;
            }
        }

        /// <summary>
        /// As IsInt64Async but for unsigned values, so "-1" fails the conversion and gives false.
        /// </summary>
        public async Task<bool> IsUInt64Async(object val)
        {
            try
            {
                try
                {
                    ulong longVal = Convert.ToUInt64(val);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsUInt64Async");
                return false;
            }
        }

        /// <summary>
        /// Same trim and empty rules as the signed variant, but the test is for unsigned 64-bit
        /// values.
        /// </summary>
        public async Task<bool> IsStringNullOrEmptyOrUInt64Async(string strVal)
        {
            try
            {
                strVal = strVal.Trim();
                if (String.IsNullOrEmpty(strVal)) { return true; }

                bool isInteger = await IsUInt64Async(strVal);
                return isInteger;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsStringNullOrEmptyOrUInt64Async");
                return false;
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" is accepted and "1,5" is rejected unless it has
        /// been normalised first.
        /// </summary>
        public async Task<bool> IsDoubleInvariantAsync(object val)
        {
            try
            {
                try
                {
                    double doubleVal = Convert.ToDouble(val, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsDoubleInvariantAsync");
                return false;
            }
        }

        /// <summary>
        /// Normalises first, so "1.234,5" is tested as "1234.5". A null argument makes the
        /// normaliser report and return null, which then counts as empty and gives true.
        /// </summary>
        public async Task<bool> IsStringNullOrEmptyOrDoubleInvariantAsync(string strVal)
        {
            try
            {
                // After this step an input of only whitespace has become "", which is accepted
                // below.
                strVal = await StringDoubleInvariantAsync(strVal);
                if (String.IsNullOrEmpty(strVal)) { return true; }

                bool isDouble = await IsDoubleInvariantAsync(strVal);
                return isDouble;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsStringNullOrEmptyOrDoubleInvariantAsync");
                return false;
            }
        }
        /// <summary>
        /// Returns 0 after a reported error for text that cannot be converted. Callers therefore
        /// see the same value for "0" and for bad input.
        /// </summary>
        public async Task<double> ConvertToDoubleInvariantAsync(object oVal)
        {
            try
            {
                double retVal = Convert.ToDouble(oVal, CultureInfo.InvariantCulture);
                return retVal;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "ConvertToDoubleInvariantAsync");
                return 0;
            }
        }
        /// <summary>
        /// Empty or whitespace gives 0 with no message; text that cannot be converted gives 0 after
        /// a reported error.
        /// </summary>
        public async Task<long> StringToInt64Async(string strVal)
        {
            try
            {
                strVal = strVal.Trim();
                if (String.IsNullOrEmpty(strVal)) { return 0; }

                long intVal = Convert.ToInt64(strVal);
                return intVal;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "StringToInt64Async");
                return 0;
            }
        }
        /// <summary>
        /// Same rules as StringToInt64Async, and a negative number is rejected with a report and 0.
        /// </summary>
        public async Task<UInt64> StringToUInt64Async(string strVal)
        {
            try
            {
                strVal = strVal.Trim();
                if (String.IsNullOrEmpty(strVal)) { return 0; }

                UInt64 intVal = Convert.ToUInt64(strVal);
                return intVal;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "StringToUInt64Async");
                return 0;
            }
        }

        /// <summary>
        /// Formats with the invariant culture, so 1234.5 becomes "1234.5" whatever the user's
        /// locale is.
        /// </summary>
        public async Task<string> DoubleToStringInvariantAsync(double dVal)
        {
            try
            {
                string strOut = dVal.ToString(CultureInfo.InvariantCulture);
                return strOut;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "DoubleToStringInvariantAsync");
                return "";
            }
        }
        /// <summary>
        /// null and DBNull, as read from a database row, give "" instead of "0". Other values are
        /// converted with invariant rules and then formatted.
        /// </summary>
        public async Task<string> DoubleToStringInvariantAsync(object oVal)
        {
            try
            {
                if (oVal == null || oVal == DBNull.Value) { return ""; }

                double dVal = await ConvertToDoubleInvariantAsync(oVal);
                string strOut = await DoubleToStringInvariantAsync(dVal);
                return strOut;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "DoubleToStringInvariantAsync");
                return "";
            }
        }

        /// <summary>
        /// Turns text with mixed separators into invariant decimal form: the last separator becomes
        /// the decimal point and the earlier ones are dropped. Null input is reported and returned
        /// unchanged.
        /// </summary>
        private async Task<string> StringDoubleInvariantAsync(string strVal)
        {
            try
            {
                strVal = strVal.Trim();
                if (String.IsNullOrEmpty(strVal)) { return ""; }

                // Commas and dots are treated alike from here on, so both European and English
                // grouping are handled.
                string strOut = strVal.Replace(",", ".");
                // Without any separator the text is returned as it is, for example "42".
                int ptIndex = strOut.LastIndexOf(".");
                if (ptIndex < 0) { return strOut; }

                // Everything before the last separator is the integer part. For "1.234.5" (from
                // "1.234,5") it is "1.234", which loses its dots and becomes "1234".
                string strInt = strOut.Substring(0, ptIndex);
                int iIndex = strInt.IndexOf('.');
                while (iIndex >= 0)
                {
                    strInt = strInt.Remove(iIndex, 1);
                    iIndex = strInt.IndexOf('.');
                }
                // The remainder keeps its leading dot, giving "1234" + ".5" = "1234.5". Note that
                // "1,234,567" becomes "1234.567", because the last separator always counts as the
                // decimal point.
                strOut = strInt + strOut.Substring(ptIndex);
                return strOut;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "StringDoubleInvariantAsync");
                return strVal;
            }
        }
        /// <summary>
        /// Empty or whitespace gives 0 silently. A null argument throws at Trim here and is
        /// reported with a result of 0.
        /// </summary>
        public async Task<double> StringToDoubleInvariantAsync(string strVal)
        {
            try
            {
                strVal = await StringDoubleInvariantAsync(strVal.Trim());
                if (String.IsNullOrEmpty(strVal)) { return 0; }

                try
                {
                    // ConvertToDoubleInvariantAsync catches its own errors, so bad text arrives
                    // here as 0 with a message already shown.
                    double dVal = await ConvertToDoubleInvariantAsync(strVal);
                    return dVal;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "StringToDoubleInvariantAsync");
                return 0;
            }
        }
    }
}
