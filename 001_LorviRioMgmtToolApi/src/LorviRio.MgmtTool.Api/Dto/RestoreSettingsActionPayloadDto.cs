namespace LorviRio.MgmtTool.Api.Dto
{
    public class RestoreSettingsActionPayloadDto : PayloadBaseDto
    {
        /// <summary>
        /// The backup to restore, as listed by the backups of its device
        /// </summary>
        public SettingsFileDto SettingsFile { get; set; }

        public override string GetEventLogInfo()
        {
            // Logs the firmware version plus creation time in 24-hour format. No settings file
            // logs an empty string.
            return SettingsFile == null ? "" : $"{SettingsFile.FWVersion} {SettingsFile.Created:yyyy-MM-dd HH:mm:ss}";
        }
    }
}
