/*
 * Reads options through an IOptionsMonitor and writes changes back into one named section of a
 * JSON settings file on disk.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
{
    private readonly IHostEnvironment _environment;
    private readonly IOptionsMonitor<T> _options;
    private readonly string _section;
    private readonly string _file;

    public WritableOptions(
        IHostEnvironment environment,
        IOptionsMonitor<T> options,
		string section,
		string file)
    {
        _environment = environment;
		_options = options;
        _section = section;
        _file = file;
    }

    public T Value => _options.CurrentValue;
    public T Get(string name) => _options.Get(name);

    public void Update(Action<T> applyChanges)
    {
        // Resolves the file path relative to the content root.
        var pPath = _environment.ContentRootFileProvider.GetFileInfo(_file).PhysicalPath;
        var jObject = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(pPath!))!;
        // Edits a copy read from the file's section when that section exists; otherwise it starts
        // from the current value, or from a new T.
        var sectionObject = jObject.TryGetValue(_section, out JToken? section) ?
            JsonConvert.DeserializeObject<T>(section.ToString())! : (Value ?? new T());

        applyChanges(sectionObject);
        // Also applies the changes to the monitor's current instance, so callers reading Value see
        // them in memory.
        applyChanges(_options.CurrentValue);
        // Replaces only this section; all other sections of the file stay as they were read.
        jObject[_section] = JObject.Parse(JsonConvert.SerializeObject(sectionObject));

        // Rewrites the whole file with indented formatting.
        File.WriteAllText(pPath!, JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.Indented));
    }
}
