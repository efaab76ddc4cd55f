/// <summary>
/// Identifiers for on-screen status messages, height and tilt readouts, and options-menu and
/// key-binding labels, with one member per text entry.
/// </summary>
public enum CWText
{
    LookSurface,
    NoStand,
    NoCameraNear,
    CameraOnStand,
    NoCameraOn,
    NoFilm,
    Height,
    Tilt,

    // Options / key setup
    MenuTitle,
    MenuHint,
    PressKey,
    KeyInUse,
    ActSpawn,
    ActMount,
    ActDelete,
    ActRecord,
    ActHeightUp,
    ActHeightDown,
    ActTiltUp,
    ActTiltDown,
    ActMenu,
    ActTimer,
    TimerLabel,
    TimerCancelled,
    AlreadyRecording,
    ActRemoteStop,
    NoTripodRecording,
}
