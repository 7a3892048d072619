/*
 * Asynchronously returns a FeaturePackResponseDto for one device id.
 */
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IFeaturePackService {
    Task<FeaturePackResponseDto> TryGetFeaturePackInfoAsync(string deviceId);
}
