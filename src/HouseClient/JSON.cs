/*
 * JSON text to Hashtable, ArrayList and plain values, through the framework's JavaScriptSerializer;
 * null for text that is empty or not JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Openlab.Common
{
    public static class JSON
    {
        public static object JsonDecode(string json)
        {
            try
            {
                // DeserializeObject yields dictionaries for objects and object[] for arrays, and
                // Convert rebuilds them as Hashtable and ArrayList.
                return Convert(new JavaScriptSerializer().DeserializeObject(json));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Recurses depth first: {"a":[1,{"b":2}]} becomes a Hashtable whose "a" is an ArrayList
        /// holding 1 and a Hashtable with "b" set to 2.
        /// </summary>
        private static object Convert(object value)
        {
            IDictionary<string, object> map = value as IDictionary<string, object>;
            if (map != null)
            {
                Hashtable table = new Hashtable();
                foreach (KeyValuePair<string, object> item in map)
                {
                    // A Hashtable keeps no key order, so walking the result may not follow the
                    // text.
                    table[item.Key] = Convert(item.Value);
                }
                return table;
            }
            object[] array = value as object[];
            if (array != null)
            {
                ArrayList list = new ArrayList();
                foreach (object item in array)
                {
                    list.Add(Convert(item));
                }
                return list;
            }
            // Strings, numbers, bools and null are returned as the serializer made them.
            return value;
        }
    }
}
