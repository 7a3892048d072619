/*
 * Holds byte-sized protocol values for RallaRen devices, covering access, presentation, power,
 * admin PIN and messages, log files, country and region, network interfaces, firmware updates and
 * reboot. Many of these enums add alias members that share a numeric value, so Enum.ToString on
 * such a value may return either name, and parsing accepts both names.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

/// <summary>
/// This is not a flags enum, and its members are not in value order: KioskMode 0x03 is declared
/// last, and Apps 0x05 equals User|Viewer bitwise. Compare levels by equality only.
/// </summary>
public enum CBAccessLevel : byte
{
    User = 0x01,
    Admin = 0x02,
    Viewer = 0x04,
    Apps = 0x05,
    KioskMode = 0x03
}
public enum CBRequestAction : byte
{
    Read = 0x01,
    Write = 0x02
}

public enum CBViewerControl : byte
{
    Dongle = 0x00,
    Viewer = 0x01
}

public enum CBAdminPresentingMode : byte
{
    IgnoreA5 = 0x00,
    ExitPresentation = 0x01,
    StartPresentation = 0x02
}

public enum CBPresentingState : byte
{
    Inactive = 0x00,
    Active = 0x01,
    None = Inactive,
    Presenting = Active,
    Started = Active
}

/// <summary>
/// unknown, at 0xFF, sits outside the Off/On pair; Standby and TurnOff are both 0.
/// </summary>
public enum CBPower : byte
{
    Off = 0x00,
    On = 0x01,
    Standby = Off,
    TurnOff = Off,
    unknown = 0xFF
}

public enum CBAdminPinStatus : byte
{
    Hide = 0x00,
    Show = 0x01
}

public enum CBAdminPinRequirement : byte
{
    Optional = 0x00,
    Required = 0x01,
    DEACTIVATED = Optional,
    ACTIVATED = Required
}

public enum CBGenerateLogfileAction : byte
{
    SaveToUSB = 0x00,
    GenerateDownloadLink = 0x01,
    Start = GenerateDownloadLink,
}

/// <summary>
/// Ok and ReadyToRetrieve are distinct values, 0x02 and 0x04, and Ready is an alias of Ok, not of
/// ReadyToRetrieve.
/// </summary>
public enum CBGenerateLogfileStatus : byte
{
    NotInitialized = 0x00,
    Busy = 0x01,
    Ok = 0x02,
    Failed = 0x03,
    Running = Busy,
    Ready = Ok,
    ERROR = Failed,
    ReadyToRetrieve = 0x04,
}
/// <summary>
///     1 = united states
///     2 = canada
///     3 = australia
///     4 = new zealand
///     5 = malaysia
///     6 = austria
///     7 = belgium
///     8 = bulgaria
///     9 = cyprus
///     10 = czech republic
///     11 = germany
///     12 = denmark
///     13 = estonia
///     14 = spain
///     15 = finland
///     16 = france
///     17 = united kingdom
///     18 = greece
///     19 = croatia
///     20 = hungary
///     21 = ireland
///     22 = italy
///     23 = lithuania
///     24 = luxembourg
///     25 = latvia
///     26 = malta
///     27 = netherlands
///     28 = poland
///     29 = portugal
///     30 = romania
///     31 = sweden
///     32 = slovenia
///     33 = slovakia
///     34 = andorra
///     35 = bosnia and herzegowina
///     36 = switzerland
///     37 = liechtenstein
///     38 = monaco
///     39 = montenegro
///     40 = serbia
///     41 = norway
///     42 = japan
///     43 = russia
///     44 = kuwait
///     45 = oman
///     46 = saudi arabia
///     47 = qatar
///     48 = china
///     49 = hong kong
///     50 = singapore
///     51 = india
///     52 = thailand
///     53 = united arab emirates
/// </summary>
public enum CBCountrySelection : byte
{
    /// <summary>
    /// The codes run from 0x01 to 0x35 without gaps, matching the 53 entries listed above. No
    /// member has value 0, so default(CBCountrySelection) is not a country.
    /// </summary>
    US = 0x01,
    CA = 0x02,
    AU = 0x03,
    NZ = 0x04,
    MY = 0x05,
    AT = 0x06,
    BE = 0x07,
    BG = 0x08,
    CY = 0x09,
    CZ = 0x0A,
    DE = 0x0B,
    DK = 0x0C,
    EE = 0x0D,
    ES = 0x0E,
    FI = 0x0F,
    FR = 0x10,
    GB = 0x11,
    GR = 0x12,
    HR = 0x13,
    HU = 0x14,
    IE = 0x15,
    IT = 0x16,
    LT = 0x17,
    LU = 0x18,
    LV = 0x19,
    MT = 0x1A,
    NL = 0x1B,
    PL = 0x1C,
    PT = 0x1D,
    RO = 0x1E,
    SE = 0x1F,
    SI = 0x20,
    SK = 0x21,
    AD = 0x22,
    BA = 0x23,
    CH = 0x24,
    LI = 0x25,
    MC = 0x26,
    ME = 0x27,
    RS = 0x28,
    NO = 0x29,
    JP = 0x2A,
    RU = 0x2B,
    KW = 0x2C,
    OM = 0x2D,
    SA = 0x2E,
    QA = 0x2F,
    CN = 0x30,
    HK = 0x31,
    SG = 0x32,
    IN = 0x33,
    TH = 0x34,
    AE = 0x35
}

public enum CBReqionSelection : byte
{
    /// <summary>
    /// No member has value 0 here either; FCC and CE are aliases of the two regions.
    /// </summary>
    Region1 = 0x01,
    Region2 = 0x02,
    FCC = Region1,
    CE = Region2
}

public enum CBInterfaceType : byte
{
    /// <summary>
    /// Three names are aliases of WLAN, value 2.
    /// </summary>
    LAN1 = 0x00,
    LAN2 = 0x01,
    WLAN = 0x02,
    PrimaryLan = LAN1,
    SecondaryLan = LAN2,
    WLan = WLAN,
    Wlan = WLAN
}

public enum CBLANStatus : byte
{
    Disconnected = 0x00,
    Connected = 0x01,
    Scanning = 0x02,
    Authenticating = 0x03,
    Failed = 0x04,
    NoLink = Disconnected
}

public enum CBPowerDownMode : byte
{
    /// <summary>
    /// Standby is 0 here but 1 in CBPowerOffMode, so values must not be cast from one of these
    /// enums to the other.
    /// </summary>
    Standby = 0,
    Shutdown = 1,
    PowerSaving = 2,
    Automatic = PowerSaving,
    FullPowerDown = PowerSaving,
    unknown = 0xFF
}

public enum CBPowerOffMode : byte
{
    NewPresentation = 0,
    Standby = 1,
    ScreenOff = 2,
    Screensaver = 3,
    Quiet = Standby
}

public enum CBHdmiAutoOff : byte
{
    /// <summary>
    /// Unsupported is 0xFF, outside the No/Yes pair.
    /// </summary>
    No = 0,
    Yes = 1,
    CBHdmiAutoOff_off = No,
    CBHdmiAutoOff_on = Yes,
    Unsupported = 0xFF
}

/// <summary>
/// This enum is int-backed, unlike the byte enums around it; the upper-case names are aliases of
/// Stop and Start.
/// </summary>
public enum CBAdminMessageAction : int
{
    Stop = 0,
    Start = 1,
    CB_ADMIN_MSG_ACTION_OFF = Stop,
    CB_ADMIN_MSG_ACTION_ON = Start
}
public enum CBAdminMessageType : int
{
    Url = 0,
    Template = 1,
    CB_ADMIN_MSG_TYPE_PIP = Url,
    CB_ADMIN_MSG_TYPE_LINE_1 = Template,
    CustomContent = Template
}

public enum CBAdminMessageState : byte
{
    Stopped = 0,
    Started = 1,
    Off = Stopped,
    Active = Started,
    /// <summary>
    /// None is 255, outside Stopped and Started.
    /// </summary>
    None = 255
}

public enum CBFWUpdateState : byte
{
    /// <summary>
    /// Uploading is 1 here but 4 in CBRaucFWUpdateState, and Finished is 3 here but 2 there, so the
    /// two update enums do not share values.
    /// </summary>
    Idle = 0,
    Uploading = 1,
    Updating = 2,
    Finished = 3,
    Failed = 4,
    Verify = 5,
    Undefined = Idle,
    Programming = Updating,
    FirmwareUpdated = Finished,
    ValidationFailed = Failed
}

public enum CBFWSourceStatus : byte
{
    /// <summary>
    /// Uses the same values as CBRaucFWSourceStatus.
    /// </summary>
    NotFound = 0,
    Found = 1,
    Busy = 2
}
public enum CBRaucFWUpdateState : byte
{
    Idle = 0,
    Updating = 1,
    Finished = 2,
    Failed = 3,
    Uploading = 4,
    UpdatingSubComponents = 5,
    Programming = Updating,
    Installing = UpdatingSubComponents,
    Succeeded = Finished,
    Exception = Failed
}

public enum CBRaucFWSourceStatus : byte
{
    NotFound = 0,
    Found = 1,
    Busy = 2
}

public enum CBFWWebUpdateState : byte
{
    Idle = 0,
    Failed = 1,
    NoConnection = 2,
    Checking = 3,
    UpToDate = 4,
    OutOfDate = 5,
    Downloading = 6,
    Updating = 7,
    UPDFW_WEBSTATE_FAILED = Failed,
    UPDFW_WEBSTATE_PROGRESS_DOWNLOAD = Downloading,
    /// <summary>
    /// This verify progress alias maps to Updating, value 7.
    /// </summary>
    UPDFW_WEBSTATE_PROGRESS_VERIFY = Updating
}

public enum CBRebootAction : byte
{
    Delayed = 0,
    Immediate = 1,
    /// <summary>
    /// Boot is an alias of Immediate, value 1.
    /// </summary>
    Boot = Immediate
}
