/// <summary>
/// Application layout choices, each carrying the display label shown for it.
/// </summary>
internal enum OtaMode
{
    [DisplayLabel("Single factory app, no OTA")]
    SingleFactory = 0,

    [DisplayLabel("Factory app, two OTA definitions")]
    TwoOta = 1,

    [DisplayLabel("Custom")]
    Custom = 2,
}
