/*
 * Defines the device CSV columns in the order they are mapped. Most columns are read straight from
 * Device, while device type, tenant, tags and connection state are computed from related objects.
 */
using CsvHelper.Configuration;
using LorviRio.MgmtTool.Dal.Models;
using CsvHelper;

namespace LorviRio.MgmtTool.Api.Mappings.Csv;

/// <summary>
/// Columns of the device export (csv)
/// </summary>
public sealed class DeviceMapping : ClassMap<Device>
{
    public DeviceMapping()
    {
        Map(d => d.SerialNumber).Name("SerialNumber");
        Map(d => d.Description).Name("Name");
        // A device without a device type gets an empty cell instead of an error.
        Map(d => d.DeviceType).Name("DeviceType").Convert((ConvertToStringArgs<Device> a) => a.Value.DeviceType?.DisplayName ?? string.Empty);
        Map(d => d.FWVersion).Name("Version");
        Map(d => d.BuildNumber).Name("BuildNumber");
        Map(d => d.IpAddress).Name("IpAddress");
        Map(d => d.Mac1).Name("Mac1");
        Map(d => d.Mac2).Name("Mac2");
        Map(d => d.MacWlan).Name("MacWlan");
        Map(d => d.DeviceMeta).Name("Tenant").Convert((ConvertToStringArgs<Device> a) => a.Value.DeviceMeta?.Tenant?.Name ?? string.Empty);
        // Passing false creates a second map for DeviceMeta rather than reusing the Tenant map.
        // Tags whose Tag is null are skipped, so tags A and B give "A,B".
        Map(d => d.DeviceMeta, false).Name("Tags").Convert(a => string.Join(",", a.Value.DeviceMeta?.DeviceMetaTags?.Where(t => t.Tag != null).Select(t => t.Tag.Name) ?? []));
        // Any state other than Online is written as Offline.
        Map(d => d.CurrentStates).Name("ConnectionState").Convert((ConvertToStringArgs<Device> a) => a.Value.CurrentStates.ConnectionState == Dal.Enums.ConnectionState.Online ? "Online" : "Offline");
        Map(d => d.Content).Name("Description");
    }
}
