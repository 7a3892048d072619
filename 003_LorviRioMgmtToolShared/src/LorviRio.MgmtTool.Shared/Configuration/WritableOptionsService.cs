/*
 * Defines an options snapshot that can also be updated. WritableOptions implements Update by
 * rewriting its section of the file.
 */
using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviRio.MgmtTool.Shared.Configuration;

public interface IWritableOptions<out T> : IOptionsSnapshot<T> where T : class, new()
{
    void Update(Action<T> applyChanges);
}
