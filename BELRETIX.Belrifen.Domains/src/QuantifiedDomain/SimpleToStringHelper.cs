/*
 * Static helpers that join array items or dictionary entries into one delimited string.
 */
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class SimpleToStringHelper
    {
        public static string ArrayToStr<T>(T[] list, string delim)
        {
            string str = "";
            for (int i = 0; i < list.Length; i++)
                str += (i == 0 ? "" : delim) + list[i].ToString();
            return str;
        }

        /// <summary>
        /// A null dictionary gives null; entries appear as key, keyValDelim, value, separated by
        /// fieldDelim, in the dictionary's enumeration order.
        /// </summary>
        public static string DictionaryToStr<K,V>(Dictionary<K,V> dict, string keyValDelim, string fieldDelim)
        {
            string str = "";
            if (dict == null)
                return null;
            foreach (K key in dict.Keys)
            {
                str += (str == "" ? "" : fieldDelim) + key + keyValDelim + dict[key];
            }
            return str;
        }
    }
}
