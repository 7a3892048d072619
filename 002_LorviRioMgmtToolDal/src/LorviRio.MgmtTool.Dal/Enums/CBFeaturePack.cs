namespace LorviRio.MgmtTool.Dal.Enums;

[Flags]
public enum CBFeaturePack
{
    None        = 0b0000_0000,
    Webcasting  = 0b0000_0001,
    Capture     = 0b0000_0010,
    Demo        = 0b0000_0100,
    Microsoft365= 0b0000_1000,
    vMatrix     = 0b0001_0000,    
    vMeeting    = 0b0010_0000,
    CynapPureReceiver = 0b1000_0000,

    /// <summary>
    /// Internal value used for situations where ALL features are required
    /// </summary>
    ALL         = 0b1111_1111,
    /// <summary>
    /// FullFeaturedPack equals ALL (255), which also sets the unnamed bit 0b0100_0000; all named
    /// packs together give 191.
    /// </summary>
    FullFeaturedPack = ALL
}
