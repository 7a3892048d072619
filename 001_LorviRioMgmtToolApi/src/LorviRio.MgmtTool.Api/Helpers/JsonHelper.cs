/*
 * Flattens a JSON token tree into a dictionary that maps property paths, joined with the separator
 * (default "/"), to leaf values, recursing through objects, properties and arrays. Array items and
 * repeated paths share one key, with their values joined by "|". For example,
 * {"a":{"b":1,"c":[2,3]}} yields a/b=1 and a/c=2|3. The returned bool is false for a leaf and true
 * for a container.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class JsonHelper
    {
        public static bool ParseJson(JToken token, Dictionary<string, string> nodes, string separator= "/", string parentLocation = "")
        {
            if (token.HasValues)
            {
                foreach (JToken child in token.Children())
                {
                    if (token.Type == JTokenType.Property)
                    {
                        //skip the json root
                        if (parentLocation == "")
                        {
                            parentLocation = ((JProperty)token).Name;
                        }
                        else
                        {
                            parentLocation = parentLocation + separator + ((JProperty)token).Name;
                        }
                    }
                    ParseJson(child, nodes, separator, parentLocation);
                }
            }
            else
            {
                // An empty object or array has no values either, so it lands here and is stored as
                // its JSON text.
                if (nodes.ContainsKey(parentLocation))
                {
                    nodes[parentLocation] += "|" + token.ToString();
                }
                else
                {
                    nodes.Add(parentLocation, token.ToString());
                }
                return false;
            }
            return true;
        }
    }
}
