/*
 * Keeps every rail setting in static fields that the rest of the mod reads. The fields are filled
 * from a BepInEx config file and, on a client, replaced by the values the server sends. Bind
 * creates the entries once, and Load reads them into the fields; ReadOwn binds too but reads only
 * the health lines. ReadServer copies the Server section, while OnChanged refreshes the other
 * sections as they change. Pack and OnSettings write and read the same field order over the
 * bf_rail_settings RPC, and the later fields are optional, so a shorter package still reads. With
 * DebugMode on, the server polls its own file through Watch and takes admin edits through
 * OnAskValues and OnSet, then sends the new values to every peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Belvodex
{
    public static class Settings
    {
        /// <summary>
        /// Load and ReadOwn both place this file in Paths.ConfigPath, the config folder of BepInEx.
        /// </summary>
        public const string FileName = "modder.railroads.cfg";
        // the format of the package of the settings RPC
        private const int Format = 2;
        /// <summary>
        /// Besides the default top speed, this 10 is the factor between coal per 100 m and per 1000
        /// m, and a plain 10 in a few defaults and ranges below.
        /// </summary>
        public const float DefaultTopSpeed = 10f;
        /// <summary>
        /// Set from each package the server sends, then compared with this machine's version to
        /// decide Host.InSync. It stays empty on a server.
        /// </summary>
        public static string ServerVersion = "";
        /// <summary>
        /// The public fields hold the values in force: the own file's on a server, and the server's
        /// on a client once OnSettings has run. Their initial values serve until Load or OnSettings
        /// replaces them.
        /// </summary>
        public static float TopSpeed = 10f;
        /// <summary>
        /// Coal burned per 100 m, which ReadServer gets by dividing the per 1000 m entry by 10: an
        /// entry of 10 gives 1. At 0 or less, FreeCoal is true.
        /// </summary>
        public static float CoalPer100 = 1f;
        public static int MaxCoal = 100;
        public static int MaxWagons = 4;
        public static Hits Hits = Hits.Everything;
        public static bool SureKill = true;
        public static bool PortalWagon = true;
        public static int MaxDeckPieces = 100;
        public static float DeckHeight = 4f;
        public static float DeckReachLeftRight = 0.5f;
        public static float DeckReachFrontBack = 0.5f;
        public static bool SureKillPlayers;
        public static bool DeckPiecesIndestructible;
        public static bool DeckSmelters;
        public static bool DeckFires;
        public static bool MapTrack = true;
        public static bool MapStations = true;
        public static bool MapTrains = true;
        public static bool FreeSupports;
        public static int TrackCost = 100;
        public static KeyboardShortcut LegsKey = new KeyboardShortcut(KeyCode.G);
        public static Legs.Kind LegsKind = Legs.Kind.None;
        public static KeyboardShortcut HornKey = new KeyboardShortcut(KeyCode.H);
        public static string PolesButton = ""; // a button of the game, like JoyAltPlace for poles
        public static string HornSound = "";
        public static float HandcartTopSpeed = 6f;
        public static float HandcartTopSpeedTwo = DefaultTopSpeed;
        public static bool HealthLines = true;
        public static bool DeckBeds;
        public static bool DeckNoStorage;
        public static bool HeavyTrains;
        /// <summary>
        /// Already multiplied by the wagon count: the default 1250 per wagon times 4 wagons gives
        /// this 5000.
        /// </summary>
        public static float FullLoad = 5000f;
        public static float HeavyRate = 0.5f;
        public static float HeavyCoal = 2f;
        public const string DefaultFuel = "Coal";
        /// <summary>
        /// A prefab name. ReadServer trims the one from the file, while OnSettings takes a received
        /// one exactly as sent.
        /// </summary>
        public static string Fuel = DefaultFuel;
        /// <summary>
        /// The raw text of the Materials entry. This class does not parse it.
        /// </summary>
        public static string Materials = "";
        public static bool TorchesBurnResin = true;
        public static bool CustomHorns = true;
        public static KeyboardShortcut MenuKey = new KeyboardShortcut(KeyCode.J);
        /// <summary>
        /// This player's own choices from the Map section. The Show properties combine them with
        /// the server's permission and with known.
        /// </summary>
        private static bool showTrack = true;
        private static bool showStations = true;
        private static bool showTrains = true;
        /// <summary>
        /// Bind fills this with every Server entry but DebugMode. OnAskValues lists exactly these
        /// and OnSet changes only these, so the menu can never set DebugMode.
        /// </summary>
        private static List<ConfigEntryBase> serverEntries = new List<ConfigEntryBase>();
        /// <summary>
        /// Null until the first Bind. Load and ReadOwn test it so that entries are bound only once.
        /// </summary>
        private static ConfigFile file;
        private static ConfigEntry<float> topSpeed;
        private static ConfigEntry<float> coalPer1000;
        public const float DefaultCrossingDistance = 50f;
        public static float CrossingDistance = 50f;
        public static bool DebugMode;
        /// <summary>
        /// On the server this is always true. On a client it is the flag the server packed for this
        /// peer.
        /// </summary>
        public static bool Admin;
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
        private static ConfigEntry<Legs.Kind> legsKind;
        private static ConfigEntry<bool> freeSupports;
        private static ConfigEntry<int> trackCost;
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
        private static ConfigEntry<bool> debugMode;
        private static ConfigEntry<KeyboardShortcut> menuKey;
        /// <summary>
        /// Appended to the description of every Server entry except DebugMode, whose own text says
        /// when it counts.
        /// </summary>
        private const string Later = " A change counts from the next start of a world, or at once with DebugMode on. "
            + "On a server only the value of the server counts.";
        private static bool known; // the settings of the world are real
        private static string carried; // a log line of the carried over per 100 m entry, written once the log is up
        /// <summary>
        /// Seconds between two checks of the file's write time in Watch.
        /// </summary>
        private const float WatchEvery = 2f;
        /// <summary>
        /// True only on a server with DebugMode on. Load and Changed set it, and Watch does nothing
        /// while it is false.
        /// </summary>
        private static bool watching;
        /// <summary>
        /// The write time seen at the last read or own save. Updating it after OnSet saves keeps
        /// Watch from taking that save for an outside edit.
        /// </summary>
        private static DateTime fileTime;
        private static float nextWatch;

        public static bool FreeCoal => CoalPer100 <= 0f;
        /// <summary>
        /// All three must hold. On a client known stays false until the first package arrives, so
        /// the track does not show before the server's permission is known.
        /// </summary>
        public static bool ShowTrack => known && MapTrack && showTrack;
        public static bool ShowStations => known && MapStations && showStations;
        public static bool ShowTrains => known && MapTrains && showTrains;

        /// <summary>
        /// Binding an entry also takes the value already in the file, if there is one. Every
        /// ConfigEntry field here is null until this runs, which is why Load and ReadOwn call it
        /// when file is null.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            topSpeed = config.Bind<float>("Server", "TopSpeed", DefaultTopSpeed,
                new ConfigDescription("The top speed of a train in m/s, sent or driven." + Later, new AcceptableValueRange<float>(2f, 40f)));

            // The default of 10 per 1000 m becomes 1 per 100 m in ReadServer, and the range allows
            // 0 to 50.
            coalPer1000 = config.Bind<float>("Server", "CoalPer1000Meters", DefaultTopSpeed,
                new ConfigDescription("The coal a moving train burns per 1000 m. With 0 trains need no coal." + Later,
                    new AcceptableValueRange<float>(0f, DefaultCrossingDistance)));

            maxCoal = config.Bind<int>("Server", "MaxCoal", 100,
                new ConfigDescription("The most coal a locomotive holds." + Later, new AcceptableValueRange<int>(20, 500)));

            maxWagons = config.Bind<int>("Server", "MaxWagons", 4,
                new ConfigDescription("The most wagons a train pulls." + Later, new AcceptableValueRange<int>(0, 8)));

            hits = config.Bind<Hits>("Server", "Hits", Hits.Everything,
                "What a moving train hits: Everything, MobsOnly leaves players and tamed animals alone, Nothing." + Later);

            sureKill = config.Bind<bool>("Server", "SureKill", true,
                "A train at 9.5 m/s or faster kills any mob it hits, a boss too. Off, it only does the damage of a rolling log." + Later);

            portalWagon = config.Bind<bool>("Server", "PortalWagon", true,
                "The portal wagon can be built and pairs with a portal, and a portal can be built on a flatbed." +
                    " A world with portals off has none anyway." + Later);

            maxDeckPieces = config.Bind<int>("Server", "MaxDeckPieces", 100,
                new ConfigDescription("The most pieces players build on one flatbed wagon. With 0 nothing is built on it." + Later,
                    new AcceptableValueRange<int>(0, 200)));
            deckHeight = config.Bind<float>("Server", "DeckHeight", 4f,
                new ConfigDescription("How high over the deck of a flatbed wagon a piece may reach, in m." + Later,
                    new AcceptableValueRange<float>(2f, 12f)));
            deckReachLeftRight = config.Bind<float>("Server", "DeckReachLeftRight", 0.5f,
                new ConfigDescription("How far past the left and the right edge of the deck of a flatbed wagon a piece may reach, in m."
                    + Later, new AcceptableValueRange<float>(0f, 2f)));
            deckReachFrontBack = config.Bind<float>("Server", "DeckReachFrontBack", 0.5f,
                new ConfigDescription("How far past the front and the back edge of the deck of a flatbed wagon a piece may reach," +
                    " in m, toward the next wagon." + Later, new AcceptableValueRange<float>(0f, 2f)));
            deckPiecesIndestructible = config.Bind<bool>("Server", "DeckPiecesIndestructible", false,
                "What is built on a flatbed wagon takes no damage from hits, fire or weather, like the train itself." +
                    " The hammer still removes it." + Later);
            deckSmelters = config.Bind<bool>("Server", "DeckSmelters", false,
                "A smelter, a blast furnace, a charcoal kiln, a windmill, a spinning wheel, an eitr refinery and" +
                    " an obliterator can be built on a flatbed wagon." + Later);
            deckFires = config.Bind<bool>("Server", "DeckFires", false,
                "A campfire, a bonfire, a hearth and a brazier can be built on a flatbed wagon." +
                    " Torches always can." + Later);
            mapTrack = config.Bind<bool>("Server", "MapTrack", true, "Players may see the track on the map." + Later);
            mapStations = config.Bind<bool>("Server", "MapStations", true, "Players may see the stations on the map." + Later);
            mapTrains = config.Bind<bool>("Server", "MapTrains", true, "Players may see the trains on the map." + Later);
            ownTrack = config.Bind<bool>("Map", "ShowTrack", true, "The track shows on your map.");
            ownStations = config.Bind<bool>("Map", "ShowStations", true, "The stations show on your map.");
            ownTrains = config.Bind<bool>("Map", "ShowTrains", true, "The trains show on your map.");
            // The Build entries PolesKey, Poles and PolesButton feed the fields LegsKey, LegsKind
            // and PolesButton.
            legsKey = config.Bind<KeyboardShortcut>("Build", "PolesKey", new KeyboardShortcut(KeyCode.G),
                "While track or a station is on the hammer, this key goes through the poles placed under it: none, wood, core wood, iron.");
            legsKind = config.Bind<Legs.Kind>("Build", "Poles", Legs.Kind.None,
                "The poles placed under new track and stations: None, Wood, CoreWood or Iron. The key PolesKey changes it in the game.");
            polesButton = config.Bind<string>("Build", "PolesButton", "",
                "A button of the game that does what PolesKey does, for a controller with no keyboard, like JoyAltPlace. "
                    + "The names are those of ZInput. Empty, only the key works.");
            freeSupports = config.Bind<bool>("Server", "FreeSupports", false,
                "The poles and beams placed under track and stations cost nothing, and give nothing back when removed." + Later);
            // A range of 0 to 1000 percent. Here 0 means free, and 100 keeps the normal price.
            trackCost = config.Bind<int>("Server", "TrackCost", 100,
                new ConfigDescription("The price of track pieces in percent of their normal price." +
                    " 0 makes track free, any other value costs at least 1 of each material." +
                    " A removed piece gives back what it was paid with." + Later,
                    new AcceptableValueRange<int>(0, 1000)));
            sureKillPlayers = config.Bind<bool>("Server", "SureKillPlayers", false,
                "A train at 9.5 m/s or faster kills a player it hits too, whatever the PvP setting. Only with Hits as Everything." + Later);
            hornKey = config.Bind<KeyboardShortcut>("Drive", "HornKey", new KeyboardShortcut(KeyCode.H),
                "On the bench of a locomotive, this key blows its whistle.");
            hornSound = config.Bind<string>("Drive", "HornSound", "",
                "A sound file of your own for the whistle, WAV, OGG or MP3, up to 2 MB and 10 s: an absolute path, or one" +
                    " from the BepInEx folder of the profile. Every player hears it when you blow the horn or send a train." +
                    " Empty, the built-in whistle.");
            handcartTopSpeed = config.Bind<float>("Server", "HandcartTopSpeed", 6f,
                new ConfigDescription("The top speed of a hand cart in m/s that 1 player pumps." + Later,
                    new AcceptableValueRange<float>(2f, 40f)));
            handcartTopSpeedTwo = config.Bind<float>("Server", "HandcartTopSpeedTwo", DefaultTopSpeed,
                new ConfigDescription("The top speed of a hand cart in m/s that 2 players pump in turns." + Later,
                    new AcceptableValueRange<float>(2f, 40f)));
            // Trimmed by ReadServer before use.
            fuel = config.Bind<string>("Server", "Fuel", DefaultFuel,
                "The item a locomotive burns, by the name of its prefab, like Coal, Wood or Resin." +
                    " A name the game does not know means Coal." + Later);
            materials = config.Bind<string>("Server", "Materials", "",
                "The materials of rail pieces, in place of their normal price and of TrackCost," +
                    " like bf_track_straight = Wood 4, Stone 2; bf_locomotive = Bronze 10." +
                    " A piece and its materials by the names of their prefabs, pieces apart with a semicolon." +
                    " The log line \"rail materials\" lists every piece with its price." +
                    " Empty keeps every price." + Later);
            deckBeds = config.Bind<bool>("Server", "DeckBeds", false,
                "A bed can be built on a flatbed wagon. Its spawn point goes along with the train." + Later);
            healthLines = config.Bind<bool>("Feedback", "HealthLines", true,
                "Rail writes lines for a report of lag: the computer, the frame times, where your character is" +
                    " and the ping. They stay in rail-health.log and LogOutput.log on this computer, you can add" +
                    " rail-health.log to a bug report on bugs.example. Off, rail writes none of them.");
            deckNoStorage = config.Bind<bool>("Server", "DeckNoStorage", false,
                "No chest or other storage can be built on a flatbed wagon. Those already built stay." + Later);
            // The entry defaults to true, while the field starts false and OnSettings reads false
            // when a package ends before this flag.
            heavyTrains = config.Bind<bool>("Server", "HeavyTrains", true,
                "Load and slopes count: a loaded train speeds up and brakes slower and burns more coal, and a climb" +
                    " lowers the speed it can hold. Off, every train goes the same." + Later);
            // ReadServer multiplies this by MaxWagons, with at least 1 wagon: 1250 with 4 wagons
            // gives 5000, and with 0 wagons it gives 1250.
            fullLoadPerWagon = config.Bind<float>("Server", "FullLoadPerWagon", 1250f,
                new ConfigDescription("Times MaxWagons, the weight at which a train has HeavyRate and HeavyCoal." +
                    " More weight changes nothing more." + Later, new AcceptableValueRange<float>(100f, 25000f)));
            heavyRate = config.Bind<float>("Server", "HeavyRate", 0.5f,
                new ConfigDescription("How fast a train with a full load speeds up and brakes, as a share of an empty one." +
                    Later, new AcceptableValueRange<float>(0.2f, 1f)));
            heavyCoal = config.Bind<float>("Server", "HeavyCoal", 2f,
                new ConfigDescription("How many times the coal of an empty train a train with a full load burns." +
                    Later, new AcceptableValueRange<float>(1f, 5f)));
            torchesBurnResin = config.Bind<bool>("Server", "TorchesBurnResin", true,
                "The torches of locomotives and wagons burn resin and go out without it." +
                    " Off, they burn all the time and take no resin." + Later);
            customHorns = config.Bind<bool>("Server", "CustomHorns", true,
                "Players may blow a whistle sound of their own, the setting HornSound." +
                    " Off, every locomotive blows the built-in whistle." + Later);
            crossingDistance = config.Bind<float>("Server", "CrossingDistance", DefaultCrossingDistance,
                new ConfigDescription("How far along the track a train is when the crossing lights start and the barrier comes down," +
                    " in meters." + Later,
                    new AcceptableValueRange<float>(DefaultTopSpeed, 200f)));
            // Kept out of serverEntries. Load starts watching the file only when this is already
            // on at load time.
            debugMode = config.Bind<bool>("Server", "DebugMode", false,
                "Admins open the rail settings menu with MenuKey or a button of the pause menu, and every value of" +
                    " this section counts at once for every player. The server also reads a change of this file within" +
                    " 2 seconds. Only this file changes DebugMode itself, the menu does not show it. Turning it on" +
                    " counts from the next start of a world or rail version.");
            menuKey = config.Bind<KeyboardShortcut>("Debug", "MenuKey", new KeyboardShortcut(KeyCode.J),
                "With DebugMode on the server, this key opens and closes the rail settings menu of an admin.");

            // the entries an admin changes in the menu: all of Server but DebugMode, which only the file changes
            serverEntries = config.Where(pair => pair.Key.Section == "Server" && pair.Value != debugMode)
                .Select(pair => pair.Value).ToList();
            // CarryOver writes coalPer1000, so it must run after that entry is bound. It runs
            // before OnChanged is subscribed, so its writes fire no handler here.
            CarryOver(config);

            // OnChanged acts only on the Build, Debug, Drive and Map sections. Server values reach
            // the fields through ReadServer instead.
            config.SettingChanged += OnChanged;
            // Set only after every entry exists, so a Bind that throws leaves file null and the
            // next Load or ReadOwn binds a fresh file.
            file = config;
        }

        // entries of earlier versions that this one no longer reads
        private static readonly ConfigDefinition[] Gone =
        {
            new ConfigDefinition("Build", "TrainSideKey"),
            new ConfigDefinition("Feedback", "SendLogsWithFeedback"),
            new ConfigDefinition("Server", "Feedback"),
            new ConfigDefinition("Server", "FeedbackServerLogs"),
        };

        /// <summary>
        /// Works on the lines of the file that no bound entry claimed, which BepInEx keeps behind a
        /// non-public property, so it is reached by reflection. If the property is not found,
        /// nothing is removed or carried over.
        /// </summary>
        private static void CarryOver(ConfigFile config)
        {
            try
            {
                var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                    as Dictionary<ConfigDefinition, string>;
                // settings a later version removed leave the file
                if (orphaned != null && Gone.Count(orphaned.Remove) > 0)
                    config.Save();
                // the old per 100 m entry carries over once to CoalPer1000Meters
                var key = new ConfigDefinition("Server", "CoalPer100Meters");
                // Without the old entry nothing more happens. A file is saved here only if one of
                // the Gone entries was removed above.
                if (orphaned == null || !orphaned.TryGetValue(key, out var value)) return;
                // Removed before parsing, so even an unreadable old value leaves the file at the
                // save below.
                orphaned.Remove(key);
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var per100))
                {
                    // A value of 1.5 per 100 m becomes 15 per 1000 m, and a value of 8 would give
                    // 80, which the clamp lowers to 50.
                    coalPer1000.Value = Mathf.Clamp(per100 * DefaultTopSpeed, 0f, DefaultCrossingDistance);
                    // the log is not up while Load runs
                    carried = $"rail settings: CoalPer100Meters {per100:0.##} of the file is CoalPer1000Meters {coalPer1000.Value:0.##} now";
                }
                // Writes the file without the old line, and with the new value if one was parsed.
                config.Save();
            }
            catch (Exception ex)
            {
                // A failure is kept in carried as well, and Load logs it in the same way as a
                // successful carry-over.
                carried = "rail settings: the old entry CoalPer100Meters could not be carried over: " + ex.Message;
            }
        }

        /// <summary>
        /// Re-reads every field of the section that changed, not only the changed entry. A change
        /// in the Server section is ignored here.
        /// </summary>
        private static void OnChanged(object sender, SettingChangedEventArgs change)
        {
            if (change.ChangedSetting.Definition.Section == "Build")
            {
                LegsKey = legsKey.Value;
                LegsKind = legsKind.Value;
                PolesButton = polesButton.Value;
            }
            else if (change.ChangedSetting.Definition.Section == "Debug")
                MenuKey = menuKey.Value;
            else if (change.ChangedSetting.Definition.Section == "Drive")
            {
                HornKey = hornKey.Value;
                // The sound is reloaded only when the path really differs, so a change to HornKey
                // alone does not reload it.
                if (HornSound != hornSound.Value) { HornSound = hornSound.Value; Horn.Reload(); }
            }
            else if (change.ChangedSetting.Definition.Section == "Map")
            {
                showTrack = ownTrack.Value;
                showStations = ownStations.Value;
                showTrains = ownTrains.Value;
                // Called after all three flags are set, so the map redraws with the new choice.
                RailMap.Switched();
            }
        }

        // the poles key changes the kind and writes it to the file
        public static void SetLegs(Legs.Kind kind)
        {
            // The field is set first, so the new kind counts even before Bind. Writing the entry
            // then raises SettingChanged, which sets LegsKind again to the same kind.
            LegsKind = kind;
            // legsKind is null until Bind has run.
            if (legsKind != null) legsKind.Value = kind;
        }

        /// <summary>
        /// Reads only HealthLines, binding the file first if needed. The other fields keep their
        /// initial values until Load.
        /// </summary>
        public static void ReadOwn() { if (file == null) Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true)); HealthLines = healthLines.Value; }

        /// <summary>
        /// Reads the file into the fields and starts this machine's session state. A client's
        /// server fields are replaced later by OnSettings.
        /// </summary>
        public static void Load()
        {
            try
            {
                // The first call binds, which reads the file. Later calls read it again from disk,
                // or write it anew if it was deleted.
                if (file == null)
                    Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true));
                else if (File.Exists(file.ConfigFilePath))
                    file.Reload();
                else
                    file.Save();
                // On a client this fills the server fields from the own file too, as values to use
                // until the server's package arrives.
                ReadServer();
                showTrack = ownTrack.Value;
                showStations = ownStations.Value;
                showTrains = ownTrains.Value;
                LegsKey = legsKey.Value;
                LegsKind = legsKind.Value;
                PolesButton = polesButton.Value;
                HornKey = hornKey.Value;
                HornSound = hornSound.Value;
                HealthLines = healthLines.Value;
                MenuKey = menuKey.Value;
                // The baseline that Watch compares against.
                fileTime = WriteTime();
            }
            catch (Exception ex)
            {
                // After a failure, the fields set before the failing step keep their new values
                // and the rest keep their old ones. The session state below is still set.
                RailPlugin.Log.LogWarning("rail settings: the file " + FileName + " could not be read, the values stay as they were: " + ex.Message);
            }

            // A server's own values are real at once. A client waits for OnSettings.
            known = Network.IsServer;
            Admin = Network.IsServer;
            // Assumed in sync until a server package makes the version comparison.
            RailPlugin.Host.InSync = true;
            // The carry-over line from Bind is logged here, once, since the log was not up when it
            // was written.
            if (carried != null)
            {
                RailPlugin.Log.LogInfo(carried);
                carried = null;
            }
            RailPlugin.Log.LogInfo("rail settings of this machine: " + Summary());
            // Since Watch returns early while this is false, a DebugMode turned on later in the
            // file goes unnoticed until the next Load.
            watching = DebugMode && Network.IsServer;
        }

        /// <summary>
        /// Copies the Server section into the fields, including DebugMode, which only the file can
        /// change.
        /// </summary>
        private static void ReadServer()
        {
            TopSpeed = topSpeed.Value;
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
            FreeSupports = freeSupports.Value;
            TrackCost = trackCost.Value;
            SureKillPlayers = sureKillPlayers.Value;
            HandcartTopSpeed = handcartTopSpeed.Value;
            HandcartTopSpeedTwo = handcartTopSpeedTwo.Value;
            // A value of " Wood " becomes "Wood".
            Fuel = fuel.Value.Trim();
            Materials = materials.Value;
            DeckBeds = deckBeds.Value;
            DeckNoStorage = deckNoStorage.Value;
            HeavyTrains = heavyTrains.Value;
            FullLoad = fullLoadPerWagon.Value * Math.Max(1, MaxWagons);
            HeavyRate = heavyRate.Value;
            HeavyCoal = heavyCoal.Value;
            TorchesBurnResin = torchesBurnResin.Value;
            CustomHorns = customHorns.Value;
            CrossingDistance = crossingDistance.Value;
            DebugMode = debugMode.Value;
            // Dividing by 10 turns the per 1000 m entry into per 100 m: 15 becomes 1.5.
            CoalPer100 = coalPer1000.Value / DefaultTopSpeed;
        }

        /// <summary>
        /// Turns coal back into per 1000 m for the log, so the line reads in the unit of the entry.
        /// </summary>
        private static string Summary() =>
            $"top speed {TopSpeed:0.#} m/s, {CoalPer100 * DefaultTopSpeed:0.##} coal per 1000 m, coal up to {MaxCoal}, wagons up to {MaxWagons}, " +
            $"hits {Hits}, sure kill {SureKill}, portal wagon {PortalWagon}, pieces on a flatbed up to {MaxDeckPieces}, " +
            $"a deck {DeckHeight:0.##} m high with {DeckReachLeftRight:0.##} m past its sides and " +
            $"{DeckReachFrontBack:0.##} m past its ends, its pieces indestructible {DeckPiecesIndestructible}, " +
            $"smelters {DeckSmelters}, fires {DeckFires}, " +
            $"map track {MapTrack}, stations {MapStations}, trains {MapTrains}, free supports {FreeSupports}, " +
            $"track at {TrackCost} percent of its price, sure kill of players {SureKillPlayers}, " +
            $"hand cart up to {HandcartTopSpeed:0.#} m/s with 1 player and {HandcartTopSpeedTwo:0.#} m/s with 2, " +
            $"fuel {Fuel}, materials \"{Materials}\", beds on a flatbed {DeckBeds}, no storage on a flatbed {DeckNoStorage}, heavy trains {HeavyTrains} with a full load of {FullLoad:0}, " +
            $"rates x{HeavyRate:0.##}, coal x{HeavyCoal:0.##}, torches burn resin {TorchesBurnResin}, custom horns {CustomHorns}, crossings at {CrossingDistance:0} m, debug mode {DebugMode}";

        // health lines is machine property: every machine writes its own, they are not in the package
        public static ZPackage Pack(bool admin)
        {
            // The write order must match the read order in OnSettings exactly. Format comes first
            // so a reader can refuse a package it cannot read.
            var pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(TopSpeed);
            pkg.Write(CoalPer100);
            pkg.Write(MaxCoal);
            pkg.Write(MaxWagons);
            pkg.Write((int)Hits);
            pkg.Write(SureKill);
            pkg.Write(PortalWagon);
            pkg.Write(MapTrack);
            pkg.Write(MapStations);
            pkg.Write(MapTrains);
            // The version sits among the settings, and OnSettings reads it into ServerVersion at
            // the same position.
            pkg.Write(RailPlugin.Host.Version);
            pkg.Write(MaxDeckPieces);
            pkg.Write(DeckHeight);
            pkg.Write(DeckReachLeftRight);
            pkg.Write(DeckReachFrontBack);
            pkg.Write(DeckPiecesIndestructible);
            pkg.Write(DeckSmelters);
            pkg.Write(DeckFires);
            pkg.Write(FreeSupports);
            pkg.Write(TrackCost);
            pkg.Write(SureKillPlayers);
            pkg.Write(HandcartTopSpeed);
            pkg.Write(HandcartTopSpeedTwo);
            pkg.Write(false); // unused, kept for the format
            pkg.Write(Fuel);
            pkg.Write(Materials);
            pkg.Write(DeckBeds);
            pkg.Write(DeckNoStorage);
            pkg.Write(HeavyTrains);
            pkg.Write(FullLoad);
            pkg.Write(HeavyRate);
            pkg.Write(HeavyCoal);
            pkg.Write(TorchesBurnResin);
            pkg.Write(CustomHorns);
            pkg.Write(CrossingDistance);
            pkg.Write(DebugMode);
            // The admin flag is per recipient, which is why Changed packs a package for each peer.
            pkg.Write(admin);
            return pkg;
        }

        /// <summary>
        /// The client side of bf_rail_settings. It reads the fields in Pack's order and tolerates a
        /// package that ends early.
        /// </summary>
        public static void OnSettings(long sender, ZPackage package)
        {
            // Ignored on a server and from any sender other than the server.
            if (Network.IsServer || sender != Network.Server) return;
            // True when settings were already known, that is, when a package arrived earlier in
            // this session. Only then are the changes applied at the end.
            var changed = known;
            // With any other format nothing is read, and known stays as it was.
            if (package.ReadInt() != Format)
            {
                RailPlugin.Log.LogWarning("rail settings: the server sent settings this version cannot read, the values of this machine stay");
                return;
            }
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
            // Each later group is read only while unread bytes remain, so a shorter package of the
            // same format stops cleanly.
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
                // Values for a package that ends here. DeckSmelters and DeckFires fall back to
                // true, while their entries default to false.
                DeckHeight = 4f;
                DeckReachLeftRight = 0.5f;
                DeckReachFrontBack = 0.5f;
                DeckPiecesIndestructible = false;
                DeckSmelters = true;
                DeckFires = true;
            }
            // Reset before the optional read, so a short package does not keep the values of an
            // earlier package.
            FreeSupports = false;
            TrackCost = 100;
            if (package.GetPos() < package.Size())
            {
                FreeSupports = package.ReadBool();
                TrackCost = package.ReadInt();
            }
            // With &&, the read happens only when bytes remain, and the flag is false otherwise.
            SureKillPlayers = package.GetPos() < package.Size() && package.ReadBool();
            HandcartTopSpeed = 6f;
            HandcartTopSpeedTwo = DefaultTopSpeed;
            if (package.GetPos() < package.Size())
            {
                HandcartTopSpeed = package.ReadSingle();
                HandcartTopSpeedTwo = package.ReadSingle();
            }
            // Read and dropped to keep the position in step with the placeholder in Pack.
            if (package.GetPos() < package.Size()) package.ReadBool(); // unused, kept for the format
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
            // These three have no fallback: a package that ends before them keeps whatever values
            // they had.
            if (package.GetPos() < package.Size())
            {
                FullLoad = package.ReadSingle();
                HeavyRate = package.ReadSingle();
                HeavyCoal = package.ReadSingle();
            }
            // With ||, the flag is true when the package has ended, and read otherwise.
            TorchesBurnResin = package.GetPos() >= package.Size() || package.ReadBool();
            CustomHorns = package.GetPos() >= package.Size() || package.ReadBool();
            CrossingDistance = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultCrossingDistance;
            DebugMode = package.GetPos() < package.Size() && package.ReadBool();
            Admin = package.GetPos() < package.Size() && package.ReadBool();
            // In sync only when the server runs the same version string as this machine.
            RailPlugin.Host.InSync = ServerVersion == RailPlugin.Host.Version;
            // From here on the Show properties can be true.
            known = true;
            RailPlugin.Log.LogInfo($"rail settings from the server{(changed ? ", changed in the session" : "")}: {Summary()}, admin {Admin}");
            // Only a repeated package refreshes the hammer, the map and the menu, since the first
            // one comes before any of them needs it.
            if (changed) Applied();
        }

        // the server watches its own file while DebugMode is on
        private static DateTime WriteTime()
            => file != null && File.Exists(file.ConfigFilePath) ? File.GetLastWriteTimeUtc(file.ConfigFilePath) : DateTime.MinValue;

        /// <summary>
        /// Meant to be called repeatedly. It returns at once unless watching is on and 2 seconds
        /// have passed since the last check.
        /// </summary>
        public static void Watch()
        {
            if (!watching || Time.time < nextWatch) return;
            nextWatch = Time.time + WatchEvery;
            var time = WriteTime();
            // An unchanged write time means no edit, and nothing is read.
            if (time == fileTime) return;
            try { file.Reload(); }
            catch (Exception ex)
            {
                fileTime = time; // the broken file waits for the next edit
                RailPlugin.Log.LogWarning("rail debug: the changed file " + FileName +
                    " could not be read, the values stay as they were: " + ex.Message);
                return;
            }
            // Taken again after the read, so the baseline matches the file as it was read.
            fileTime = WriteTime();
            ReadServer();
            // Broadcasts the values just read from the file to every player.
            Changed("the file changed");
        }

        // the settings go to every player at once
        private static void Changed(string why)
        {
            // Follows the DebugMode just read, so turning it off in the file also stops the
            // watching.
            watching = DebugMode;
            RailPlugin.Log.LogInfo("rail debug: " + why + ", the settings go to every player: " + Summary());
            // Each peer gets its own package carrying its own admin flag. The server's local
            // changes are applied by Applied below.
            foreach (var peer in ZNet.instance.GetPeers())
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "bf_rail_settings", Pack(IsAdmin(peer.m_uid)));
            Applied();
        }

        public static void Applied()
        {
            if (Pieces.OnHammer) Pieces.Show();
            // A dedicated server has no map to redraw.
            if (!ZNet.instance.IsDedicated()) RailMap.Switched();
            DebugMenu.Refresh();
        }

        /// <summary>
        /// A connected peer counts as admin when its socket's host name is on the admin list.
        /// Without a peer, the sender counts only if it is this machine's own session id.
        /// </summary>
        public static bool IsAdmin(long sender)
        {
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null ? ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_socket.GetHostName())
                                : sender == ZDOMan.GetSessionID();
        }

        // only an admin changes the settings, and only with DebugMode on
        private static bool Allowed(long sender, string what)
        {
            // DebugMode off is logged as information, and a sender who is not an admin as a
            // warning. Only when both checks pass does this return true.
            if (!DebugMode) RailPlugin.Log.LogInfo("rail debug: " + RailAsk.Who(sender) + " wanted to " + what + ", DebugMode is off");
            else if (!IsAdmin(sender)) RailPlugin.Log.LogWarning("rail debug: " + RailAsk.Who(sender) + " wanted to " + what + " and is no admin");
            else return true;
            // The sender gets the text key of the reason it was refused.
            Network.Tell(sender, Text.Pack(DebugMode ? "debug_admins" : "debug_off"));
            return false;
        }

        /// <summary>
        /// How the menu edits a value: a toggle, a whole number or a number in a range, an enum
        /// choice, or free text.
        /// </summary>
        public enum Kind { Toggle, Whole, Number, Choice, Words }

        // how the menu shows a value
        private static Kind KindOf(ConfigEntryBase entry)
        {
            var type = entry.SettingType;
            var range = entry.Description.AcceptableValues;
            if (type == typeof(bool)) return Kind.Toggle;
            // An int or a float without a range falls through to Words.
            if (type == typeof(int) && range is AcceptableValueRange<int>) return Kind.Whole;
            if (type == typeof(float) && range is AcceptableValueRange<float>) return Kind.Number;
            return type.IsEnum ? Kind.Choice : Kind.Words;
        }

        /// <summary>
        /// Layout per entry: key, kind, serialized value, min, max, enum names joined with "|" and
        /// description, after a leading count.
        /// </summary>
        public static void OnAskValues(long sender)
        {
            if (!Network.IsServer || !Allowed(sender, "open the rail settings menu")) return;
            var pkg = new ZPackage();
            pkg.Write(serverEntries.Count);
            foreach (var entry in serverEntries)
            {
                var kind = KindOf(entry);
                // Entries without a range send 0 and 0. An int range is sent as floats.
                float min = 0f, max = 0f;
                switch (entry.Description.AcceptableValues)
                {
                    case AcceptableValueRange<int> whole: min = whole.MinValue; max = whole.MaxValue; break;
                    case AcceptableValueRange<float> number: min = number.MinValue; max = number.MaxValue; break;
                }
                pkg.Write(entry.Definition.Key);
                pkg.Write((int)kind);
                pkg.Write(entry.GetSerializedValue());
                pkg.Write(min);
                pkg.Write(max);
                pkg.Write(kind == Kind.Choice ? string.Join("|", Enum.GetNames(entry.SettingType)) : "");
                pkg.Write(entry.Description.Description);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_rail_values", pkg);
        }

        public static void OnSet(long sender, string key, string value)
        {
            if (!Network.IsServer || !Allowed(sender, "set " + key + " to " + value)) return;
            // DebugMode is not in serverEntries, so a request for it ends here as unknown.
            var entry = serverEntries.FirstOrDefault(candidate => candidate.Definition.Key == key);
            if (entry == null)
            {
                RailPlugin.Log.LogWarning("rail debug: " + RailAsk.Who(sender) + " wanted to set " + key + ", the section Server has no such entry");
                return;
            }
            var before = entry.GetSerializedValue();
            // The entry clamps to its range: with MaxWagons at 8, setting "12" leaves it at 8.
            entry.SetSerializedValue(value);
            var set = entry.GetSerializedValue();
            // An unchanged serialized value means nothing to save or send. This happens when the
            // value was the same already or did not change the entry.
            if (set == before)
            {
                // The sender is told only when the asked text differs, so asking for "8" when the
                // value is already 8 stays silent.
                if (value != before) Network.Tell(sender, Text.Pack("debug_kept", ("key", key), ("value", value)));
                RailPlugin.Log.LogInfo("rail debug: " + RailAsk.Who(sender) + " set " + key + " to " + value + ", it stays " + before);
                return;
            }
            // Saving first and taking the new write time keeps Watch from sending the same change
            // a second time.
            file.Save();
            fileTime = WriteTime();
            ReadServer();
            // ReadServer has refreshed the fields, and Changed sends them to every peer and
            // applies them here.
            Changed(RailAsk.Who(sender) + " set " + key + " from " + before + " to " + set);
        }
    }
}
