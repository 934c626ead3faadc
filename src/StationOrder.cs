namespace Belvodex;

// How the station menu lists the stations: by their names, or the nearest first
public enum StationOrder
{
    Name,
    Nearest
}
