/*
 * Wraps a successful response's status code and parsed JSON body, and reads a list of objects and
 * a count from it. Items accepts either a bare JSON array or an object holding an "items" array,
 * and keeps only object entries. Total prefers the body's "total" field and otherwise counts
 * Items.
 */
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

        public IReadOnlyList<JObject> Items
        {
            get
            {
                var array = Body as JArray;
                if (array == null)
                    array = (Body as JObject)?["items"] as JArray;

                if (array == null)
                    return new JObject[0];

                var result = new List<JObject>();
                foreach (var item in array)
                {
                    if (item is JObject obj)
                        result.Add(obj);
                }

                return result;
            }
        }

        public int Total
        {
            get
            {
                var total = (Body as JObject)?["total"];
                // A missing or null "total" falls back to Items.Count, so a bare array of 3
                // objects reports 3.
                return total == null || total.Type == JTokenType.Null ? Items.Count : total.Value<int>();
            }
        }
    }
}
