/*
 * Moves the firmware config URL forward in appsettings.json. The job reads the file from the data
 * path, deserializes it into AppSettings and copies UpdatedConfigXmlURL over ConfigXmlURL. It then
 * writes the file back indented and updates the in-memory options object to the same URL. Any
 * failure is logged and rethrown.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public class UpdateConfigXmlUrl : OneTimeJob
    {
        /// <summary>
        /// This is the object taken from IOptions.Value. DoWork overwrites its ConfigXmlURL after
        /// the file has been saved.
        /// </summary>
        private readonly FirmwareManagementConfig _firmwareManagementConfig;

        public UpdateConfigXmlUrl(ILogger<OneTimeJob> logger, 
            IOptions<FirmwareManagementConfig> firmwareManagementConfigOptions) : base(logger)
        {
            _firmwareManagementConfig = firmwareManagementConfigOptions.Value;
        }

        public override Guid JobId => Guid.Parse("caa5a69b-5d5f-49e0-a6b0-2c2a575de852");

        public override DateTime DateOfCoding => new DateTime(2020, 5, 18, 11, 20, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            try
            {
                var jsonFilePath = Path.Combine(EnvironmentHelper.DataPath, "appsettings.json");
                // A missing file stops the job before anything is read or written.
                if (!File.Exists(jsonFilePath))
                {
                    throw new Exception($"appsettings.json not found in <{EnvironmentHelper.DataPath}>)");
                }

                var fileContent = File.ReadAllText(jsonFilePath);
                var appSettings = JsonConvert.DeserializeObject<AppSettings>(fileContent);

                if (appSettings == null)
                {
                    throw new Exception($"Couldn't deserialize appsettings.json found in <{EnvironmentHelper.DataPath}>)");
                }

                // When the section is absent, it is filled with defaults and no URL copy happens.
                // The defaults are still written to the file and to the in-memory config.
                if (appSettings.FirmwareManagement == null)
                {
                    appSettings.FirmwareManagement = new FirmwareManagementConfig();
                    _logger.LogWarning("FirmwareManagement node not set in " +
                                       "appsettings.json. Initialized it with default values.");
                }
                else
                {
                    appSettings.FirmwareManagement.ConfigXmlURL =
                        appSettings.FirmwareManagement.UpdatedConfigXmlURL;
                }
                
                // The whole AppSettings object is serialized, so any JSON members that AppSettings
                // does not model are left out of the rewritten file.
                File.WriteAllText(jsonFilePath, JsonConvert.SerializeObject(appSettings, Formatting.Indented));
                // This runs only after a successful write, so the in-memory URL never gets ahead
                // of the file.
                _firmwareManagementConfig.ConfigXmlURL = appSettings.FirmwareManagement.ConfigXmlURL;
            }
            catch (Exception err)
            {
                _logger.LogError(err, "Failed to migrate FirmwareManagement.ConfigXmlUrl");
                // Rethrowing keeps the original stack trace and lets the caller see that the job
                // failed.
                throw;
            }
        }
    }
}
