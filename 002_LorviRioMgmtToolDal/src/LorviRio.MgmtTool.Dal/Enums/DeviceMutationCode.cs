/*
 * Bit flags naming kinds of device change, with masks splitting stored changes (add, update,
 * delete) from in-memory state changes; the aliases reuse existing bits, so they compare equal to
 * them.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Enums;

[Flags]
public enum DeviceMutationCode : uint {
    None = 0u,

    Add = 1u << 0,
    Update = 1u << 1,
    UpdatedTransientProperty = 1u << 3,
    Deleted = 1u << 4,
    CurrentAction = 1u << 5,
    ConnectionState = 1u << 6,
    OperatingState = 1u << 7,
    NowRespondingState = 1u << 8,
    InternalOnly = 1u << 9,

    InMemoryMask = UpdatedTransientProperty | CurrentAction | ConnectionState | OperatingState | NowRespondingState | InternalOnly,
    /// <summary>
    /// InMemoryMask without InternalOnly, so internal-only changes stay out of the event masks.
    /// </summary>
    InMemoryEventMask = UpdatedTransientProperty | CurrentAction | ConnectionState | OperatingState | NowRespondingState,

    PersistentMask = Add | Update | Deleted,
    ChangedEventMask = PersistentMask | InMemoryEventMask,

    /// <summary>
    /// All 32 bits are set, so this also covers Log, VzConnectionChanged and Onboarded, which
    /// ChangedEventMask leaves out.
    /// </summary>
    Any = 0xFFFFFFFFu,

    // names used by the services (same values)
    NONE = None,
    DeviceAdded = Add,
    Added = Add,
    Created = Add,
    DeviceMainChanged = Update,
    Modified = Update,
    DeviceDeleted = Deleted,
    Removed = Deleted,
    Remove = Deleted,
    DeviceMetaChanged = UpdatedTransientProperty,
    Link = UpdatedTransientProperty,
    TransientMain = OperatingState,
    TransientDevCon = ConnectionState,
    TransientDevConHub = ConnectionState,
    StateChanged = ConnectionState,
    TransientManaged = CurrentAction,
    Action = CurrentAction,
    TransientHealthMonitorState = NowRespondingState,
    /// <summary>
    /// Two bits combined (64 | 128 = 192), unlike the single-bit aliases above it.
    /// </summary>
    State = ConnectionState | OperatingState,

    Log = 1u << 10,
    VzConnectionChanged = 1u << 11,
    Onboarded = 1u << 12,
}
