/*
 * Numeric result codes for API responses. Each six-digit value starts with the HTTP-style status
 * class named in the section comment above it, and the last three digits number the case within
 * that class. For example, 404003 divided by 1000 gives 404. None is the zero default, so a code
 * left unset reads as None rather than OK.
 */
namespace LorviRio.MgmtTool.Api.Enums
{
    public enum ApiResponseCode
    {
        None = 0,

        // Success
        OK = 200000, // OK => 200

        // 400 - Request Errors (General)
        DeviceNotReachable = 400000,
        DeviceAlreadyExists = 400001,
        TagAlreadyExists = 400002,
        TenantAlreadyExists = 400003,
        OwnTenantDeletionImpossible = 400004,
        InvalidFirmwareFile = 400005,
        FWGroupDoesNotMatch = 400006,
        DeviceModelUnknown = 400007,
        FWCurrentlyInUse = 400008,
        SettingsParsingFailed = 400009,
        InvalidSettingsTemplateFile = 400010,
        UpdateFailed = 400011,
        DownloadFailed = 400012,
        MacAddressAlreadyExists = 400013,
        TenantInUse = 400014,
        EmptyFile = 400015,
        TenantUnknown = 400016,
        TemplateRequired = 400017,
        RegistrationWithDifferentTenantExists = 400018,
        RegistrationWithDifferentTagsExists = 400019,
        HttpsCertificateInvalid = 400020,
        HttpsCertificateMissing = 400021,
        TableFilterInUse = 400022,
        RoleAlreadyExists = 400023,
        RoleInUse = 400024,
        SameTaskAlreadyStarted = 400025,
        UserActionOnlyForLocalUsers = 400026,

        // 401 - Special Logins
        AdminPasswordInvalid = 401000,
        AdminPasswordNotProvided = 401001,
        SingleUserAccessIsActive = 401010,
        EthernetModeIsOff = 401020,
        CommunicationFailed = 401030,
        ConnectionFailed = 401040,

        // 403 - Request Forbidden
        DeviceNotVisible = 403000,

        // 404 - General Not Found
        DeviceNotExists = 404000,
        TagNotExists = 404001,
        FWNotFound = 404002,
        TemplateNotFound = 404003,
        TemplateAlreadyExists = 404004,
        TemplateUsedInScheduledTask = 404005,
        FileNotFound = 404006,

        // 409 - Conflict 
        RaceConditionProblem = 409000,

        // 500 - Server-side action state
        ActionCompleted = 500000,
        ActionFailed = 500001,
        DevicesBusy = 500002,
        UnexpectedError = 500005,
        Unauthorized = 500006,
        DeepPowerDownModeActive = 500007,
        TokenExpired = 500008,
        UserUnknown = 500009,
        EmailSendError = 500010,
        EmailInUse = 500011,
        DiskFullError = 500012,
        UserAlreadyExists = 500013,
        PersistenceError = 500014,
        EmailSettingRequired = 500015,
        EmailSettingInvalid = 500016,
        ConcurrentUpdateFailed = 500017,
        AADRoleMismatch = 500018,
        UserProvisioningSettingsInvalid = 500019,
        TimeoutError = 500020,
        FwDownloadTimeout = 500021,
        FwPushTimeout = 500022,
        FwUpdatingTimeout = 500023,
        FwDownloadFailed = 500024
    }
}
