namespace EvreVex.Galralin.RealTime.Localization;

public class LocalizableStringInfo
{
    public string ResourceName { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Format arguments handed to the localizer.
    /// </summary>
    public object[] Values { get; set; } = [];
}
