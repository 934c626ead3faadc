namespace Belvodex;

/// <summary>How the station menu lists the stations: by their names, or the nearest first.</summary>
public enum StationOrder
{
    Name,
    Nearest
}
