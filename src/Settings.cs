/*
 * Holds every rail setting in public static fields that the rest of the mod reads directly. Bind
 * registers the BepInEx entries of the plug-in's .cfg file and moves retired entries to their new
 * names. Load and ReadServer copy the entry values into the fields. A server then writes its
 * fields into a ZPackage with Pack, and each client overwrites its own fields in OnSettings, so on
 * a connection the file's Server section counts only on the server. In debug mode the server
 * watches its file (Watch), accepts edits from admins (OnAskValues, OnSet) and pushes every change
 * through Save, Changed and Applied. The same file also stores each player's starred stations
 * under per-world keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex;

/// <summary>The settings rail reads from the configuration manager's file of
/// the plug-in, named after its Id.</summary>
public static class Settings
{
    /// <summary>The file when nothing bound the plug-in's own.</summary>
    public const string FileName = "ralbevik.railroads.cfg";

    /// <summary>The format of the settings a server sends by a routed RPC
    /// right after a world starts.</summary>
    private const int Format = 2;

    /// <summary>The end of the description of every entry of Server.</summary>
    private const string Later = " A change counts from the next start of a world, or at once with DebugMode on. On a server only the value of the server counts.";

    /// <summary>How often, in seconds, the server looks for a change of its
    /// file in debug mode.</summary>
    private const float WatchEvery = 2f;

    // --- srv: the settings of a server -------------------------------------

    /// <summary>The default top speed of a train in m/s.</summary>
    public const float DefaultTopSpeed = 10f;

    /// <summary>The default distance at which a crossing starts to warn.</summary>
    public const float DefaultCrossingDistance = 50f;

    /// <summary>The default strip of a road a crossing looks along.</summary>
    public const float DefaultCrossingWidth = 20f;

    /// <summary>The default distance at which players hear a whistle.</summary>
    public const float DefaultHornReach = 100f;

    /// <summary>The default reach of a train workshop.</summary>
    public const float DefaultWorkshopReach = 20f;

    /// <summary>The version of rail the server runs, empty until it sent its
    /// settings.</summary>
    public static string ServerVersion = "";

    /// <summary>What rail uses.</summary>
    public static float TopSpeed = DefaultTopSpeed;

    /// <summary>What rail uses: the coal a moving train burns per 100 m.</summary>
    public static float CoalPer100 = 1f;

    /// <summary>What rail uses: the most coal a locomotive holds.</summary>
    public static int MaxCoal = 100;

    /// <summary>What rail uses: the most wagons a train pulls.</summary>
    public static int MaxWagons = 4;

    /// <summary>What rail uses: what a moving train hits.</summary>
    public static Hits Hits = Hits.Everything;

    /// <summary>What rail uses: whether a train at 9.5 m/s or faster kills a
    /// mob it hits.</summary>
    public static bool SureKill = true;

    /// <summary>What rail uses: whether the portal wagon can be built and pairs
    /// with a portal, and a portal can be built on a flatbed.</summary>
    public static bool PortalWagon = true;

    /// <summary>What rail uses: the most pieces players build on one flatbed
    /// wagon, 0 builds nothing.</summary>
    public static int MaxDeckPieces = 100;

    /// <summary>What rail uses: how high over the deck of a flatbed wagon a
    /// piece built on it may reach.</summary>
    public static float DeckHeight = 4f;

    /// <summary>What rail uses: how far past the left and the right edge of the
    /// deck of a flatbed wagon a piece built on it may reach.</summary>
    public static float DeckReachLeftRight = 0.5f;

    /// <summary>What rail uses: how far past the front and the back edge of the
    /// deck of a flatbed wagon a piece built on it may reach, toward the next
    /// wagon.</summary>
    public static float DeckReachFrontBack = 0.5f;

    /// <summary>What rail uses: whether what is built on a flatbed wagon takes
    /// no damage.</summary>
    public static bool DeckPiecesIndestructible;

    /// <summary>What rail uses: whether smelters and the like can be built on a
    /// flatbed wagon.</summary>
    public static bool DeckSmelters;

    /// <summary>What rail uses: whether fires can be built on a flatbed
    /// wagon.</summary>
    public static bool DeckFires;

    /// <summary>What rail uses: whether a bed can be built on a flatbed
    /// wagon.</summary>
    public static bool DeckBeds;

    /// <summary>What rail uses: whether no storage can be built on a flatbed
    /// wagon.</summary>
    public static bool DeckNoStorage;

    /// <summary>What rail uses: whether load and slopes count.</summary>
    public static bool HeavyTrains;

    /// <summary>What rail uses: the weight at which a train has HeavyRate and
    /// HeavyCoal.</summary>
    public static float FullLoad = 5000f;

    /// <summary>What rail uses: how fast a train with a full load speeds up and
    /// brakes, as a share of an empty one.</summary>
    public static float HeavyRate = 0.5f;

    /// <summary>What rail uses: how many times the coal of an empty train a
    /// train with a full load burns.</summary>
    public static float HeavyCoal = 2f;

    /// <summary>What rail uses: whether the torches of trains burn fuel.</summary>
    public static bool TorchesBurnResin = true;

    /// <summary>What rail uses.</summary>
    public static bool MapTrack = true;

    /// <summary>What rail uses.</summary>
    public static bool MapStations = true;

    /// <summary>What rail uses.</summary>
    public static bool MapTrains = true;

    /// <summary>What rail uses: the price of the poles and beams placed under
    /// track and stations, in percent of their normal price, 0 makes them
    /// free. It takes the place of FreeSupports from a file of a version that
    /// had it: FreeSupports true is SupportCost 0.</summary>
    public static int SupportCost = 100;

    /// <summary>What rail uses: the price of a track piece of its own, in
    /// percent of its normal price, 0 makes track free. A removed piece gives
    /// back what it was paid with.</summary>
    public static int TrackCost = 100;

    /// <summary>What rail uses: the columns of the storage of a wagon.</summary>
    public static int WagonColumns = 6;

    /// <summary>What rail uses: the rows of the storage of a wagon.</summary>
    public static int WagonRows = 3;

    /// <summary>What rail uses: whether track first takes the wood of the
    /// player and pays the rest of its wood with core wood. Off, track takes
    /// only wood, like every other piece. A piece built before still gives
    /// back the core wood it was paid with.</summary>
    public static bool TrackTakesCoreWood = true;

    /// <summary>What rail uses: whether a train at 9.5 m/s or faster kills a
    /// player it hits too, whatever the PvP setting. Only with Hits as
    /// Everything.</summary>
    public static bool SureKillPlayers;

    /// <summary>What rail uses: whether only the owners of a locomotive and
    /// admins may handle its train.</summary>
    public static bool TrainOwners;

    /// <summary>Whether admins may change the settings of the server at once.</summary>
    public static bool DebugMode;

    /// <summary>Whether this machine belongs to an admin of the server.</summary>
    public static bool Admin;

    // --- keys, not read by the server --------------------------------------

    /// <summary>The key that opens the pick of the poles placed under track or
    /// a station.</summary>
    public static KeyboardShortcut LegsKey = new(KeyCode.G);

    /// <summary>The poles placed under the next track or station.</summary>
    public static Legs.Kind LegsKind = Legs.Kind.None;

    /// <summary>The key that blows the whistle of a locomotive.</summary>
    public static KeyboardShortcut HornKey = new(KeyCode.H);

    /// <summary>A button that does what the key of the poles does, by the name
    /// ZInput gives it, like JoyAltPlace. Empty, only the key works.</summary>
    public static string PolesButton = "";

    /// <summary>The sound file of the whistle: empty uses the built-in whistle,
    /// a path one of the profile, absolute or under BepInEx. A wav, an ogg or
    /// an mp3, up to 2 MB and 10 seconds: Horn reads it.</summary>
    public static string HornSound = "";

    /// <summary>What rail uses: the top speed of a hand cart in m/s that one
    /// player pumps.</summary>
    public static float HandcartTopSpeed = 6f;

    /// <summary>What rail uses: the top speed of a hand cart in m/s that 2
    /// players pump in turns.</summary>
    public static float HandcartTopSpeedTwo = 10f;

    /// <summary>Whether rail writes the lines for a report of lag.</summary>
    public static bool HealthLines = true;

    /// <summary>The fuel of a locomotive by the name of its prefab, "Coal" the vanilla fuel.</summary>
    public const string DefaultFuel = "Coal";

    /// <summary>What rail uses: the name of the prefab a locomotive burns, a
    /// name the game does not know means DefaultFuel.</summary>
    public static string Fuel = DefaultFuel;

    /// <summary>What rail uses: the materials of rail pieces, in place of their
    /// normal price and of TrackCost, like bf_track_straight = Wood 4, Stone 2;
    /// bf_locomotive = Bronze 10. A piece and its materials by the names of
    /// their prefabs, pieces apart with a semicolon. Empty keeps every price.
    /// </summary>
    public static string Materials = "";

    /// <summary>What rail uses: whether players may blow a whistle sound of
    /// their own.</summary>
    public static bool CustomHorns = true;

    /// <summary>What rail uses: how far along the track a train is when the
    /// crossing lights start and the barrier comes down.</summary>
    public static float CrossingDistance = DefaultCrossingDistance;

    /// <summary>What rail uses: the strip of a road along which a crossing light
    /// and a barrier look for more tracks to protect, from its centre to each
    /// side of it.</summary>
    public static float CrossingWidth = DefaultCrossingWidth;

    /// <summary>What rail uses: whether the flatbed wagon appears on the
    /// hammer.</summary>
    public static bool FlatbedWagon = true;

    /// <summary>What rail uses: the prefabs a locomotive whistle always sends
    /// running, split by commas.</summary>
    public static string HornScaredMobs = "Bjorn, Unbjorn";

    /// <summary>What rail uses: how far away players hear the whistle of a
    /// locomotive.</summary>
    public static float HornReach = DefaultHornReach;

    /// <summary>What rail uses: how close a mob has to be for a whistle to send
    /// it running, 0 turns it off.</summary>
    public static float HornScareReach = 15f;

    /// <summary>What rail uses: the share of the storage of a locomotive at
    /// which it warns and whistles, in percent.</summary>
    public static int LowCoalPercent = 10;

    /// <summary>What rail uses: how far a locomotive or a wagon may stand from
    /// a train workshop for its window to show it.</summary>
    public static float WorkshopReach = DefaultWorkshopReach;

    /// <summary>What rail uses: whether the train workshop sells upgrades for a
    /// locomotive at all.</summary>
    public static bool Upgrades = true;

    /// <summary>What rail uses: how much faster a locomotive goes with all 3
    /// tiers of the engine upgrade, in percent of TopSpeed.</summary>
    public static float UpgradeSpeed = 30f;

    /// <summary>What rail uses: how much faster a locomotive speeds up with all
    /// 3 tiers of the engine upgrade, in percent.</summary>
    public static float UpgradeAccel = 40f;

    /// <summary>What rail uses: how much less coal a locomotive burns with all
    /// 3 tiers of the coal upgrade, in percent.</summary>
    public static float UpgradeCoal = 50f;

    /// <summary>What rail uses: how much more coal a locomotive holds with all
    /// 3 tiers of the coal box upgrade, in percent of MaxCoal.</summary>
    public static float UpgradeBox = 100f;

    /// <summary>What rail uses: how much stronger a locomotive brakes with
    /// all 3 tiers of the brake upgrade, in percent.</summary>
    public static float UpgradeBrake = 50f;

    /// <summary>What rail uses: how many more wagons a locomotive pulls with
    /// all 3 tiers of the wagon upgrade, over MaxWagons; every tier gives a
    /// third of it, rounded.</summary>
    public static int UpgradeWagons = 3;

    /// <summary>What rail uses: how much more damage the front of a locomotive
    /// does with all 3 tiers of the cow catcher upgrade, in percent, while it
    /// drives forward. A tier also breaks the fallen logs on the track.</summary>
    public static float UpgradeCatcher = 100f;

    /// <summary>What rail uses: the share of the way forward at which a train
    /// that is sent takes a way that backs up or turns back.</summary>
    public static int BackUpShare = 50;

    /// <summary>What rail uses: whether track shows from farther than other
    /// pieces.</summary>
    public static bool FarTrack = true;

    /// <summary>The key of the rail settings menu.</summary>
    public static KeyboardShortcut MenuKey = new(KeyCode.J);

    /// <summary>
    /// The player's own map choices from the Map section. ShowTrack, ShowStations and ShowTrains
    /// combine them with the server's MapTrack, MapStations and MapTrains, so the server can hide
    /// an item but never force it on.
    /// </summary>
    private static bool showTrack = true;
    private static bool showStations = true;
    private static bool showTrains = true;

    /// <summary>Whether this machine knows the settings of the world.</summary>
    private static bool known;

    /// <summary>Whether the server looks for changes of its file.</summary>
    private static bool watching;

    /// <summary>When the file was last read.</summary>
    private static System.DateTime fileTime;

    /// <summary>When the server looks at its file next.</summary>
    private static float nextWatch;

    /// <summary>The entries of Server for the settings menu of an admin, the
    /// switch of DebugMode aside.</summary>
    private static List<ConfigEntryBase> serverEntries = [];

    /// <summary>The answers of CarryOver, logged in Load.</summary>
    private static readonly List<string> carried = [];

    /// <summary>Entries a version of rail had and that are no more: dropped
    /// from the file.</summary>
    private static readonly ConfigDefinition[] Gone =
    [
        new("Build", "TrainSideKey"),
        new("Feedback", "SendLogsWithFeedback"),
        new("Server", "Feedback"),
        new("Server", "FeedbackServerLogs")
    ];

    /// <summary>
    /// Null until the first Bind; ReadOwn and Load test it so the file is bound only once. The
    /// entries below that are not declared nullable are read without a check, so they may only be
    /// used after Bind has run.
    /// </summary>
    private static ConfigFile? file;
    private static ConfigEntry<float> topSpeed;
    private static ConfigEntry<float> coalPer1000;
    private static ConfigEntry<int> maxCoal;
    private static ConfigEntry<int> maxWagons;
    private static ConfigEntry<Hits> hits;
    private static ConfigEntry<bool> sureKill;
    private static ConfigEntry<bool> portalWagon;
    private static ConfigEntry<int> maxDeckPieces;
    private static ConfigEntry<float> deckHeight;
    private static ConfigEntry<float> deckReachLeftRight;
    private static ConfigEntry<float> deckReachFrontBack;
    private static ConfigEntry<bool> deckPiecesIndestructible;
    private static ConfigEntry<bool> deckSmelters;
    private static ConfigEntry<bool> deckFires;
    private static ConfigEntry<bool> mapTrack;
    private static ConfigEntry<bool> mapStations;
    private static ConfigEntry<bool> mapTrains;
    private static ConfigEntry<bool> ownTrack;
    private static ConfigEntry<bool> ownStations;
    private static ConfigEntry<bool> ownTrains;
    private static ConfigEntry<KeyboardShortcut> legsKey;
    private static ConfigEntry<string> polesButton;
    private static ConfigEntry<Legs.Kind>? legsKind;
    private static ConfigEntry<int> supportCost;
    private static ConfigEntry<int> wagonColumns;
    private static ConfigEntry<int> wagonRows;
    private static ConfigEntry<int> trackCost;
    private static ConfigEntry<bool> trackTakesCoreWood;
    private static ConfigEntry<bool> sureKillPlayers;
    private static ConfigEntry<KeyboardShortcut> hornKey;
    private static ConfigEntry<string> hornSound;
    private static ConfigEntry<float> handcartTopSpeed;
    private static ConfigEntry<float> handcartTopSpeedTwo;
    private static ConfigEntry<bool> healthLines;
    private static ConfigEntry<string> fuel;
    private static ConfigEntry<string> materials;
    private static ConfigEntry<bool> deckBeds;
    private static ConfigEntry<bool> deckNoStorage;
    private static ConfigEntry<bool> heavyTrains;
    private static ConfigEntry<float> fullLoadPerWagon;
    private static ConfigEntry<float> heavyRate;
    private static ConfigEntry<float> heavyCoal;
    private static ConfigEntry<bool> torchesBurnResin;
    private static ConfigEntry<bool> customHorns;
    private static ConfigEntry<float> crossingDistance;
    private static ConfigEntry<float> crossingWidth;
    private static ConfigEntry<bool> flatbedWagon;
    private static ConfigEntry<string> hornScaredMobs;
    private static ConfigEntry<float> upgradeCatcher;
    private static ConfigEntry<float> hornReach;
    private static ConfigEntry<float> hornScareReach;
    private static ConfigEntry<int> lowCoalPercent;
    private static ConfigEntry<float> workshopReach;
    private static ConfigEntry<bool> upgrades;
    private static ConfigEntry<float> upgradeSpeed;
    private static ConfigEntry<float> upgradeAccel;
    private static ConfigEntry<float> upgradeCoal;
    private static ConfigEntry<float> upgradeBox;
    private static ConfigEntry<float> upgradeBrake;
    private static ConfigEntry<int> upgradeWagons;
    private static ConfigEntry<bool> trainOwners;
    private static ConfigEntry<int> backUpShare;
    private static ConfigEntry<bool> farTrack;
    private static ConfigEntry<bool> debugMode;
    /// <summary>
    /// These entries are declared nullable and their readers check them, so Order, GlowingBoards,
    /// the brake flags and the stars give defaults or do nothing before Bind.
    /// </summary>
    private static ConfigEntry<StationOrder>? stationOrder;
    private static ConfigEntry<string>? favourites;
    private static ConfigEntry<bool>? glowingBoards;
    private static ConfigEntry<bool>? brakeSound;
    private static ConfigEntry<bool>? brakeSparks;
    private static ConfigEntry<KeyboardShortcut> menuKey;

    /// <summary>What drives an entry of the settings menu of an admin: a flag,
    /// a number with a range, one of several words, or a line of text.</summary>
    public enum Kind
    {
        /// <summary>A flag: On and Off.</summary>
        Toggle,

        /// <summary>A whole number with a range.</summary>
        Whole,

        /// <summary>A number with a range and decimals.</summary>
        Number,

        /// <summary>One of several words.</summary>
        Choice,

        /// <summary>A line of text.</summary>
        Words
    }

    /// <summary>A local setting of BepInEx.</summary>
    internal static ConfigFile? Source => file;

    // --- loc: the settings of this machine ---------------------------------

    /// <summary>What rail reads from its file: whether the names on trains and
    /// stations glow. On while the file is not bound.</summary>
    public static bool GlowingBoards => glowingBoards is null || glowingBoards.Value;

    /// <summary>What rail reads from its file: whether the screech of a train
    /// that brakes hard is played, off by default.</summary>
    public static bool BrakeSound => brakeSound is not null && brakeSound.Value;

    /// <summary>What rail reads from its file: whether sparks fly at the
    /// wheels of a train that brakes hard, off by default.</summary>
    public static bool BrakeSparks => brakeSparks is not null && brakeSparks.Value;

    // --- computed settings --------------------------------------------------

    /// <summary>Whether moving trains are free: CoalPer100 is 0 or less.</summary>
    public static bool FreeCoal => CoalPer100 <= 0f;

    /// <summary>Whether track shows on the map: the settings are known, the
    /// server allows it and the own setting wants it.</summary>
    public static bool ShowTrack => known && MapTrack && showTrack;

    /// <summary>Whether stations show on the map.</summary>
    public static bool ShowStations => known && MapStations && showStations;

    /// <summary>Whether trains show on the map.</summary>
    public static bool ShowTrains => known && MapTrains && showTrains;

    // --- binding ------------------------------------------------------------

    /// <summary>Registers the settings of a config file, the setting change
    /// handler included.</summary>
    public static void Bind(ConfigFile config)
    {
        // Every entry of the Server section ends its description with Later. Its value reaches the
        // public fields only through ReadServer or OnSettings, never through OnChanged.
        topSpeed = config.Bind("Server", "TopSpeed", DefaultTopSpeed,
            new ConfigDescription("The top speed of a train in m/s, sent or driven." + Later, new AcceptableValueRange<float>(2f, 40f)));
        // The file stores coal per 1000 m, while the field CoalPer100 holds coal per 100 m.
        // ReadServer divides by DefaultTopSpeed (10): 10 in the file gives 1 per 100 m, and 0
        // makes FreeCoal true.
        coalPer1000 = config.Bind("Server", "CoalPer1000Meters", 10f,
            new ConfigDescription("The coal a moving train burns per 1000 m. With 0 trains need no coal." + Later, new AcceptableValueRange<float>(0f, 50f)));
        maxCoal = config.Bind("Server", "MaxCoal", 100,
            new ConfigDescription("The most coal a locomotive holds." + Later, new AcceptableValueRange<int>(20, 500)));
        maxWagons = config.Bind("Server", "MaxWagons", 4,
            new ConfigDescription("The most wagons a train pulls." + Later, new AcceptableValueRange<int>(0, 8)));
        hits = config.Bind("Server", "Hits", Hits.Everything,
            "What a moving train hits: Everything, MobsOnly leaves players and tamed animals alone, Nothing." + Later);
        sureKill = config.Bind("Server", "SureKill", true, "A train at 9.5 m/s or faster kills any mob it hits, a boss too. Off, it only does the damage of a rolling log." + Later);
        portalWagon = config.Bind("Server", "PortalWagon", true, "The portal wagon can be built and pairs with a portal, and a portal can be built on a flatbed. A world with portals off has none anyway." + Later);
        maxDeckPieces = config.Bind("Server", "MaxDeckPieces", 100,
            new ConfigDescription("The most pieces players build on one flatbed wagon. With 0 nothing is built on it." + Later, new AcceptableValueRange<int>(0, 200)));
        deckHeight = config.Bind("Server", "DeckHeight", 4f,
            new ConfigDescription("How high over the deck of a flatbed wagon a piece may reach, in m." + Later, new AcceptableValueRange<float>(2f, 12f)));
        deckReachLeftRight = config.Bind("Server", "DeckReachLeftRight", 0.5f,
            new ConfigDescription("How far past the left and the right edge of the deck of a flatbed wagon a piece may reach, in m." + Later, new AcceptableValueRange<float>(0f, 2f)));
        deckReachFrontBack = config.Bind("Server", "DeckReachFrontBack", 0.5f,
            new ConfigDescription("How far past the front and the back edge of the deck of a flatbed wagon a piece may reach, in m, toward the next wagon." + Later, new AcceptableValueRange<float>(0f, 2f)));
        deckPiecesIndestructible = config.Bind("Server", "DeckPiecesIndestructible", false, "What is built on a flatbed wagon takes no damage from hits, fire or weather, like the train itself. The hammer still removes it." + Later);
        deckSmelters = config.Bind("Server", "DeckSmelters", false, "A smelter, a blast furnace, a charcoal kiln, a windmill, a spinning wheel, an eitr refinery and an obliterator can be built on a flatbed wagon." + Later);
        deckFires = config.Bind("Server", "DeckFires", false, "A campfire, a bonfire, a hearth and a brazier can be built on a flatbed wagon. Torches always can." + Later);
        mapTrack = config.Bind("Server", "MapTrack", true, "Players may see the track on the map." + Later);
        mapStations = config.Bind("Server", "MapStations", true, "Players may see the stations on the map." + Later);
        mapTrains = config.Bind("Server", "MapTrains", true, "Players may see the trains on the map." + Later);
        ownTrack = config.Bind("Map", "ShowTrack", true, "The track shows on your map.");
        ownStations = config.Bind("Map", "ShowStations", true, "The stations show on your map.");
        ownTrains = config.Bind("Map", "ShowTrains", true, "The trains show on your map.");
        legsKey = config.Bind("Build", "PolesKey", new KeyboardShortcut(KeyCode.G),
            "While track or a station is on the hammer, this key opens the pick of the poles placed under it.");
        legsKind = config.Bind("Build", "Poles", Legs.Kind.None,
            "The poles placed under new track and stations: None, Wood, CoreWood, Iron, DarkWood, Ashwood, Stone or Marble. The key PolesKey changes it in the game.");
        polesButton = config.Bind("Build", "PolesButton", "",
            "A button of the game that does what PolesKey does, for a controller with no keyboard, like JoyAltPlace. The names are those of ZInput. Empty, only the key works.");
        trackCost = config.Bind("Server", "TrackCost", 100,
            new ConfigDescription("The price of track pieces in percent of their normal price. 0 makes track free, any other value costs at least 1 of each material. A removed piece gives back what it was paid with." + Later, new AcceptableValueRange<int>(0, 1000)));
        trackTakesCoreWood = config.Bind("Server", "TrackTakesCoreWood", true, "Track takes the wood of the player first and pays the rest of its wood with core wood. Off, track takes only wood. A piece built before still gives back the core wood it was paid with." + Later);
        sureKillPlayers = config.Bind("Server", "SureKillPlayers", false, "A train at 9.5 m/s or faster kills a player it hits too, whatever the PvP setting. Only with Hits as Everything." + Later);
        hornKey = config.Bind("Drive", "HornKey", new KeyboardShortcut(KeyCode.H),
            "On the bench of a locomotive, this key blows its whistle.");
        hornSound = config.Bind("Drive", "HornSound", "",
            "A sound file of your own for the whistle, WAV, OGG or MP3, up to 2 MB and 10 s: an absolute path, or one from the BepInEx folder of the profile. Every player hears it when you blow the horn or send a train. Empty, the built-in whistle.");
        handcartTopSpeed = config.Bind("Server", "HandcartTopSpeed", 6f,
            new ConfigDescription("The top speed of a hand cart in m/s that 1 player pumps." + Later, new AcceptableValueRange<float>(2f, 40f)));
        handcartTopSpeedTwo = config.Bind("Server", "HandcartTopSpeedTwo", DefaultTopSpeed,
            new ConfigDescription("The top speed of a hand cart in m/s that 2 players pump in turns." + Later, new AcceptableValueRange<float>(2f, 40f)));
        fuel = config.Bind("Server", "Fuel", DefaultFuel,
            "The item a locomotive burns, by the name of its prefab, like Coal, Wood or Resin. A name the game does not know means Coal." + Later);
        materials = config.Bind("Server", "Materials", "",
            "The materials of rail pieces, in place of their normal price and of TrackCost, like bf_track_straight = Wood 4, Stone 2; bf_locomotive = Bronze 10. A piece and its materials by the names of their prefabs, pieces apart with a semicolon. The log line \"rail materials\" lists every piece with its price. Empty keeps every price." + Later);
        deckBeds = config.Bind("Server", "DeckBeds", false, "A bed can be built on a flatbed wagon. Its spawn point goes along with the train." + Later);
        healthLines = config.Bind("Feedback", "HealthLines", true,
            "Rail writes lines for a report of lag: the computer, the frame times, where your character is and the ping. They stay in rail-health.log and LogOutput.log on this computer, you can add rail-health.log to a bug report on reports.example. Off, rail writes none of them.");
        deckNoStorage = config.Bind("Server", "DeckNoStorage", false, "No chest or other storage can be built on a flatbed wagon. Those already built stay." + Later);
        heavyTrains = config.Bind("Server", "HeavyTrains", true,
            "Load and slopes count: a loaded train speeds up and brakes slower and burns more coal, and a climb lowers the speed it can hold. Off, every train goes the same." + Later);
        // The file value is per wagon. ReadServer multiplies it by MaxWagons (at least 1) to get
        // FullLoad, so the defaults 1250 × 4 give 5000.
        fullLoadPerWagon = config.Bind("Server", "FullLoadPerWagon", 1250f,
            new ConfigDescription("Times MaxWagons, the weight at which a train has HeavyRate and HeavyCoal. More weight changes nothing more." + Later, new AcceptableValueRange<float>(100f, 25000f)));
        heavyRate = config.Bind("Server", "HeavyRate", 0.5f,
            new ConfigDescription("How fast a train with a full load speeds up and brakes, as a share of an empty one." + Later, new AcceptableValueRange<float>(0.2f, 1f)));
        heavyCoal = config.Bind("Server", "HeavyCoal", 2f,
            new ConfigDescription("How many times the coal of an empty train a train with a full load burns." + Later, new AcceptableValueRange<float>(1f, 5f)));
        torchesBurnResin = config.Bind("Server", "TorchesBurnResin", true, "The torches of locomotives and wagons burn their fuel and go out without it: resin, guck or greydwarf eyes, like the vanilla torch they copy. Off, they burn all the time and take no fuel." + Later);
        customHorns = config.Bind("Server", "CustomHorns", true,
            "Players may blow a whistle sound of their own, the setting HornSound. Off, every locomotive blows the built-in whistle." + Later);
        crossingDistance = config.Bind("Server", "CrossingDistance", DefaultCrossingDistance,
            new ConfigDescription("How far along the track a train is when the crossing lights start and the barrier comes down, in meters." + Later, new AcceptableValueRange<float>(10f, 200f)));
        hornReach = config.Bind("Server", "HornReach", DefaultHornReach,
            new ConfigDescription("How far away players hear the whistle of a locomotive, in meters. It fades from full at 10 m to nothing at this distance." + Later, new AcceptableValueRange<float>(50f, 1000f)));
        hornScareReach = config.Bind("Server", "HornScareReach", 15f,
            new ConfigDescription("Mobs this close to a locomotive run away from its whistle for a few seconds, in meters. A boss and a big mob like a troll or a lox are not scared, they turn on the nearest player. 0 turns it off." + Later, new AcceptableValueRange<float>(0f, 50f)));
        lowCoalPercent = config.Bind("Server", "LowCoalPercent", 10,
            new ConfigDescription("A locomotive whistles and warns the players near it once, when its coal falls to this share of MaxCoal, in percent." + Later, new AcceptableValueRange<int>(1, 90)));
        workshopReach = config.Bind("Server", "WorkshopReach", DefaultWorkshopReach,
            new ConfigDescription("How far a locomotive or a wagon may stand from a train workshop for its window to show it, in meters." + Later, new AcceptableValueRange<float>(5f, 100f)));
        upgrades = config.Bind("Server", "Upgrades", true,
            "The train workshop sells upgrades for a locomotive: a faster engine, less coal, a bigger coal box, stronger brakes and more wagons, each in 3 tiers. Off, the workshop shows none and the upgrades bought count for nothing." + Later);
        upgradeSpeed = config.Bind("Server", "UpgradeSpeed", 30f,
            new ConfigDescription("How much faster a locomotive goes with all 3 tiers of the engine upgrade, in percent of TopSpeed. Each tier gives a third." + Later, new AcceptableValueRange<float>(0f, 200f)));
        upgradeAccel = config.Bind("Server", "UpgradeAccel", 40f,
            new ConfigDescription("How much faster a locomotive speeds up with all 3 tiers of the engine upgrade, in percent. Each tier gives a third." + Later, new AcceptableValueRange<float>(0f, 200f)));
        upgradeCoal = config.Bind("Server", "UpgradeCoal", 50f,
            new ConfigDescription("How much less coal a locomotive burns with all 3 tiers of the coal upgrade, in percent. Each tier gives a third." + Later, new AcceptableValueRange<float>(0f, 90f)));
        upgradeBox = config.Bind("Server", "UpgradeBox", 100f,
            new ConfigDescription("How much more coal a locomotive holds with all 3 tiers of the coal box upgrade, in percent of MaxCoal. Each tier gives a third." + Later, new AcceptableValueRange<float>(0f, 400f)));
        upgradeBrake = config.Bind("Server", "UpgradeBrake", 50f,
            new ConfigDescription("How much stronger a locomotive brakes with all 3 tiers of the brake upgrade, in percent. Each tier gives a third." + Later, new AcceptableValueRange<float>(0f, 200f)));
        upgradeWagons = config.Bind("Server", "UpgradeWagons", 3,
            new ConfigDescription("How many more wagons a locomotive pulls with all 3 tiers of the wagon upgrade, over MaxWagons. Each tier gives a third, rounded." + Later, new AcceptableValueRange<int>(0, 8)));
        trainOwners = config.Bind("Server", "TrainOwners", false,
            "Only the player who built a locomotive, the players on its list and admins send, call and drive its train, rename it, couple and uncouple its wagons, change it in the train workshop and tear the locomotive down. The builder keeps the list in the workshop. Riding, coal and the storage of the wagons stay open to everyone. Off, anyone may." + Later);
        backUpShare = config.Bind("Server", "BackUpShare", 50,
            new ConfigDescription("A train that is sent takes a way that backs up or turns back only when that way is at most this share of the way forward, in percent. At 50 it backs up to a station close behind it and drives round to one far behind it. 100 always takes the shortest way, also when the train backs up for the whole trip. 0 backs up only when no way leads forward." + Later, new AcceptableValueRange<int>(0, 100)));
        farTrack = config.Bind("Server", "FarTrack", true,
            "Track shows from farther than other pieces: the game makes track pieces, and the poles Railroads put under them, 2 zones or 128 m beyond the pieces around a player. So a line shows from 256 to 320 m at the default Simulation Distance of the game, in place of 128 to 192 m. The game then holds more objects around each player. Off, track shows as far as any piece." + Later);
        wagonColumns = config.Bind("Server", "WagonColumns", 6,
            new ConfigDescription("The columns of the storage of a wagon. A wagon that holds items in columns this takes away keeps them, and shows those columns until they are empty." + Later, new AcceptableValueRange<int>(1, 6)));
        wagonRows = config.Bind("Server", "WagonRows", 3,
            new ConfigDescription("The rows of the storage of a wagon. A wagon that holds items in rows this takes away keeps them, and shows those rows until they are empty." + Later, new AcceptableValueRange<int>(1, 5)));
        supportCost = config.Bind("Server", "SupportCost", 100,
            new ConfigDescription("The price of the poles and beams placed under track and stations, in percent of their normal price. 0 makes them free, any other value costs at least 1 of each material. A removed part gives back what it was paid with. It takes the place of FreeSupports, FreeSupports = true of an older file is SupportCost 0." + Later, new AcceptableValueRange<int>(0, 1000)));
        crossingWidth = config.Bind("Server", "CrossingWidth", DefaultCrossingWidth,
            new ConfigDescription("How far along the road on each side of a crossing light or barrier it looks for more tracks, in meters. A train on any track the road crosses within this distance lights it and brings the barrier down, besides the track nearest to it." + Later, new AcceptableValueRange<float>(5f, 60f)));
        flatbedWagon = config.Bind("Server", "FlatbedWagon", true,
            "The flatbed wagon can be built. Off, it is no piece of the hammer, and flatbeds already built stay and work as before." + Later);
        hornScaredMobs = config.Bind("Server", "HornScaredMobs", "Bjorn, Unbjorn",
            "Mobs that run from the whistle like a small mob, whatever their health, by the name of their prefab, split by commas, like Bjorn for the bear and Unbjorn for the vile." + Later);
        upgradeCatcher = config.Bind("Server", "UpgradeCatcher", 100f,
            new ConfigDescription("How much more damage the front of a locomotive does with all 3 tiers of the cow catcher upgrade, in percent, while it drives forward. Each tier gives a third. A tier also breaks the fallen logs on the track." + Later, new AcceptableValueRange<float>(0f, 300f)));
        // DebugMode has no menu entry, because it is left out of serverEntries below. On a server
        // it also decides in Load whether Watch runs at all.
        debugMode = config.Bind("Server", "DebugMode", false,
            "Admins open the rail settings menu with MenuKey or a button of the pause menu, and every value of this section counts at once for every player. The server also reads a change of this file within 2 seconds. Only this file changes DebugMode itself, the menu does not show it. Turning it on counts from the next start of a world or rail version.");
        // The entries from here on are stored in the nullable fields and are read through
        // properties or the star methods, not copied in Load.
        stationOrder = config.Bind("Menu", "StationOrder", StationOrder.Name,
            "The order of the stations in the menu of a locomotive: Name from A to Z, or Nearest first. The button at the top of the menu switches it.");
        favourites = config.Bind("Menu", "Favourites", "",
            "The stations you starred in the menu of a locomotive, as world:station keys. They show first. The star at the left of a row sets them.");
        glowingBoards = config.Bind("Look", "GlowingBoards", true,
            "The names on trains and stations glow gold. Off, they are dark like the text of a vanilla sign. A change counts at once.");
        brakeSound = config.Bind("Brakes", "Sound", false,
            "You hear the screech of a train that brakes hard from near its top speed. A change counts at once.");
        brakeSparks = config.Bind("Brakes", "Sparks", false,
            "Sparks fly at the wheels of a train that brakes hard from near its top speed. A change counts at once.");
        menuKey = config.Bind("Debug", "MenuKey", new KeyboardShortcut(KeyCode.J),
            "With DebugMode on the server, this key opens and closes the rail settings menu of an admin.");

        // Gathers the menu entries by enumerating the bound file. Only entries bound above this
        // line are included, so a new Server entry must be bound before it to show in the admin
        // menu. The reference comparison with debugMode is what keeps the switch out of
        // OnAskValues, OnSet and SetForTest.
        serverEntries = config.Where(pair => pair.Key.Section == "Server" && pair.Value != debugMode)
            .Select(pair => pair.Value).ToList();

        // Settings a previous version had, now under their new name.
        CarryOver(config);

        // Subscribed after CarryOver, so the values that CarryOver writes do not reach OnChanged;
        // OnChanged ignores the Server section anyway.
        config.SettingChanged += OnChanged;
        // Set last. If a Bind call throws part way through, file stays null and the next ReadOwn
        // or Load binds again.
        file = config;
    }

    /// <summary>BepInEx keeps an entry it does not know the definition of as an
    /// orphan and writes it back untouched: the entries that are gone are
    /// dropped, and the values of old names are carried over to the new
    /// entries.</summary>
    private static void CarryOver(ConfigFile config)
    {
        // BepInEx does not expose the orphan table publicly, so it is read by reflection. When the
        // property is missing or is not a dictionary, nothing is dropped or carried and the file
        // is not saved here.
        if (AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config) is not Dictionary<ConfigDefinition, string> orphans) return;

        // Dictionary.Remove is used as the counting predicate, so each definition in Gone is
        // removed from the orphans, and dropped counts how many of them the file still had.
        var dropped = Gone.Count(orphans.Remove);
        // The non-short-circuit | makes both Carry calls run even when dropped is already above 0, so
        // every old entry is handled in one pass. The file is saved if any one of the three found
        // something.
        if (dropped > 0
            | Carry(orphans, "CoalPer100Meters", text =>
            {
                // An old value that does not parse is dropped without a log line. Carry has
                // already removed it from the orphans, so the save still removes it from the file.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var per100)) return;
                // Per 100 m times DefaultTopSpeed (10) gives per 1000 m, clamped to the entry's
                // range. For example, 1.5 becomes 15, and 6 would be 60 and is clamped to 50.
                coalPer1000.Value = Mathf.Clamp(per100 * DefaultTopSpeed, 0f, 50f);
                carried.Add($"rail settings: CoalPer100Meters {per100:0.##} of the file is CoalPer1000Meters {coalPer1000.Value:0.##} now");
            })
            | Carry(orphans, "FreeSupports", text =>
            {
                // Only a true value changes anything; FreeSupports false leaves SupportCost as it
                // was.
                if (!bool.TryParse(text, out var free) || !free) return;
                supportCost.Value = 0;
                carried.Add("rail settings: FreeSupports true of the file is SupportCost 0 now");
            }))
            // Saved even when an old value was rejected above, so the old
            // entry leaves the file.
            try { config.Save(); }
            catch (System.Exception e)
            { carried.Add("rail settings: the file could not be saved after the old entries were carried over: " + e.Message); }
    }

    /// <summary>Takes the entry of a name of a version that had it out of the
    /// orphans and carries its value over: true when it was there.</summary>
    private static bool Carry(Dictionary<ConfigDefinition, string> orphans,
                              string key, Action<string> take)
    {
        // Old names are always looked up in the Server section.
        var definition = new ConfigDefinition("Server", key);
        if (!orphans.TryGetValue(definition, out var text)) return false;
        // The orphan is removed before take runs, so it leaves the file even if the conversion
        // throws or refuses the value.
        orphans.Remove(definition);
        // An exception from the conversion becomes a line in carried, which Load logs, instead of
        // stopping Bind.
        try { take(text); }
        catch (System.Exception e)
        { carried.Add("rail settings: the old entry " + key + " could not be carried over: " + e.Message); }
        // True means only that the old entry was present, not that its value was accepted.
        // CarryOver uses this to decide whether to save.
        return true;
    }

    /// <summary>BepInEx calls this when an entry changed.</summary>
    private static void OnChanged(object sender, SettingChangedEventArgs change)
    {
        // Only sections whose values are cached in fields or need a refresh are handled here.
        // Server changes wait for ReadServer. The Menu and Brakes sections need nothing here,
        // because Order, BrakeSound and BrakeSparks read their entries every time.
        switch (change.ChangedSetting.Definition.Section)
        {
            // GlowingBoards reads its entry live, so this only redraws the boards that are already
            // shown.
            case "Look":
                Pieces.ShowGlow();
                break;
            case "Build":
                LegsKey = legsKey.Value;
                // legsKind is non-null here, because the handler is attached in Bind after every
                // entry is bound.
                LegsKind = legsKind!.Value;
                PolesButton = polesButton.Value;
                break;
            case "Debug":
                MenuKey = menuKey.Value;
                break;
            case "Drive":
                HornKey = hornKey.Value;
                // Horn.Reload runs only when the path really changed. A change of HornKey alone,
                // in the same section, does not reload the sound.
                if (HornSound != hornSound.Value)
                {
                    HornSound = hornSound.Value;
                    Horn.Reload();
                }
                break;
            // RailMap.Switched redraws the map with the new own choices; the server's Map flags
            // still limit them through ShowTrack and its siblings.
            case "Map":
                showTrack = ownTrack.Value;
                showStations = ownStations.Value;
                showTrains = ownTrains.Value;
                RailMap.Switched();
                break;
        }
    }

    /// <summary>What rail uses: the order of the stations in the menu of a
    /// locomotive.</summary>
    public static StationOrder Order
    {
        // Before Bind there is no entry: the getter gives Name and the setter drops the value.
        get => stationOrder?.Value ?? StationOrder.Name;
        // Setting the entry's Value makes BepInEx raise SettingChanged; the Menu section has no
        // case in OnChanged.
        set { if (stationOrder is not null) stationOrder.Value = value; }
    }

    /// <summary>The world the game runs in, "0" before a world is loaded.</summary>
    private static string World() => (ZNet.instance ? ZNet.instance.GetWorldUID() : 0L).ToString(CultureInfo.InvariantCulture);

    /// <summary>The key of a station by its name, in the world.</summary>
    private static string NameKey(StationMenu.Row row) =>
        World() + ":n:" + Uri.EscapeDataString(row.name.ToLowerInvariant());

    /// <summary>The key of a star: the id of the station in the world, or its
    /// name when it has no id.</summary>
    private static string FavouriteKey(StationMenu.Row row) => row.sid == 0L ? NameKey(row) :
        World() + ":s:" + row.sid.ToString(CultureInfo.InvariantCulture);

    /// <summary>The stars: FavouriteKey of every station starred.</summary>
    private static HashSet<string> Favourites() =>
        new((favourites?.Value ?? "").Split(',').Select(key => key.Trim()).Where(key => key.Length > 0));

    /// <summary>
    /// Keys are sorted with ordinal comparison, so the same set of stars always writes the same
    /// text. A key looks like "42:s:7" for station id 7 in world 42, or "42:n:north%20gate" for a
    /// station named North Gate that has no id. Because EscapeDataString encodes commas, a name
    /// cannot break the comma-separated list.
    /// </summary>
    private static void SaveFavourites(HashSet<string> keys) =>
        favourites!.Value = string.Join(",", keys.OrderBy(key => key, StringComparer.Ordinal));

    /// <summary>Whether a station of a world is starred.</summary>
    public static bool IsFavourite(StationMenu.Row row) => Favourites().Contains(FavouriteKey(row));

    /// <summary>Stars a station, or takes its star off, and the file is
    /// rewritten.</summary>
    public static void ToggleFavourite(StationMenu.Row row)
    {
        // Before Bind no stars can be stored, so the click is ignored.
        if (favourites is null) return;
        var keys = Favourites();
        var key = FavouriteKey(row);
        // HashSet.Remove returns false when the key was absent, so the same call both un-stars a
        // starred station and stars an unstarred one.
        if (!keys.Remove(key)) keys.Add(key);
        // Every toggle writes the Favourites entry; Favourites() parses it again on each call, so
        // there is no cached copy to get out of step.
        SaveFavourites(keys);
    }

    /// <summary>Carries stars written under an older key, the ZDO of the
    /// station or its name, over to the key of their station.</summary>
    public static void CarryStars(List<StationMenu.Row> rows)
    {
        if (favourites is null) return;
        var keys = Favourites();
        var took = 0;
        // Each row is checked for two older key forms: world:UserID:ID of the station's ZDO, and
        // its name key.
        foreach (var row in rows)
        {
            var key = FavouriteKey(row);
            var old = World() + ":" + row.station.UserID.ToString(CultureInfo.InvariantCulture) + ":" +
                      row.station.ID.ToString(CultureInfo.InvariantCulture);
            // When a station has no id, FavouriteKey already is its name key. The former != key
            // test keeps that star from being removed and added back, which would count as a move.
            foreach (var former in new[] { old, NameKey(row) })
                if (former != key && keys.Remove(former))
                {
                    // If both old forms were present, the HashSet keeps a single new key, but took
                    // counts 2.
                    keys.Add(key);
                    ++took;
                }
        }

        // The file is rewritten and a line logged only when a star actually moved, so opening the
        // menu normally writes nothing.
        if (took > 0)
        {
            SaveFavourites(keys);
            RailPlugin.Log.LogInfo($"rail menu: {took} stars took the key of their station");
        }
    }

    /// <summary>Sets the poles the hammer places under new track and stations,
    /// read from the file of this machine next time.</summary>
    public static void SetLegs(Legs.Kind kind)
    {
        // The field changes at once. The entry write also raises OnChanged for the Build section,
        // which sets LegsKind to the same value again.
        LegsKind = kind;
        if (legsKind is not null) legsKind.Value = kind;
    }

    /// <summary>Binds the local file and reads HealthLines from it before a
    /// world is loaded.</summary>
    public static void ReadOwn()
    {
        // Only HealthLines is read this early; the other values wait for Load once a world starts.
        if (file is null) Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true));
        HealthLines = healthLines.Value;
    }

    /// <summary>Read the file of this machine: the plug-in's own, or
    /// ralbevik.railroads.cfg Bound on the first call when none was.</summary>
    public static void Load()
    {
        // Any failure while binding, reading or saving is caught at the end of the try. The fields
        // keep their previous values, but the steps after the catch still run.
        try
        {
            // The first call binds, which also carries old entries over before ReadServer reads
            // them. Later calls reload an existing file, or save one with the current values if it
            // was deleted.
            if (file is null)
                Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true));
            else if (File.Exists(file.ConfigFilePath))
                file.Reload();
            else
                file.Save();
            // Fills the Server fields from this file. On a client OnSettings overwrites them
            // later, but they count until the server's package arrives.
            ReadServer();
            showTrack = ownTrack.Value;
            showStations = ownStations.Value;
            showTrains = ownTrains.Value;
            LegsKey = legsKey.Value;
            LegsKind = legsKind!.Value;
            PolesButton = polesButton.Value;
            HornKey = hornKey.Value;
            HornSound = hornSound.Value;
            HealthLines = healthLines.Value;
            MenuKey = menuKey.Value;
            // Records the write time just read, so Watch does not take this read, or the Save
            // above, for an outside change.
            fileTime = WriteTime();
        }
        catch (System.Exception e)
        { RailPlugin.Log.LogWarning("rail settings: the file " + Path.GetFileName(file?.ConfigFilePath ?? FileName) + " could not be read, the values stay as they were: " + e.Message); }

        // Until OnSettings sets known, ShowTrack, ShowStations and ShowTrains are false on a
        // client.
        known = Network.IsServer; // a connection waits for the settings of the server
        Admin = Network.IsServer;
        // Reset for every world; on a client OnSettings sets it again by comparing the server's
        // version with this one.
        RailPlugin.Host.InSync = true;
        // Lines about carried-over entries were collected during Bind, before they could be logged
        // here. Clearing the list prevents a later Load from logging them again.
        foreach (var answer in carried) RailPlugin.Log.LogInfo(answer);
        carried.Clear();
        RailPlugin.Log.LogInfo("rail settings of this machine: " + Summary());
        // Only a server in debug mode watches its file. Because this is set only here and in
        // Changed, turning DebugMode on in the file counts from the next Load.
        watching = DebugMode && Network.IsServer;
        WagonSize.Apply();
    }

    /// <summary>Reads the entries of Server from the file.</summary>
    private static void ReadServer()
    {
        TopSpeed = topSpeed.Value;
        // Converts the file's per-1000 m value to per 100 m; Summary multiplies it back for the
        // log.
        CoalPer100 = coalPer1000.Value / DefaultTopSpeed;
        MaxCoal = maxCoal.Value;
        MaxWagons = maxWagons.Value;
        Hits = hits.Value;
        SureKill = sureKill.Value;
        PortalWagon = portalWagon.Value;
        MaxDeckPieces = maxDeckPieces.Value;
        DeckHeight = deckHeight.Value;
        DeckReachLeftRight = deckReachLeftRight.Value;
        DeckReachFrontBack = deckReachFrontBack.Value;
        DeckPiecesIndestructible = deckPiecesIndestructible.Value;
        DeckSmelters = deckSmelters.Value;
        DeckFires = deckFires.Value;
        MapTrack = mapTrack.Value;
        MapStations = mapStations.Value;
        MapTrains = mapTrains.Value;
        SupportCost = supportCost.Value;
        TrackCost = trackCost.Value;
        TrackTakesCoreWood = trackTakesCoreWood.Value;
        SureKillPlayers = sureKillPlayers.Value;
        HandcartTopSpeed = handcartTopSpeed.Value;
        HandcartTopSpeedTwo = handcartTopSpeedTwo.Value;
        // Surrounding spaces are trimmed so that " Wood " names the prefab Wood.
        Fuel = fuel.Value.Trim();
        Materials = materials.Value;
        DeckBeds = deckBeds.Value;
        DeckNoStorage = deckNoStorage.Value;
        HeavyTrains = heavyTrains.Value;
        // Math.Max keeps FullLoad above 0 when MaxWagons is 0: 1250 × 1 instead of 0. This must
        // come after MaxWagons is set above.
        FullLoad = fullLoadPerWagon.Value * Math.Max(1, MaxWagons);
        HeavyRate = heavyRate.Value;
        HeavyCoal = heavyCoal.Value;
        TorchesBurnResin = torchesBurnResin.Value;
        CustomHorns = customHorns.Value;
        CrossingDistance = crossingDistance.Value;
        HornReach = hornReach.Value;
        HornScareReach = hornScareReach.Value;
        LowCoalPercent = lowCoalPercent.Value;
        WorkshopReach = workshopReach.Value;
        Upgrades = upgrades.Value;
        UpgradeSpeed = upgradeSpeed.Value;
        UpgradeAccel = upgradeAccel.Value;
        UpgradeCoal = upgradeCoal.Value;
        UpgradeBox = upgradeBox.Value;
        UpgradeBrake = upgradeBrake.Value;
        UpgradeWagons = upgradeWagons.Value;
        TrainOwners = trainOwners.Value;
        BackUpShare = backUpShare.Value;
        FarTrack = farTrack.Value;
        WagonColumns = wagonColumns.Value;
        WagonRows = wagonRows.Value;
        CrossingWidth = crossingWidth.Value;
        FlatbedWagon = flatbedWagon.Value;
        HornScaredMobs = hornScaredMobs.Value;
        UpgradeCatcher = upgradeCatcher.Value;
        DebugMode = debugMode.Value;
        // The namespace prefix is needed because this class's bool field FarTrack hides the type
        // of the same name. It is called after the field is set.
        Belvodex.FarTrack.Changed();
    }

    /// <summary>
    /// Gives the log every value in one line. Coal is shown per 1000 m, like the file, by
    /// multiplying CoalPer100 by DefaultTopSpeed.
    /// </summary>
    private static string Summary() =>
        $"top speed {TopSpeed:0.#} m/s, {CoalPer100 * DefaultTopSpeed:0.##} coal per 1000 m, coal up to {MaxCoal}, wagons up to {MaxWagons}, hits {Hits}, sure kill {SureKill}, portal wagon {PortalWagon}, " +
        $"pieces on a flatbed up to {MaxDeckPieces}, a deck {DeckHeight:0.##} m high with {DeckReachLeftRight:0.##} m past its sides and {DeckReachFrontBack:0.##} m past its ends, its pieces indestructible {DeckPiecesIndestructible}, smelters {DeckSmelters}, fires {DeckFires}, " +
        $"map track {MapTrack}, stations {MapStations}, trains {MapTrains}, supports at {SupportCost} percent of their price, track at {TrackCost} percent of its price, sure kill of players {SureKillPlayers}, " +
        $"hand cart up to {HandcartTopSpeed:0.#} m/s with 1 player and {HandcartTopSpeedTwo:0.#} m/s with 2, fuel {Fuel}, materials \"{Materials}\", beds on a flatbed {DeckBeds}, no storage on a flatbed {DeckNoStorage}, heavy trains {HeavyTrains} with a full load of {FullLoad:0}, rates x{HeavyRate:0.##}, coal x{HeavyCoal:0.##}, " +
        $"torches burn resin {TorchesBurnResin}, custom horns {CustomHorns}, crossings at {CrossingDistance:0} m and {CrossingWidth:0} m along the road, whistles heard {HornReach:0} m away, whistles scare mobs within {HornScareReach:0} m, low coal at {LowCoalPercent} percent, workshop reach {WorkshopReach:0} m, upgrades {Upgrades} with speed +{UpgradeSpeed:0}%, speeding up +{UpgradeAccel:0}%, coal -{UpgradeCoal:0}%, coal box +{UpgradeBox:0}%, brakes +{UpgradeBrake:0}%, wagons +{UpgradeWagons}, train owners {TrainOwners}, a way that backs up wins at {BackUpShare} percent of the way forward, far track {FarTrack}, wagons hold {WagonColumns} by {WagonRows}, track takes core wood {TrackTakesCoreWood}, flatbed wagon {FlatbedWagon}, mobs always scared \"{HornScaredMobs}\", cow catcher +{UpgradeCatcher:0}%, debug mode {DebugMode}";

    /// <summary>The packed form of Server, the format first: the server sends
    /// it to a player right after loading a world, and to everybody after a
    /// change in debug mode. Everything behind the version is read with a
    /// guard.</summary>
    public static ZPackage Pack(bool admin)
    {
        // The write order is the wire format. OnSettings reads it in the same order, and
        // everything after the version string with a length guard, so new values can only be
        // appended at the end and must be read there too. SupportCost goes out twice: first as the
        // old FreeSupports flag, true only at 0, then as an int near the end. A placeholder false
        // keeps the place of a value no longer sent. The admin argument differs per receiver, so
        // each peer gets its own package.
        var package = new ZPackage();
        package.Write(Format);
        package.Write(TopSpeed);
        package.Write(CoalPer100);
        package.Write(MaxCoal);
        package.Write(MaxWagons);
        package.Write((int)Hits);
        package.Write(SureKill);
        package.Write(PortalWagon);
        package.Write(MapTrack);
        package.Write(MapStations);
        package.Write(MapTrains);
        package.Write(RailPlugin.Host.Version);
        package.Write(MaxDeckPieces);
        package.Write(DeckHeight);
        package.Write(DeckReachLeftRight);
        package.Write(DeckReachFrontBack);
        package.Write(DeckPiecesIndestructible);
        package.Write(DeckSmelters);
        package.Write(DeckFires);
        package.Write(SupportCost <= 0); // the old FreeSupports
        package.Write(TrackCost);
        package.Write(SureKillPlayers);
        package.Write(HandcartTopSpeed);
        package.Write(HandcartTopSpeedTwo);
        package.Write(false); // a place no longer read
        package.Write(Fuel);
        package.Write(Materials);
        package.Write(DeckBeds);
        package.Write(DeckNoStorage);
        package.Write(HeavyTrains);
        package.Write(FullLoad);
        package.Write(HeavyRate);
        package.Write(HeavyCoal);
        package.Write(TorchesBurnResin);
        package.Write(CustomHorns);
        package.Write(CrossingDistance);
        package.Write(DebugMode);
        package.Write(admin);
        package.Write(HornReach);
        package.Write(TrackTakesCoreWood);
        package.Write(HornScareReach);
        package.Write(LowCoalPercent);
        package.Write(WorkshopReach);
        package.Write(Upgrades);
        package.Write(UpgradeSpeed);
        package.Write(UpgradeAccel);
        package.Write(UpgradeCoal);
        package.Write(UpgradeBox);
        package.Write(UpgradeBrake);
        package.Write(UpgradeWagons);
        package.Write(TrainOwners);
        package.Write(FarTrack);
        package.Write(WagonColumns);
        package.Write(WagonRows);
        package.Write(SupportCost);
        package.Write(CrossingWidth);
        package.Write(FlatbedWagon);
        package.Write(HornScaredMobs);
        package.Write(UpgradeCatcher);
        package.Write(BackUpShare);
        // The package is built anew on each call, so Changed calls Pack once per peer.
        return package;
    }

    /// <summary>Receives the settings of the server: the own file is not read.
    /// A format this version cannot read is refused; settings that arrive again
    /// in a session count at once.</summary>
    public static void OnSettings(long sender, ZPackage package)
    {
        // Only the machine that is the server may set these values; a package from any other
        // sender, or any package arriving on the server itself, is ignored.
        if (Network.IsServer || sender != Network.Server) return; // a server reads its own file

        // Settings that were already known mean this is a resend within the session, so the full
        // Applied refresh runs at the end.
        var changed = known;
        var format = package.ReadInt();
        // On a format mismatch known stays as it was. A client that never got settings keeps its
        // map items hidden, and one that did keeps the last values it got.
        if (format != Format)
        {
            RailPlugin.Log.LogWarning("rail settings: the server sent settings this version cannot read, the values of this machine stay");
            return;
        }

        // These values up to the version string are read without a guard; every package of this
        // format carries them.
        TopSpeed = package.ReadSingle();
        CoalPer100 = package.ReadSingle();
        MaxCoal = package.ReadInt();
        MaxWagons = package.ReadInt();
        Hits = (Hits)package.ReadInt();
        SureKill = package.ReadBool();
        PortalWagon = package.ReadBool();
        MapTrack = package.ReadBool();
        MapStations = package.ReadBool();
        MapTrains = package.ReadBool();
        ServerVersion = package.ReadString();
        // From here each read is guarded by GetPos() < Size(), so a shorter package from an older
        // server ends early without reading past its end. The missing values then take the
        // fallbacks written in each branch.
        if (package.GetPos() < package.Size())
            MaxDeckPieces = package.ReadInt();
        if (package.GetPos() < package.Size())
        {
            DeckHeight = package.ReadSingle();
            DeckReachLeftRight = package.ReadSingle();
            DeckReachFrontBack = package.ReadSingle();
            DeckPiecesIndestructible = package.ReadBool();
            DeckSmelters = package.ReadBool();
            DeckFires = package.ReadBool();
        }
        else
        {
            // When the deck values are absent, smelters and fires are allowed here, unlike the
            // false defaults of the file.
            DeckHeight = 4f;
            DeckReachLeftRight = 0.5f;
            DeckReachFrontBack = 0.5f;
            DeckPiecesIndestructible = false;
            DeckSmelters = true;
            DeckFires = true;
        }
        // The fallback of 100 is set first; it is kept only when the package ends before these two
        // values.
        SupportCost = 100;
        TrackCost = 100;
        if (package.GetPos() < package.Size())
        {
            // The old flag gives 0 or 100. A package that also carries the int near its end
            // overwrites this at the SupportCost read below: for example, SupportCost 40 is sent
            // as false, read here as 100 and then set to 40.
            SupportCost = package.ReadBool() ? 0 : 100; // the old FreeSupports
            TrackCost = package.ReadInt();
        }
        // The && pattern gives false when the package has ended, and reads the bool only when one
        // is there.
        SureKillPlayers = package.GetPos() < package.Size() && package.ReadBool();
        HandcartTopSpeed = 6f;
        HandcartTopSpeedTwo = DefaultTopSpeed;
        if (package.GetPos() < package.Size())
        {
            HandcartTopSpeed = package.ReadSingle();
            HandcartTopSpeedTwo = package.ReadSingle();
        }
        // Reads past the placeholder so that the values after it line up.
        if (package.GetPos() < package.Size()) package.ReadBool(); // no longer read
        Fuel = DefaultFuel;
        Materials = "";
        if (package.GetPos() < package.Size())
        {
            Fuel = package.ReadString();
            Materials = package.ReadString();
        }
        DeckBeds = package.GetPos() < package.Size() && package.ReadBool();
        DeckNoStorage = package.GetPos() < package.Size() && package.ReadBool();
        HeavyTrains = package.GetPos() < package.Size() && package.ReadBool();
        // Without these three values FullLoad, HeavyRate and HeavyCoal keep whatever they held
        // before; there is no fallback branch.
        if (package.GetPos() < package.Size())
        {
            FullLoad = package.ReadSingle();
            HeavyRate = package.ReadSingle();
            HeavyCoal = package.ReadSingle();
        }
        // The || pattern gives true when the package has ended, and reads the bool only when one
        // is there.
        TorchesBurnResin = package.GetPos() >= package.Size() || package.ReadBool();
        CustomHorns = package.GetPos() >= package.Size() || package.ReadBool();
        CrossingDistance = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultCrossingDistance;
        DebugMode = package.GetPos() < package.Size() && package.ReadBool();
        // The server decides this per receiver in Pack with IsAdmin; a package without it leaves
        // this machine as no admin.
        Admin = package.GetPos() < package.Size() && package.ReadBool();
        HornReach = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultHornReach;
        TrackTakesCoreWood = package.GetPos() >= package.Size() || package.ReadBool();
        HornScareReach = package.GetPos() < package.Size() ? package.ReadSingle() : 15f;
        LowCoalPercent = package.GetPos() < package.Size() ? package.ReadInt() : 10;
        WorkshopReach = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultWorkshopReach;
        // When the package has ended, Upgrades is false and every upgrade percent is 0, unlike the
        // defaults of the file.
        Upgrades = package.GetPos() < package.Size() && package.ReadBool();
        UpgradeSpeed = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
        UpgradeAccel = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
        UpgradeCoal = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
        UpgradeBox = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
        UpgradeBrake = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
        UpgradeWagons = package.GetPos() < package.Size() ? package.ReadInt() : 0;
        TrainOwners = package.GetPos() < package.Size() && package.ReadBool();
        FarTrack = package.GetPos() < package.Size() && package.ReadBool();
        // Runs right after FarTrack is read, so the track range follows the server's value before
        // the rest is applied.
        Belvodex.FarTrack.Mirror();
        WagonColumns = package.GetPos() < package.Size() ? package.ReadInt() : 6;
        WagonRows = package.GetPos() < package.Size() ? package.ReadInt() : 3;
        // Overwrites the value from the old flag when the exact percent was sent.
        if (package.GetPos() < package.Size()) SupportCost = package.ReadInt();
        CrossingWidth = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultCrossingWidth;
        FlatbedWagon = package.GetPos() >= package.Size() || package.ReadBool();
        HornScaredMobs = package.GetPos() < package.Size() ? package.ReadString() : "Bjorn, Unbjorn";
        UpgradeCatcher = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
        BackUpShare = package.GetPos() < package.Size() ? package.ReadInt() : 50;
        // Plain string comparison of the server's version with this one; an empty ServerVersion
        // never matches a set version.
        RailPlugin.Host.InSync = ServerVersion == RailPlugin.Host.Version;
        known = true;
        RailPlugin.Log.LogInfo($"rail settings from the server{(changed ? ", changed in the session" : "")}: {Summary()}, admin {Admin}");
        // The first package only refreshes hammer pieces and resizes wagons. A later one also
        // refreshes the map and the debug menu.
        if (changed) Applied();
        else
        {
            if (Pieces.OnHammer) Pieces.Show();
            WagonSize.Apply();
        }
    }

    /// <summary>When the file of this machine was last written, minimum when there is none.</summary>
    private static System.DateTime WriteTime()
    {
        // MinValue stands for no file; Watch compares it like any other time, so a deleted file
        // counts as a change once.
        if (file is null || !File.Exists(file.ConfigFilePath)) return System.DateTime.MinValue;
        return File.GetLastWriteTimeUtc(file.ConfigFilePath);
    }

    /// <summary>Once every WatchEvery seconds the server looks at the last
    /// write time of its file in debug mode and, when it changed, reads the
    /// file and resends the settings to every player. A bad file is skipped
    /// and its time kept, so it is not read again until it changes.</summary>
    public static void Watch()
    {
        // Time.time throttles the check to once every WatchEvery seconds (2 s): a call at 10.0 s
        // checks, and calls before 12.0 s return at once.
        if (!watching || Time.time < nextWatch) return;
        nextWatch = Time.time + WatchEvery;

        var written = WriteTime();
        // An unchanged write time means no disk read at all.
        if (written == fileTime) return;
        try { file!.Reload(); }
        catch (System.Exception e)
        {
            // Storing the failing file's time means it is skipped until it is written again,
            // instead of failing every 2 seconds.
            fileTime = written;
            RailPlugin.Log.LogWarning("rail debug: the changed file " + Path.GetFileName(file!.ConfigFilePath) + " could not be read, the values stay as they were: " + e.Message);
            return;
        }

        // The time is read again after the reload rather than reusing written; ReadServer and
        // Changed then send the new values.
        fileTime = WriteTime();
        ReadServer();
        Changed("the file changed");
    }

    /// <summary>A change that counted after the world started: the server logs
    /// it, sends the settings to every player and applies them.</summary>
    private static void Changed(string why)
    {
        // A file that turned DebugMode off stops the watching here. Once off, it comes back only
        // through Load.
        watching = DebugMode;
        RailPlugin.Log.LogInfo("rail debug: " + why + ", the settings go to every player: " + Summary());
        // Each peer gets a package with its own admin flag. The server's own machine does not get
        // one; Applied below covers it.
        foreach (var peer in ZNet.instance.GetPeers())
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "bf_rail_settings", Pack(IsAdmin(peer.m_uid)));
        Applied();
    }

    /// <summary>Applies changed settings on the server and on a machine as
    /// well.</summary>
    public static void Applied()
    {
        // While the hammer shows rail pieces they are rebuilt with the new prices and switches. A
        // dedicated server has no hammer, so it only recomputes the prices.
        if (Pieces.OnHammer) Pieces.Show();
        else if (ZNet.instance.IsDedicated()) Pieces.Prices();
        // Only a machine with a screen has a map to redraw.
        if (!ZNet.instance.IsDedicated()) RailMap.Switched();
        WagonSize.Apply();
        DebugMenu.Refresh();
    }

    /// <summary>Whether the sender is an admin of the world: a connection by
    /// the game's admin list, and the machine of the server itself always.</summary>
    public static bool IsAdmin(long sender)
    {
        var peer = ZNet.instance.GetPeer(sender);
        // A connected peer counts as admin when the host name of its socket is in the game's admin
        // list.
        if (peer is not null) return ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_socket.GetHostName());
        // With no peer for the id, the sender counts as admin only when it is this machine's own
        // session id, meaning the server itself; any other unknown id is refused.
        return sender == ZDOMan.GetSessionID();
    }

    /// <summary>Checks the debug switch and the admin status of a sender and
    /// tells the sender when either is missing.</summary>
    private static bool Allowed(long sender, string what)
    {
        // DebugMode is checked before admin status, so a non-admin sending with debug off gets the
        // debug_off answer.
        if (!DebugMode)
        {
            RailPlugin.Log.LogInfo("rail debug: " + RailAsk.Who(sender) + " wanted to " + what + ", DebugMode is off");
            Network.Tell(sender, Text.Pack("debug_off"));
            return false;
        }
        if (!IsAdmin(sender))
        {
            RailPlugin.Log.LogWarning("rail debug: " + RailAsk.Who(sender) + " wanted to " + what + " and is no admin");
            Network.Tell(sender, Text.Pack("debug_admins"));
            return false;
        }
        return true;
    }

    /// <summary>The menu of an entry.</summary>
    private static Kind KindOf(ConfigEntryBase entry)
    {
        // Decides how the admin menu edits an entry; OnAskValues sends it as an int.
        var type = entry.SettingType;
        var range = entry.Description.AcceptableValues;
        if (type == typeof(bool)) return Kind.Toggle;
        // An int or float entry without a range falls through to Words, which is edited as text.
        if (type == typeof(int) && range is AcceptableValueRange<int>) return Kind.Whole;
        if (type == typeof(float) && range is AcceptableValueRange<float>) return Kind.Number;
        // Enums become Choice, and their names go to the menu in OnAskValues. Everything else,
        // such as strings, is Words.
        return type.IsEnum ? Kind.Choice : Kind.Words;
    }

    /// <summary>Answers an admin's request for the settings, per entry: the
    /// key, the kind, the value as written in the file, the range, the names
    /// and the description of the entry.</summary>
    public static void OnAskValues(long sender)
    {
        // A client never answers, and a server answers only requests that pass Allowed.
        if (!Network.IsServer || !Allowed(sender, "open the rail settings menu")) return;
        var pack = new ZPackage();
        // The count comes first, then seven fields per entry in a fixed order. The menu must read
        // them in the same order.
        pack.Write(serverEntries.Count);
        foreach (var entry in serverEntries)
        {
            var kind = KindOf(entry);
            // Entries without a range send 0 and 0.
            float min = 0, max = 0;
            if (entry.Description.AcceptableValues is AcceptableValueRange<int> whole)
            { min = whole.MinValue; max = whole.MaxValue; }
            else if (entry.Description.AcceptableValues is AcceptableValueRange<float> number)
            { min = number.MinValue; max = number.MaxValue; }
            pack.Write(entry.Definition.Key);
            pack.Write((int)kind);
            // The value goes as BepInEx text, the same form OnSet hands back to
            // SetSerializedValue, so any type works through one string.
            pack.Write(entry.GetSerializedValue());
            pack.Write(min);
            pack.Write(max);
            // Enum names are joined with |; every other kind sends an empty string.
            pack.Write(kind == Kind.Choice ? string.Join("|", Enum.GetNames(entry.SettingType)) : "");
            pack.Write(entry.Description.Description);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_rail_values", pack);
    }

    /// <summary>Receives a setting of the settings menu of an admin: the
    /// entry is set as written in the file, then saved and sent.</summary>
    public static void OnSet(long sender, string key, string value)
    {
        // The same checks as OnAskValues. A refused set still goes into the log, with its key and
        // value, through Allowed.
        if (!Network.IsServer || !Allowed(sender, "set " + key + " to " + value)) return;
        // Only keys from serverEntries are accepted, so DebugMode and the local sections cannot be
        // changed from the menu.
        var entry = serverEntries.FirstOrDefault(e => e.Definition.Key == key);
        if (entry is null)
        {
            RailPlugin.Log.LogWarning("rail debug: " + RailAsk.Who(sender) + " wanted to set " + key + ", the section Server has no such entry");
            return;
        }
        var before = entry.GetSerializedValue();
        // BepInEx parses the text and applies the entry's acceptable range.
        entry.SetSerializedValue(value);
        if (entry.GetSerializedValue() == before) // the manager kept its value
        {
            // The admin is told only when the text differed from the old value. Setting TopSpeed
            // to 10 while it is 10 only writes a log line.
            if (value != before) Network.Tell(sender, Text.Pack("debug_kept", ("key", key), ("value", value)));
            RailPlugin.Log.LogInfo("rail debug: " + RailAsk.Who(sender) + " set " + key + " to " + value + ", it stays " + before);
            return;
        }
        // Save writes the file and sends the new values to every player.
        Save(RailAsk.Who(sender) + " set " + key + " from " + before + " to " + entry.GetSerializedValue());
    }

    /// <summary>Sets an entry by its key and writes the file and sends it to
    /// the world, the parsing SetSerializedValue does; for the self test of the
    /// dedicated server.</summary>
    public static string SetForTest(string key, string value)
    {
        // No debug or admin check is made here, unlike OnSet.
        var entry = serverEntries.FirstOrDefault(e => e.Definition.Key == key);
        if (entry is null) return "no: the section Server has no entry " + key;
        var before = entry.GetSerializedValue();
        entry.SetSerializedValue(value);
        // An unchanged value is not saved or sent, but still gets an ok answer with the value it
        // holds.
        if (entry.GetSerializedValue() != before) Save("a scenario set " + key + " from " + before + " to " + entry.GetSerializedValue());
        return "ok: " + key + " is " + entry.GetSerializedValue();
    }

    /// <summary>Writes the file and sends the settings to every player.</summary>
    private static void Save(string why)
    {
        // The file is written first, so the change survives a restart.
        file!.Save();
        // Taking the new write time stops Watch from reading this save again as an outside change.
        fileTime = WriteTime();
        // The fields are filled from the entries that were just changed, before Changed packs them
        // for every peer.
        ReadServer();
        Changed(why);
    }
}
