using LorviRio.MgmtTool.Api.Services;
namespace LorviRio.MgmtTool.Api.Interfaces;

/// <summary>
/// Just a trigger service to construct and populate device type / device model tables at application startup
/// </summary>
public interface IStaticInfoRetriever {
    /// <summary>
    /// Call at startup so the device type and model tables exist before lookups.
    /// </summary>
    void Init();
}
