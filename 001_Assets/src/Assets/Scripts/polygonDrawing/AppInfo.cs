// Names the polygon editor shares with the rest of the app (lost from the first commit): the slab prefix, separator and
// time format are the ones the slab builders use (StringTable pm(), qp(), no()); the tag and layers are the editor's own.
public static class AppInfo
{
    public static readonly string tempPolygonPrefix = Localization.StringTable.pm();
    public static readonly string timePattern = Localization.StringTable.no();
    public static readonly string polygonBeginning = Localization.StringTable.qp();
    public const string tempPolygonPointTag = "PolygonPoint";
    public const string polygonPointName = "PolygonPoint";
    public const string tempPolygonPointName = "TempPolygonPoint";
    public const string wrongInput = "Polygon not rebuilt: ";
    public const string clickBad = "Select one slab to edit its outline";
}
