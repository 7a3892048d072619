namespace LorviRio.MgmtTool.Dal.Constants;

/// <summary>
/// Device types are plain strings, so matching depends on the exact value, not the constant name.
/// Changing a value changes what matches.
/// </summary>
public static class DeviceTypes
{
    public const string VZ3 = "VZ3";
    public const string VZ8 = "VZ8";// VZ-8
    public const string VZ8L = "VZ8L";// VZ-8L
    /// <summary>
    /// The suffixes _2, _3 and _4 mark variants of one model, as the trailing comments show.
    /// </summary>
    public const string VZ8_2 = "VZ8_2"; // VZ-8 2.HDMI
    public const string VZ8L_2 = "VZ8L_2"; // VZ-8L 2.HDMI
    public const string VZ8P_3 = "VZ8P_3"; // VZ-8P 3.VGA
    public const string VZ8L_3 = "VZ8L_3"; // VZ-8L 3.VGA
    public const string VZ8P_4 = "VZ8P_4"; // VZ-8P 4.WUXGA
    public const string VZ8L_4 = "VZ8L_4"; // VZ-8L 4.WUXGA
    public const string VZ9 = "VZ9"; // VZ-9
    public const string VZ9P = "VZ9P"; // VZ-9P
    public const string VZ9P_3 = "VZ9P_3"; // VZ-9P 3.HDMI
    public const string VZ9_4L = "VZ9_4L";// VZ-9L 4.WUXGA
    public const string VZ9_4F = "VZ9_4F";// VZ-9F 4.WUXGA

    public const string VZ3_NEO = "VZ3_NEO"; // VZ-3NEO
    public const string VZ8_NEO = "VZ8_NEO"; // VZ-8NEO
    public const string VCAM = "VCAM"; // V-CAM
    public const string VZ8_NEOP = "VZ8_NEOP"; // VZ-8NEOP
    public const string VZ8_UHD = "VZ8_UHD"; // VZ-8.UHD
    public const string VZ17 = "VZ17"; // VZ-17HD
    public const string VZ37 = "VZ37"; // VZ-37HD
    public const string VZ47 = "VZ47"; // VZ-47HD
    public const string VZ27 = "VZ27"; // VZ-27HD
    public const string VZ27P = "VZ27P"; // VZ-27HDP
    public const string VZ27P_2 = "VZ27P_2"; // VZ-27HDP:HDMI1/SDI
    public const string VZ57 = "VZ57"; // VZ-57HD
    public const string VZ57P = "VZ57P"; // VZ-57HDP
    public const string VZP18 = "VZP18"; // VZ-P18:HDMI1/SDI
    public const string VZP38 = "VZP38"; // VZ-P38:HDMI1/SDI

    public const string VZC6 = "VZC6"; // VZ-C6
    public const string VZC10 = "VZC10"; // VZ-C10:HDMI1/SDI
    public const string VZC11 = "VZC11"; // VZ-C11:HDMI1/SDI
    public const string VZC12 = "VZC12"; // VZ-C12:FHD/HD
    public const string VZC12_2 = "VZC12_2"; // VZ-C12:HDMI1/SDI
    public const string VZC12_3 = "VZC12_3"; // VZ-12:HDMI1/SDI
    public const string VZC30 = "VZC30"; // VZ-C30:FHD
    public const string VZC32 = "VZC32"; // VZ-C32:HDMI1/SDI
    public const string VZC32_3 = "VZC32_3"; // VZ-C32:HDMI1/SDI
    public const string EYE12 = "EYE12"; // EYE-12:HDMI1/SDI
    public const string EYE14 = "EYE14"; // EYE-14:HDMI1/SDI
    public const string VZC3D = "VZC3D"; // VZ-C3D

    public const string CB1 = "CB1"; // CB-1
    public const string CBC = "CBC"; // CB-C
    public const string CBP = "CBP"; // CB-P
    public const string CPP = "CPP"; // CP-P
    public const string CCP = "CCP"; // CC-P
    public const string CPR = "CPR"; // CP-R
    public const string CBR = "CBR"; // CB-R

    public const string VZ8_NEO_UHD = "VZ8_NEO_UHD";
    public const string VZ3_NEO_UHD = "VZ3_NEO_UHD";// VZ-3NEO.UHD

    public const string FB4 = "FB4"; // FB-4
    public const string FB3 = "FB3"; // FB-3
    public const string FB2 = "FB2"; // FB-2
    public const string VGA2USB = "VGA2USB"; // VGA2USB
    public const string VSOLUTION_CONNECT = "VSOLUTION_CONNECT"; // Virtual VSolution Connect device for connecting remote LorviRio devices over the internet
    public const string CPM = "CPM"; // Cynap Pure Receiver: Mini PC
    public const string CVB = "CVB"; // CVB: Cynap Box

    /// <summary>
    /// Unlike the others, this value contains a hyphen and a dot and differs from its name. Compare
    /// against the constant, never against "VZ2_UHD".
    /// </summary>
    public const string VZ2_UHD = "VZ-2.UHD";

    public const string UNKNOWN = "UNKNOWN";

}
