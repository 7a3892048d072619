/*
 * Firmware file records: it lists them by firmware type, model or file name, and adds one from a
 * temporary path with its original name. It also removes records by name and finds compatible
 * device types. Version-change subscribers register and unregister by name. It extends
 * ITriggeredService and has an asynchronous Init.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IFWFileService : ITriggeredService {
    Task Init();

    List<FWFile> GetVersions(int fwType);
    List<FWFile> GetVersions(string model);

    List<FWFile> GetAll();

    FWFile GetByFileName(string fileName);

    FWFile RemoveByFileName(string fileName);
    bool UpdateVersionInfos(Device device);
    FWFile AddNewFWFile(string tempPath, string origFileName);

    void UnsubscribeRecentVersionChanges(string subscriberName);

    void SubscribeRecentVersionChanges(string subscriberName, Action<IEnumerable<VersionChangedModel>> callback, Action onCompleted = default);

    List<DeviceType> GetCompatibleDeviceTypes(FWFile fWFile);

    /// <summary>
    /// Compares a current firmware version against the latest and returns a VersionActuality.
    /// </summary>
    VersionActuality GetVersionActuality(FirmwareVersion currentVersion, FirmwareVersion latestVersion);
}
