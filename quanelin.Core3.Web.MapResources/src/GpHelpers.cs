using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    class GpHelpers
    {
        public static string[] GetFunctionArguments(string formatstring)
        {
            // The argument text runs from just after the first "(" to just before the last
            // character, which GetFunction has already required to be ")".
            int openBracket = formatstring.IndexOf('(', 0)+1;
            int length = formatstring.Length - openBracket - 1; 
            string strParams = formatstring.Substring(openBracket, length);
            List<string> strList = new List<string>();
            for(int i=0; i<strParams.Length; i++)
            {
                string arg = string.Empty;
                // A quoted argument runs to the next quote, so it may hold commas, e.g. the
                // separator ','. The i++ after it steps past the closing quote, and the loop's i++
                // past the comma that follows.
                if (strParams[i] == '\'')
                {
                    i++;
                    while (i < strParams.Length - 1 && strParams[i] != '\'')
                    {
                        arg += strParams[i].ToString();
                        i++;
                    }
                    i++;
                }
                else
                {
                    // An unquoted argument ends at a comma or ")"; the comma itself is skipped by
                    // the loop increment.
                    while (i < strParams.Length && strParams[i] != ',' && strParams[i] != ')')
                    {
                        arg += strParams[i].ToString();
                        i++;
                    }
                }
                strList.Add(arg);
            }
            
            return strList.ToArray();
        }
    }
}
