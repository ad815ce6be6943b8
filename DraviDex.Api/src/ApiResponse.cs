/*
 * Wraps a parsed JSON response body and extracts list results from it, accepting either a bare
 * array or an object with an items array.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class ApiResponse
    {
        public ApiResponse(int statusCode, JToken body)
        {
            StatusCode = statusCode;
            Body = body ?? new JObject();
        }

        public int StatusCode { get; }
        public JToken Body { get; }

        /// <summary>
        /// Builds a new list on every access and skips entries that are not objects; any other body
        /// shape yields an empty list.
        /// </summary>
        public IReadOnlyList<JObject> Items
        {
            get
            {
                var array = Body as JArray ?? (Body as JObject)?["items"] as JArray;
                var items = new List<JObject>();
                if (array != null)
                {
                    foreach (var item in array)
                    {
                        if (item is JObject obj) items.Add(obj);
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Uses the total field when it is present and not null, otherwise the count of Items. A
        /// total of 0 is returned as 0.
        /// </summary>
        public int Total
        {
            get
            {
                var total = (Body as JObject)?["total"];
                return total != null && total.Type != JTokenType.Null ? total.Value<int>() : Items.Count;
            }
        }
    }
}
