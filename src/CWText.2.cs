/// <summary>
/// Values are array indexes into every language row in CWLang, so keep them dense from zero and add
/// new ones only at the end.
/// </summary>
public enum CWText
{
    LookSurface   = 0,
    NoStand       = 1,
    NoCameraNear  = 2,
    CameraOnStand = 3,
    NoCameraOn    = 4,
    NoFilm        = 5,
    Height        = 6,
    Tilt          = 7,
    MenuTitle     = 8,
    MenuHint      = 9,
    PressKey      = 10,
    KeyInUse      = 11,
    ActSpawn      = 12,
    ActMount      = 13,
    ActDelete     = 14,
    ActRecord     = 15,
    ActHeightUp   = 16,
    ActHeightDown = 17,
    ActTiltUp     = 18,
    ActTiltDown   = 19,
    ActMenu       = 20,
}
