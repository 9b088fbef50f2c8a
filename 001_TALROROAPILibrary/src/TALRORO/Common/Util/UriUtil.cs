using System;

namespace TALRORO.Common.Util
{
    public class UriUtil
    {
        /// <summary>
        /// Escapes a value for a query string; null is sent as an empty value.
        /// </summary>
        public static string EscapeDataString(string value)
        {
            return string.IsNullOrEmpty(value) ? "" : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Escapes each value, so the result can be handed to string.Format as its arguments.
        /// </summary>
        public static object[] EscapeDataString(params object[] values)
        {
            object[] escaped = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                escaped[i] = EscapeDataString(values[i] == null ? null : values[i].ToString());
            }
            return escaped;
        }
    }
}
