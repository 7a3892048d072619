/*
 * Builds a tree from slash-separated setting keys and writes it as nested JSON objects. Leaves
 * turn their string values back into JSON booleans or integers where the text round-trips exactly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Models.Unmapped;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// Node of a json settings file: setting keys are paths ("a/b/c") into nested objects
    /// </summary>
    public class SettingsNode
    {
        public SettingsNode(string name, DeviceSettingValue value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public DeviceSettingValue Value { get; set; }

        public List<SettingsNode> Nodes { get; } = new List<SettingsNode>();

        /// <summary>
        /// Walks or creates one child per segment, then sets the value on the last one. For
        /// "a/b/c", the nodes a and b are created with null values and c gets the value. Adding the
        /// same key again overwrites the earlier value.
        /// </summary>
        public void AddNode(string key, DeviceSettingValue value)
        {
            var node = this;
            foreach (var name in key.Split('/'))
            {
                var child = node.Nodes.FirstOrDefault(x => x.Name == name);
                if (child == null)
                {
                    child = new SettingsNode(name, null);
                    node.Nodes.Add(child);
                }

                node = child;
            }

            node.Value = value;
        }

        /// <summary>
        /// Writes the property name first, so the writer must already be inside an object. A node
        /// that has children writes only those children and drops its own value.
        /// </summary>
        public void FillJson(JsonWriter writer)
        {
            writer.WritePropertyName(Name);
            if (Nodes.Count == 0)
            {
                WriteValue(writer, Value?.Value);
                return;
            }

            writer.WriteStartObject();
            Nodes.ForEach(x => x.FillJson(writer));
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parsed json values are plain strings: give booleans ("True"/"False") and integers their json type back
        /// </summary>
        private static void WriteValue(JsonWriter writer, string value)
        {
            // "-5" becomes the number -5, but "007" and "+5" stay strings because the parsed
            // number prints differently. A null value is written as JSON null.
            if (value == "True" || value == "False")
                writer.WriteValue(value == "True");
            else if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) && number.ToString(CultureInfo.InvariantCulture) == value)
                writer.WriteValue(number);
            else
                writer.WriteValue(value);
        }
    }
}
