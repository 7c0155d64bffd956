/*
 * Turns a URI's query string into a string dictionary. Parameters are split on '&' or ';' and then
 * on '=', and keys and values are percent-unescaped; '+' is not turned into a space. Repeated keys
 * are merged with commas, so "?a=1&a=2" gives a = "1,2".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelroTra
{
    public static class UriHelper
    {
        /// <summary>
        /// Decode the URI query into a dictionary
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static Dictionary<string, string> DecodeQueryParameters(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            // An empty query yields an empty dictionary rather than reaching the split logic.
            if (uri.Query.Length == 0)
                return new Dictionary<string, string>();
            string query = uri.Query.TrimStart('?');
            // Empty pieces are dropped at both split levels. "b=x=y" rejoins its tail as "x=y",
            // while "b==c" loses one '=' and becomes "c". A bare "b" or "b=" maps to "". "=x" has
            // its only piece taken as the key x, with an empty value.
            return query
                                .Split(new[] { '&', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(parameter => parameter.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries))
                                .GroupBy(parts => Uri.UnescapeDataString(parts[0]),
                                         parts => Uri.UnescapeDataString(parts.Length > 2 ? string.Join("=", parts, 1, parts.Length - 1) : (parts.Length > 1 ? parts[1] : "")))
                                .ToDictionary(grouping => grouping.Key,
                                              grouping => string.Join(",", grouping)
                                              );
        }
    }
}
