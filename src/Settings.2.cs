/*
 * Holds the rail settings in public static fields that the rest of the program reads, fills them
 * from a BepInEx config file, and keeps each client on the server's values. Bind registers every
 * entry once and hooks OnChanged, so this machine's own sections (Look, Build, Drive, Debug, Map)
 * apply at once. Load then copies the file into the fields. On a client, OnSettings overwrites the
 * Server-section fields with the package that Pack builds on the server. With DebugMode on, the
 * server takes a changed file through Watch or an admin's edit through OnSet, and both paths end
 * in Changed, which sends a fresh Pack to each peer. Stars for the station menu are kept as one
 * comma-separated entry, keyed per world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
	/// <summary>
	/// The rail settings: the file of this machine, and the values of its section Server that the
	/// server sends to every player.
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// Copied from the DebugMode entry by ReadServer on the server, and from the package on a
		/// client. It gates the admin menu in Allowed and, on the server, decides whether the file
		/// is watched.
		/// </summary>
		public static bool DebugMode;
		/// <summary>
		/// True on the server itself after Load. On a client it takes the admin flag that Pack
		/// wrote for that peer, and it is false when the package is too short to carry that flag.
		/// </summary>
		public static bool Admin;

		public const string FileName = "ralbevik.railroads.cfg";
		/// <summary>
		/// First number of every settings package. OnSettings drops a package whose number differs,
		/// and this machine's values then stay as they were.
		/// </summary>
		const int Format = 2;

		/// <summary>
		/// Defaults shared by Bind, OnSettings and the value ranges. The value of DefaultTopSpeed,
		/// 10, also converts between coal per 100 m and per 1000 m, and it is the lower bound of
		/// CrossingDistance.
		/// </summary>
		public const float DefaultTopSpeed = 10f;
		public const float DefaultCrossingDistance = 50f;
		public const float DefaultHornReach = 100f;
		public const float DefaultWorkshopReach = 20f;
		public const string DefaultFuel = "Coal";

		/// <summary>
		/// Read from the package and compared with this machine's version to decide InSync. On the
		/// server it stays empty.
		/// </summary>
		public static string ServerVersion = "";
		/// <summary>
		/// These fields hold starting values until Load reads the file or a server package arrives;
		/// the rest of the program reads them directly.
		/// </summary>
		public static float TopSpeed = 10f;
		/// <summary>
		/// Coal per 100 m, while the file entry counts per 1000 m. ReadServer divides by 10 and
		/// Summary multiplies back, so 15 in the file is 1.5 here, and the package carries this
		/// per-100 value.
		/// </summary>
		public static float CoalPer100 = 1f;
		public static int MaxCoal = 100;
		public static int MaxWagons = 4;
		public static Hits Hits = Belvodex.Hits.Everything;
		public static bool SureKill = true;
		public static bool PortalWagon = true;
		public static int MaxDeckPieces = 100;
		public static float DeckHeight = 4f;
		public static float DeckReachLeftRight = 0.5f;
		public static float DeckReachFrontBack = 0.5f;
		public static bool DeckPiecesIndestructible;
		public static bool DeckSmelters;
		public static bool DeckFires;
		public static bool MapTrack = true;
		public static bool MapStations = true;
		public static bool MapTrains = true;
		public static bool FreeSupports;
		public static int TrackCost = 100;
		public static bool TrackTakesCoreWood = true;
		public static bool SureKillPlayers;
		public static KeyboardShortcut LegsKey = new KeyboardShortcut(KeyCode.G);
		public static Legs.Kind LegsKind = Legs.Kind.None;
		public static KeyboardShortcut HornKey = new KeyboardShortcut(KeyCode.H);
		public static string PolesButton = "";
		public static string HornSound = "";
		public static float HandcartTopSpeed = 6f;
		public static float HandcartTopSpeedTwo = 10f;
		public static bool HealthLines = true;
		public static string Fuel = "Coal";
		public static string Materials = "";
		public static bool DeckBeds;
		public static bool DeckNoStorage;
		public static bool HeavyTrains;
		/// <summary>
		/// Weight of a whole full train, not of one wagon: ReadServer multiplies FullLoadPerWagon
		/// by MaxWagons, and the package carries the product.
		/// </summary>
		public static float FullLoad = 5000f;
		public static float HeavyRate = 0.5f;
		public static float HeavyCoal = 2f;
		public static bool TorchesBurnResin = true;
		public static bool CustomHorns = true;
		public static float CrossingDistance = 50f;
		public static float HornReach = 100f;
		public static float HornScareReach = 15f;
		public static int LowCoalPercent = 10;
		public static float WorkshopReach = 20f;
		public static bool Upgrades = true;
		public static float UpgradeSpeed = 30f;
		public static float UpgradeAccel = 40f;
		public static float UpgradeCoal = 50f;
		public static float UpgradeBox = 100f;
		public static float UpgradeBrake = 50f;
		public static int UpgradeWagons = 3;
		public static bool TrainOwners;
		public static KeyboardShortcut MenuKey = new KeyboardShortcut(KeyCode.J);

		/// <summary>
		/// Whether the Server values are settled. It is true at once on the server, but on a client
		/// only after the first package from the server; until then every Show property reports
		/// false.
		/// </summary>
		static bool known;
		/// <summary>
		/// This player's own Map choices, refreshed by Load and OnChanged. The Show properties
		/// combine them with the server's Map flags.
		/// </summary>
		static bool showTrack = true;
		static bool showStations = true;
		static bool showTrains = true;
		/// <summary>
		/// Every Server entry except DebugMode, collected at the end of Bind. The admin menu lists
		/// these, and OnSet and SetForTest change only a key found here.
		/// </summary>
		static List<ConfigEntryBase> serverEntries = new List<ConfigEntryBase>();

		// Entries no version reads any more
		static readonly ConfigDefinition[] Gone =
		{
			new ConfigDefinition("Build", "TrainSideKey"),
			new ConfigDefinition("Feedback", "SendLogsWithFeedback"),
			new ConfigDefinition("Server", "Feedback"),
			new ConfigDefinition("Server", "FeedbackServerLogs"),
		};

		/// <summary>
		/// The bound file, null until Bind. ReadOwn and Load test it so the file is bound only
		/// once.
		/// </summary>
		static ConfigFile file;
		static ConfigEntry<float> topSpeed;
		static ConfigEntry<float> coalPer1000;       // the coal per 1000 m
		static ConfigEntry<int> maxCoal;
		static ConfigEntry<int> maxWagons;
		static ConfigEntry<Hits> hits;
		static ConfigEntry<bool> sureKill;
		static ConfigEntry<bool> portalWagon;
		static ConfigEntry<int> maxDeckPieces;
		static ConfigEntry<float> deckHeight;
		static ConfigEntry<float> deckReachLeftRight;
		static ConfigEntry<float> deckReachFrontBack;
		static ConfigEntry<bool> deckPiecesIndestructible;
		static ConfigEntry<bool> deckSmelters;
		static ConfigEntry<bool> deckFires;
		static ConfigEntry<bool> mapTrack;
		static ConfigEntry<bool> mapStations;
		static ConfigEntry<bool> mapTrains;
		static ConfigEntry<bool> ownTrack;
		static ConfigEntry<bool> ownStations;
		static ConfigEntry<bool> ownTrains;
		static ConfigEntry<KeyboardShortcut> legsKey;
		static ConfigEntry<string> polesButton;
		static ConfigEntry<Legs.Kind> legsKind;
		static ConfigEntry<bool> freeSupports;
		static ConfigEntry<int> trackCost;
		static ConfigEntry<bool> trackTakesCoreWood;
		static ConfigEntry<bool> sureKillPlayers;
		static ConfigEntry<KeyboardShortcut> hornKey;
		static ConfigEntry<string> hornSound;
		static ConfigEntry<float> handcartTopSpeed;
		static ConfigEntry<float> handcartTopSpeedTwo;
		static ConfigEntry<bool> healthLines;
		static ConfigEntry<string> fuel;
		static ConfigEntry<string> materials;
		static ConfigEntry<bool> deckBeds;
		static ConfigEntry<bool> deckNoStorage;
		static ConfigEntry<bool> heavyTrains;
		static ConfigEntry<float> fullLoadPerWagon;   // times MaxWagons, FullLoad sent
		static ConfigEntry<float> heavyRate;
		static ConfigEntry<float> heavyCoal;
		static ConfigEntry<bool> torchesBurnResin;
		static ConfigEntry<bool> customHorns;
		static ConfigEntry<float> crossingDistance;
		static ConfigEntry<float> hornReach;
		static ConfigEntry<float> hornScareReach;
		static ConfigEntry<int> lowCoalPercent;
		static ConfigEntry<float> workshopReach;
		static ConfigEntry<bool> upgrades;
		static ConfigEntry<float> upgradeSpeed;
		static ConfigEntry<float> upgradeAccel;
		static ConfigEntry<float> upgradeCoal;
		static ConfigEntry<float> upgradeBox;
		static ConfigEntry<float> upgradeBrake;
		static ConfigEntry<int> upgradeWagons;
		static ConfigEntry<bool> trainOwners;
		static ConfigEntry<bool> debugMode;
		static ConfigEntry<StationOrder> stationOrder;
		/// <summary>
		/// A comma-separated list of the star keys built by FavouriteKey; Favourites reads it and
		/// SaveFavourites writes it.
		/// </summary>
		static ConfigEntry<string> favourites;

		// The looks of this machine, read where they count.
		static ConfigEntry<bool> glowingBoards;
		/// <summary>
		/// Before Bind the glow counts as on, while the brake sound and the sparks count as off.
		/// </summary>
		public static bool GlowingBoards => glowingBoards == null || glowingBoards.Value;
		static ConfigEntry<bool> brakeSound;
		static ConfigEntry<bool> brakeSparks;
		public static bool BrakeSound => brakeSound != null && brakeSound.Value;
		public static bool BrakeSparks => brakeSparks != null && brakeSparks.Value;

		static ConfigEntry<KeyboardShortcut> menuKey;

		// The note every entry of the section Server ends with
		const string Later = " A change counts from the next start of a world, or at once with DebugMode on. " +
			"On a server only the value of the server counts.";

		/// <summary>
		/// Zero is the lowest value the range of CoalPer1000Meters allows, and it means trains need
		/// no coal.
		/// </summary>
		public static bool FreeCoal => CoalPer100 <= 0f;
		/// <summary>
		/// A layer shows only when all three hold: the values are known, the server allows the
		/// layer and this player has not switched it off.
		/// </summary>
		public static bool ShowTrack => known && MapTrack && showTrack;
		public static bool ShowStations => known && MapStations && showStations;
		public static bool ShowTrains => known && MapTrains && showTrains;

		/// <summary>
		/// Registers every entry with its default, range and description. It must run before
		/// anything reads an entry, because the list of Server entries, the carry-over of the old
		/// coal entry and the change hook all need the entries to exist. ReadOwn and Load call it,
		/// each only when no file is held yet.
		/// </summary>
		public static void Bind(ConfigFile config)
		{
			topSpeed = config.Bind("Server", "TopSpeed", DefaultTopSpeed,
				new ConfigDescription("The top speed of a train in m/s, sent or driven." + Later,
					new AcceptableValueRange<float>(2f, 40f)));
			// The default is DefaultTopSpeed, 10 coal per 1000 m, which ReadServer turns into 1
			// per 100 m, the starting value of CoalPer100.
			coalPer1000 = config.Bind("Server", "CoalPer1000Meters", DefaultTopSpeed,
				new ConfigDescription("The coal a moving train burns per 1000 m. With 0 trains need no coal." + Later,
					new AcceptableValueRange<float>(0f, 50f)));
			maxCoal = config.Bind("Server", "MaxCoal", 100,
				new ConfigDescription("The most coal a locomotive holds." + Later,
					new AcceptableValueRange<int>(20, 500)));
			maxWagons = config.Bind("Server", "MaxWagons", 4,
				new ConfigDescription("The most wagons a train pulls." + Later,
					new AcceptableValueRange<int>(0, 8)));
			hits = config.Bind("Server", "Hits", Belvodex.Hits.Everything,
				"What a moving train hits: Everything, MobsOnly leaves players and tamed animals alone, " +
				"Nothing." + Later);
			sureKill = config.Bind("Server", "SureKill", true,
				"A train at 9.5 m/s or faster kills any mob it hits, a boss too. Off, it only does the " +
				"damage of a rolling log." + Later);
			portalWagon = config.Bind("Server", "PortalWagon", true,
				"The portal wagon can be built and pairs with a portal, and a portal can be built on a " +
				"flatbed. A world with portals off has none anyway." + Later);
			maxDeckPieces = config.Bind("Server", "MaxDeckPieces", 100,
				new ConfigDescription("The most pieces players build on one flatbed wagon. With 0 nothing " +
					"is built on it." + Later,
					new AcceptableValueRange<int>(0, 200)));
			deckHeight = config.Bind("Server", "DeckHeight", 4f,
				new ConfigDescription("How high over the deck of a flatbed wagon a piece may reach, in m." + Later,
					new AcceptableValueRange<float>(2f, 12f)));
			deckReachLeftRight = config.Bind("Server", "DeckReachLeftRight", 0.5f,
				new ConfigDescription("How far past the left and the right edge of the deck of a flatbed " +
					"wagon a piece may reach, in m." + Later,
					new AcceptableValueRange<float>(0f, 2f)));
			deckReachFrontBack = config.Bind("Server", "DeckReachFrontBack", 0.5f,
				new ConfigDescription("How far past the front and the back edge of the deck of a flatbed " +
					"wagon a piece may reach, in m, toward the next wagon." + Later,
					new AcceptableValueRange<float>(0f, 2f)));
			deckPiecesIndestructible = config.Bind("Server", "DeckPiecesIndestructible", false,
				"What is built on a flatbed wagon takes no damage from hits, fire or weather, like the " +
				"train itself. The hammer still removes it." + Later);
			deckSmelters = config.Bind("Server", "DeckSmelters", false,
				"A smelter, a blast furnace, a charcoal kiln, a windmill, a spinning wheel, an eitr " +
				"refinery and an obliterator can be built on a flatbed wagon." + Later);
			deckFires = config.Bind("Server", "DeckFires", false,
				"A campfire, a bonfire, a hearth and a brazier can be built on a flatbed wagon. Torches " +
				"always can." + Later);
			mapTrack = config.Bind("Server", "MapTrack", true,
				"Players may see the track on the map." + Later);
			mapStations = config.Bind("Server", "MapStations", true,
				"Players may see the stations on the map." + Later);
			mapTrains = config.Bind("Server", "MapTrains", true,
				"Players may see the trains on the map." + Later);
			// The Map entries are this player's own view and never leave this machine; OnChanged
			// applies them at once.
			ownTrack = config.Bind("Map", "ShowTrack", true, "The track shows on your map.");
			ownStations = config.Bind("Map", "ShowStations", true, "The stations show on your map.");
			ownTrains = config.Bind("Map", "ShowTrains", true, "The trains show on your map.");
			// The Build, Drive and Debug entries also belong to this machine; OnChanged copies
			// them into the public fields as soon as they change.
			legsKey = config.Bind("Build", "PolesKey", new KeyboardShortcut(KeyCode.G),
				"While track or a station is on the hammer, this key goes through the poles placed under " +
				"it: none, wood, core wood, iron.");
			legsKind = config.Bind("Build", "Poles", Legs.Kind.None,
				"The poles placed under new track and stations: None, Wood, CoreWood or Iron. The key " +
				"PolesKey changes it in the game.");
			polesButton = config.Bind("Build", "PolesButton", "",
				"A button of the game that does what PolesKey does, for a controller with no keyboard, " +
				"like JoyAltPlace. The names are those of ZInput. Empty, only the key works.");
			freeSupports = config.Bind("Server", "FreeSupports", false,
				"The poles and beams placed under track and stations cost nothing, and give nothing back " +
				"when removed." + Later);
			trackCost = config.Bind("Server", "TrackCost", 100,
				new ConfigDescription("The price of track pieces in percent of their normal price. 0 makes " +
					"track free, any other value costs at least 1 of each material. A removed piece gives " +
					"back what it was paid with." + Later,
					new AcceptableValueRange<int>(0, 1000)));
			trackTakesCoreWood = config.Bind("Server", "TrackTakesCoreWood", true,
				"Track takes the wood of the player first and pays the rest of its wood with core wood. " +
				"Off, track takes only wood. A piece built before still gives back the core wood it was " +
				"paid with." + Later);
			sureKillPlayers = config.Bind("Server", "SureKillPlayers", false,
				"A train at 9.5 m/s or faster kills a player it hits too, whatever the PvP setting. Only " +
				"with Hits as Everything." + Later);
			hornKey = config.Bind("Drive", "HornKey", new KeyboardShortcut(KeyCode.H),
				"On the bench of a locomotive, this key blows its whistle.");
			hornSound = config.Bind("Drive", "HornSound", "",
				"A sound file of your own for the whistle, WAV, OGG or MP3, up to 2 MB and 10 s: an absolute " +
				"path, or one from the BepInEx folder of the profile. Every player hears it when you blow " +
				"the horn or send a train. Empty, the built-in whistle.");
			handcartTopSpeed = config.Bind("Server", "HandcartTopSpeed", 6f,
				new ConfigDescription("The top speed of a hand cart in m/s that 1 player pumps." + Later,
					new AcceptableValueRange<float>(2f, 40f)));
			handcartTopSpeedTwo = config.Bind("Server", "HandcartTopSpeedTwo", DefaultTopSpeed,
				new ConfigDescription("The top speed of a hand cart in m/s that 2 players pump in turns." + Later,
					new AcceptableValueRange<float>(2f, 40f)));
			fuel = config.Bind("Server", "Fuel", DefaultFuel,
				"The item a locomotive burns, by the name of its prefab, like Coal, Wood or Resin. A name " +
				"the game does not know means Coal." + Later);
			materials = config.Bind("Server", "Materials", "",
				"The materials of rail pieces, in place of their normal price and of TrackCost, like " +
				"bf_track_straight = Wood 4, Stone 2; bf_locomotive = Bronze 10. A piece and its materials " +
				"by the names of their prefabs, pieces apart with a semicolon. The log line \"rail " +
				"materials\" lists every piece with its price. Empty keeps every price." + Later);
			deckBeds = config.Bind("Server", "DeckBeds", false,
				"A bed can be built on a flatbed wagon. Its spawn point goes along with the train." + Later);
			// HealthLines sits in Feedback, which OnChanged does not handle, so only ReadOwn and
			// Load read it.
			healthLines = config.Bind("Feedback", "HealthLines", true,
				"Rail writes lines for a report of lag: the computer, the frame times, where your " +
				"character is and the ping. They stay in rail-health.log and LogOutput.log on this " +
				"computer, you can add rail-health.log to a bug report on rail-feedback.example. Off, rail " +
				"writes none of them.");
			deckNoStorage = config.Bind("Server", "DeckNoStorage", false,
				"No chest or other storage can be built on a flatbed wagon. Those already built stay." + Later);
			heavyTrains = config.Bind("Server", "HeavyTrains", true,
				"Load and slopes count: a loaded train speeds up and brakes slower and burns more coal, " +
				"and a climb lowers the speed it can hold. Off, every train goes the same." + Later);
			fullLoadPerWagon = config.Bind("Server", "FullLoadPerWagon", 1250f,
				new ConfigDescription("Times MaxWagons, the weight at which a train has HeavyRate and " +
					"HeavyCoal. More weight changes nothing more." + Later,
					new AcceptableValueRange<float>(100f, 25000f)));
			heavyRate = config.Bind("Server", "HeavyRate", 0.5f,
				new ConfigDescription("How fast a train with a full load speeds up and brakes, as a share " +
					"of an empty one." + Later,
					new AcceptableValueRange<float>(0.2f, 1f)));
			heavyCoal = config.Bind("Server", "HeavyCoal", 2f,
				new ConfigDescription("How many times the coal of an empty train a train with a full load burns." + Later,
					new AcceptableValueRange<float>(1f, 5f)));
			torchesBurnResin = config.Bind("Server", "TorchesBurnResin", true,
				"The torches of locomotives and wagons burn their fuel and go out without it: resin, guck or " +
				"greydwarf eyes, like the vanilla torch they copy. Off, they burn all the time and take no " +
				"fuel." + Later);
			customHorns = config.Bind("Server", "CustomHorns", true,
				"Players may blow a whistle sound of their own, the setting HornSound. Off, every locomotive " +
				"blows the built-in whistle." + Later);
			// The ranges chain through the defaults: a crossing distance of 10 to 200 m, a horn
			// reach of 50 to 1000 m and a workshop reach of 5 to 100 m.
			crossingDistance = config.Bind("Server", "CrossingDistance", DefaultCrossingDistance,
				new ConfigDescription("How far along the track a train is when the crossing lights start " +
					"and the barrier comes down, in meters." + Later,
					new AcceptableValueRange<float>(DefaultTopSpeed, 200f)));
			hornReach = config.Bind("Server", "HornReach", DefaultHornReach,
				new ConfigDescription("How far away players hear the whistle of a locomotive, in meters. It " +
					"fades from full at 10 m to nothing at this distance." + Later,
					new AcceptableValueRange<float>(DefaultCrossingDistance, 1000f)));
			hornScareReach = config.Bind("Server", "HornScareReach", 15f,
				new ConfigDescription("Mobs this close to a locomotive run away from its whistle for a few " +
					"seconds, in meters. A boss and a big mob like a troll or a lox are not scared, they turn " +
					"on the nearest player. 0 turns it off." + Later,
					new AcceptableValueRange<float>(0f, 50f)));
			lowCoalPercent = config.Bind("Server", "LowCoalPercent", 10,
				new ConfigDescription("A locomotive whistles and warns the players near it once, when its coal " +
					"falls to this share of MaxCoal, in percent." + Later,
					new AcceptableValueRange<int>(1, 90)));
			workshopReach = config.Bind("Server", "WorkshopReach", DefaultWorkshopReach,
				new ConfigDescription("How far a locomotive or a wagon may stand from a train workshop for " +
					"its window to show it, in meters." + Later,
					new AcceptableValueRange<float>(5f, DefaultHornReach)));
			upgrades = config.Bind("Server", "Upgrades", true,
				"The train workshop sells upgrades for a locomotive: a faster engine, less coal, a bigger " +
				"coal box, stronger brakes and more wagons, each in 3 tiers. Off, the workshop shows none " +
				"and the upgrades bought count for nothing." + Later);
			upgradeSpeed = config.Bind("Server", "UpgradeSpeed", 30f,
				new ConfigDescription("How much faster a locomotive goes with all 3 tiers of the engine " +
					"upgrade, in percent of TopSpeed. Each tier gives a third." + Later,
					new AcceptableValueRange<float>(0f, 200f)));
			upgradeAccel = config.Bind("Server", "UpgradeAccel", 40f,
				new ConfigDescription("How much faster a locomotive speeds up with all 3 tiers of the engine " +
					"upgrade, in percent. Each tier gives a third." + Later,
					new AcceptableValueRange<float>(0f, 200f)));
			upgradeCoal = config.Bind("Server", "UpgradeCoal", 50f,
				new ConfigDescription("How much less coal a locomotive burns with all 3 tiers of the coal " +
					"upgrade, in percent. Each tier gives a third." + Later,
					new AcceptableValueRange<float>(0f, 90f)));
			upgradeBox = config.Bind("Server", "UpgradeBox", 100f,
				new ConfigDescription("How much more coal a locomotive holds with all 3 tiers of the coal box " +
					"upgrade, in percent of MaxCoal. Each tier gives a third." + Later,
					new AcceptableValueRange<float>(0f, 400f)));
			upgradeBrake = config.Bind("Server", "UpgradeBrake", 50f,
				new ConfigDescription("How much stronger a locomotive brakes with all 3 tiers of the brake " +
					"upgrade, in percent. Each tier gives a third." + Later,
					new AcceptableValueRange<float>(0f, 200f)));
			upgradeWagons = config.Bind("Server", "UpgradeWagons", 3,
				new ConfigDescription("How many more wagons a locomotive pulls with all 3 tiers of the wagon " +
					"upgrade, over MaxWagons. Each tier gives a third, rounded." + Later,
					new AcceptableValueRange<int>(0, 8)));
			trainOwners = config.Bind("Server", "TrainOwners", false,
				"Only the player who built a locomotive, the players on its list and admins send, call and drive " +
				"its train, rename it, couple and uncouple its wagons, change it in the train workshop and " +
				"tear the locomotive down. The builder keeps the list in the workshop. Riding, coal and the " +
				"storage of the wagons stay open to everyone. Off, anyone may." + Later);
			// DebugMode is left out of serverEntries at the end of Bind, so neither the admin menu
			// nor OnSet can change it.
			debugMode = config.Bind("Server", "DebugMode", false,
				"Admins open the rail settings menu with MenuKey or a button of the pause menu, and every " +
				"value of this section counts at once for every player. The server also reads a change of " +
				"this file within 2 seconds. Only this file changes DebugMode itself, the menu does not " +
				"show it. Turning it on counts from the next start of a world or rail version.");
			// The Menu section is read on demand through Order and the favourite helpers, so
			// OnChanged has no branch for it.
			stationOrder = config.Bind("Menu", "StationOrder", StationOrder.Name,
				"The order of the stations in the menu of a locomotive: Name from A to Z, or Nearest " +
				"first. The button at the top of the menu switches it.");
			favourites = config.Bind("Menu", "Favourites", "",
				"The stations you starred in the menu of a locomotive, as world:station keys. They show " +
				"first. The star at the left of a row sets them.");
			glowingBoards = config.Bind("Look", "GlowingBoards", true,
				"The names on trains and stations glow gold. Off, they are dark like the text of a vanilla " +
				"sign. A change counts at once.");
			brakeSound = config.Bind("Brakes", "Sound", false,
				"You hear the screech of a train that brakes hard from near its top speed. A change counts at once.");
			brakeSparks = config.Bind("Brakes", "Sparks", false,
				"Sparks fly at the wheels of a train that brakes hard from near its top speed. A change counts at once.");
			menuKey = config.Bind("Debug", "MenuKey", new KeyboardShortcut(KeyCode.J),
				"With DebugMode on the server, this key opens and closes the rail settings menu of an admin.");
			// ConfigFile enumerates as pairs of definition and entry. Comparing by reference drops
			// just the DebugMode entry, and every Server entry is already bound by this point.
			serverEntries = config
				.Where(pair => pair.Key.Section == "Server" && !ReferenceEquals(pair.Value, debugMode))
				.Select(pair => pair.Value)
				.ToList();
			// CarryOver runs before the change hook is attached, so setting the coal entry during
			// the carry-over never reaches OnChanged.
			CarryOver(config);
			config.SettingChanged += OnChanged;
			file = config;
		}

		// The old entry CoalPer100Meters is written to CoalPer1000Meters at ten times its value and
		// leaves the file.
		static void CarryOver(ConfigFile config)
		{
			// Any failure, the reflection included, becomes a message in carried for Load to log
			// later; it does not become an exception out of Bind.
			try
			{
				// OrphanedEntries is a non-public property of ConfigFile that holds the entries
				// the file has but no Bind claimed, and it is read by reflection. When it cannot
				// be found, nothing is done. Count runs Remove over all four definitions in Gone,
				// so each one present goes, and the file is saved only when at least one was
				// found.
				Dictionary<ConfigDefinition, string> orphans = AccessTools
					.Property(typeof(ConfigFile), "OrphanedEntries")
					?.GetValue(config) as Dictionary<ConfigDefinition, string>;
				// Entries no version reads any more leave the file.
				if (orphans != null && Gone.Count(orphans.Remove) > 0)
					config.Save();
				ConfigDefinition old = new ConfigDefinition("Server", "CoalPer100Meters");
				// Without the old entry the method ends here and the file stays as it is.
				if (orphans == null || !orphans.TryGetValue(old, out string text)) return;
				// The old entry is dropped even when its text does not parse; carried then stays
				// null and no line is logged.
				orphans.Remove(old);
				if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction))
				{
					// Example: CoalPer100Meters 1.5 becomes 15, while 7 would give 70 and is held
					// at the range's top of 50.
					coalPer1000.Value = Mathf.Clamp(fraction * DefaultTopSpeed, 0f, 50f);
					carried = "rail settings: CoalPer100Meters " + fraction.ToString("0.##") +
						" of the file is CoalPer1000Meters " + coalPer1000.Value.ToString("0.##") + " now";
				}
				// Saving writes the file without the removed old entry.
				config.Save();
			}
			catch (Exception e) { carried = "rail settings: the old entry CoalPer100Meters could not be carried over: " + e.Message; }
		}

		/// <summary>
		/// A message from CarryOver that waits for Load to log it once; Load then clears it.
		/// </summary>
		static string carried;

		// The sections of this machine count at once, nothing is sent for them
		static void OnChanged(object sender, SettingChangedEventArgs change)
		{
			// Only the sections that belong to this machine act here. A change in Server is
			// ignored because those values count only through ReadServer or a server package, and
			// Menu and Feedback are read elsewhere.
			if (change.ChangedSetting.Definition.Section == "Look")
			{
				Pieces.ShowGlow();
				return;
			}
			// The Build values go to the public fields that the hammer reads. SetLegs also passes
			// through this branch when it sets the entry.
			if (change.ChangedSetting.Definition.Section == "Build")
			{
				LegsKey = legsKey.Value;
				LegsKind = legsKind.Value;
				PolesButton = polesButton.Value;
				return;
			}
			if (change.ChangedSetting.Definition.Section == "Debug")
			{
				MenuKey = menuKey.Value;
				return;
			}
			if (change.ChangedSetting.Definition.Section == "Drive")
			{
				HornKey = hornKey.Value;
				// The sound is reloaded only when its path changed, so editing HornKey alone
				// leaves the loaded whistle alone.
				if (HornSound != hornSound.Value)
				{
					HornSound = hornSound.Value;
					Horn.Reload();
				}
				return;
			}
			// Any section left other than Map ends here.
			if (change.ChangedSetting.Definition.Section != "Map")
				return;
			showTrack = ownTrack.Value;
			showStations = ownStations.Value;
			showTrains = ownTrains.Value;
			// RailMap.Switched runs after all three flags are copied, so the map sees the new
			// choices together.
			RailMap.Switched();
		}

		/// <summary>
		/// Before Bind, Order reads as Name and setting it does nothing.
		/// </summary>
		public static StationOrder Order
		{
			get => stationOrder == null ? StationOrder.Name : stationOrder.Value;
			set { if (stationOrder != null) stationOrder.Value = value; }
		}

		/// <summary>
		/// The world's UID as invariant text, or 0 when no network instance exists, so stars from
		/// different worlds stay apart.
		/// </summary>
		static string World() =>
			(ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0).ToString(CultureInfo.InvariantCulture);

		// The key of a row, its id when it is set, its name otherwise, so a named station keeps its star
		static string NameKey(StationMenu.Row row) =>
			World() + ":n:" + Uri.EscapeDataString(row.name.ToLowerInvariant());

		/// <summary>
		/// A row with sid 0 falls back to its lower-cased, escaped name. Example: in world 123, a
		/// row named North Gate with sid 0 keys as 123:n:north%20gate, and with sid 7 as 123:s:7.
		/// Escaping turns a comma in a name into %2C, so a name cannot split the stored list.
		/// </summary>
		static string FavouriteKey(StationMenu.Row row) =>
			row.sid == 0 ? NameKey(row) : World() + ":s:" + row.sid.ToString(CultureInfo.InvariantCulture);

		/// <summary>
		/// Parses the stored text on every call: it splits at commas, trims each piece and drops
		/// empty ones, and the set folds duplicates. An unbound entry yields an empty set, so
		/// IsFavourite answers false before Bind.
		/// </summary>
		static HashSet<string> Favourites() => new HashSet<string>(
			(favourites == null ? "" : favourites.Value).Split(',').Select(k => k.Trim()).Where(k => k.Length > 0));

		/// <summary>
		/// Keys are written in ordinal order, so the same set always gives the same text. The
		/// callers check that the entry is bound before they call this.
		/// </summary>
		static void SaveFavourites(HashSet<string> keys) =>
			favourites.Value = string.Join(",", keys.OrderBy(k => k, StringComparer.Ordinal));

		public static bool IsFavourite(StationMenu.Row row) => Favourites().Contains(FavouriteKey(row));

		public static void ToggleFavourite(StationMenu.Row row)
		{
			if (favourites == null) return;
			HashSet<string> keys = Favourites();
			string key = FavouriteKey(row);
			// Remove succeeds for a starred row and so unstars it; for any other row the key is
			// added.
			if (!keys.Remove(key)) keys.Add(key);
			SaveFavourites(keys);
		}

		// A star set under an older key of a row, the object id of its station or its name, moves to
		// the key the row has now.
		public static void CarryStars(List<StationMenu.Row> rows)
		{
			if (favourites == null) return;
			HashSet<string> keys = Favourites();
			// This local counter hides the static field carried of the same name; the CarryOver
			// message is not touched here.
			int carried = 0;
			foreach (StationMenu.Row row in rows)
			{
				string key = FavouriteKey(row);
				// Two older forms of a row's key. One joins the world, the station's user id and
				// its id with colons; the other is the name key, which a row that now has an sid
				// no longer uses.
				string[] alias = {
					World() + ":" + row.station.UserID.ToString(CultureInfo.InvariantCulture) + ":" +
						row.station.ID.ToString(CultureInfo.InvariantCulture),
					NameKey(row),
				};
				// An alias equal to the current key is skipped, so a row without an sid does not
				// count its own name key. Example: 123:n:north%20gate starred before the row got
				// sid 7 becomes 123:s:7.
				foreach (string old in alias)
					if (old != key && keys.Remove(old)) { keys.Add(key); carried++; }
			}
			// The list is written and logged only when at least one star moved.
			if (carried > 0)
			{
				SaveFavourites(keys);
				RailPlugin.Log.LogInfo("rail menu: " + carried + " stars took the key of their station");
			}
		}

		/// <summary>
		/// Sets the field at once and, once bound, the entry too. The entry change then runs the
		/// Build branch of OnChanged, which copies the same kind back together with the key and the
		/// button.
		/// </summary>
		public static void SetLegs(Legs.Kind kind)
		{
			LegsKind = kind;
			if (legsKind != null) legsKind.Value = kind;
		}

		/// <summary>Binds the file once and reads HealthLines from it.</summary>
		public static void ReadOwn()
		{
			// Binds only when no file is held, so ReadOwn and Load share one file object. The
			// constructor's true saves the file when it is created, which writes the defaults for
			// a new file.
			if (file == null) Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true));
			HealthLines = healthLines.Value;
		}

		/// <summary>
		/// On the first call it binds. A later call reloads the file if it exists, or writes it
		/// again when it was deleted. A read error leaves the fields as they were, but the lines
		/// after the try still run, so known, Admin, InSync and watching are set either way.
		/// </summary>
		public static void Load()
		{
			try
			{
				if (file == null) Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true));
				else if (File.Exists(file.ConfigFilePath)) file.Reload();
				else file.Save();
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
				// Remembers the write time, so Watch treats only later writes as changes.
				fileTime = WriteTime();
			}
			catch (Exception e) { RailPlugin.Log.LogWarning("rail settings: the file " + FileName + " could not be read, the values stay as they were: " + e.Message); }
			// On a client known becomes false, so the map layers stay hidden until the server's
			// package arrives, and that first package does not trigger Applied.
			known = Network.IsServer;
			Admin = Network.IsServer;
			// InSync starts out true here; on a client, OnSettings sets it again from the server's
			// version.
			RailPlugin.Host.InSync = true;
			if (carried != null) { RailPlugin.Log.LogInfo(carried); carried = null; }
			RailPlugin.Log.LogInfo("rail settings of this machine: " + Summary());
			// The file is watched only on a server with DebugMode on; after that, Changed makes
			// watching follow DebugMode.
			watching = DebugMode && Network.IsServer;
		}

		// The values of the section Server as the file has them
		static void ReadServer()
		{
			// Copies every Server entry into its public field. Load, Watch and Save call it.
			TopSpeed = topSpeed.Value;
			// Example: 15 coal per 1000 m gives 1.5 per 100 m.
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
			FreeSupports = freeSupports.Value;
			TrackCost = trackCost.Value;
			TrackTakesCoreWood = trackTakesCoreWood.Value;
			SureKillPlayers = sureKillPlayers.Value;
			HandcartTopSpeed = handcartTopSpeed.Value;
			HandcartTopSpeedTwo = handcartTopSpeedTwo.Value;
			// Trimming means spaces around the prefab name in the file do not count.
			Fuel = fuel.Value.Trim();
			Materials = materials.Value;
			DeckBeds = deckBeds.Value;
			DeckNoStorage = deckNoStorage.Value;
			HeavyTrains = heavyTrains.Value;
			// Example: 1250 per wagon with 4 wagons gives 5000. With MaxWagons 0 the Max keeps the
			// factor at 1, which gives 1250.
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
			DebugMode = debugMode.Value;
		}

		/// <summary>
		/// One log line with every Server value, the coal turned back into per 1000 m; Load,
		/// OnSettings and Changed use it.
		/// </summary>
		static string Summary() =>
			"top speed " + TopSpeed.ToString("0.#") + " m/s, " + (CoalPer100 * DefaultTopSpeed).ToString("0.##") +
			" coal per 1000 m, coal up to " + MaxCoal + ", wagons up to " + MaxWagons + ", hits " + Hits +
			", sure kill " + SureKill + ", portal wagon " + PortalWagon +
			", pieces on a flatbed up to " + MaxDeckPieces +
			", a deck " + DeckHeight.ToString("0.##") + " m high with " + DeckReachLeftRight.ToString("0.##") +
			" m past its sides and " + DeckReachFrontBack.ToString("0.##") + " m past its ends" +
			", its pieces indestructible " + DeckPiecesIndestructible + ", smelters " + DeckSmelters + ", fires " + DeckFires +
			", map track " + MapTrack + ", stations " + MapStations + ", trains " + MapTrains +
			", free supports " + FreeSupports + ", track at " + TrackCost + " percent of its price" +
			", sure kill of players " + SureKillPlayers +
			", hand cart up to " + HandcartTopSpeed.ToString("0.#") + " m/s with 1 player and " +
			HandcartTopSpeedTwo.ToString("0.#") + " m/s with 2" +
			", fuel " + Fuel + ", materials \"" + Materials + "\", beds on a flatbed " + DeckBeds +
			", no storage on a flatbed " + DeckNoStorage + ", heavy trains " + HeavyTrains +
			" with a full load of " + FullLoad.ToString("0") +
			", rates x" + HeavyRate.ToString("0.##") + ", coal x" + HeavyCoal.ToString("0.##") +
			", torches burn resin " + TorchesBurnResin +
			", custom horns " + CustomHorns +
			", crossings at " + CrossingDistance.ToString("0") + " m, whistles heard " + HornReach.ToString("0") + " m away" +
			", whistles scare mobs within " + HornScareReach.ToString("0") + " m, low coal at " + LowCoalPercent + " percent" +
			", workshop reach " + WorkshopReach.ToString("0") + " m" +
			", upgrades " + Upgrades + " with speed +" + UpgradeSpeed.ToString("0") +
			"%, speeding up +" + UpgradeAccel.ToString("0") + "%, coal -" + UpgradeCoal.ToString("0") +
			"%, coal box +" + UpgradeBox.ToString("0") + "%, brakes +" + UpgradeBrake.ToString("0") +
			"%, wagons +" + UpgradeWagons +
			", train owners " + TrainOwners +
			", track takes core wood " + TrackTakesCoreWood +
			", debug mode " + DebugMode;

		/// <summary>
		/// Writes the Server values in a fixed order that OnSettings reads back field by field, so
		/// the two must change together. A new field goes at the end, because the reader fills
		/// defaults for anything past the end of a shorter package. Only admin differs from one
		/// receiver to the next.
		/// </summary>
		public static ZPackage Pack(bool admin)
		{
			ZPackage package = new ZPackage();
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
			package.Write(FreeSupports);
			package.Write(TrackCost);
			package.Write(SureKillPlayers);
			package.Write(HandcartTopSpeed);
			package.Write(HandcartTopSpeedTwo);
			package.Write(false);   // the obsolete fuel of hand carts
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
			return package;
		}

		/// <summary>
		/// Applies the server's package on a client. A package on the server itself, or from anyone
		/// other than the server, is ignored.
		/// </summary>
		public static void OnSettings(long sender, ZPackage package)
		{
			if (Network.IsServer || sender != Network.Server) return;
			// Whether values were known before this package. True means a change during the
			// session, and Applied runs at the end; the first package after Load only sets the
			// fields.
			bool changed = known;
			// A package with another format leaves every field as it was, known included.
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
			// From here each group is read only while bytes remain. When a package ends early, the
			// missing values take fixed defaults.
			if (package.GetPos() < package.Size()) MaxDeckPieces = package.ReadInt();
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
				DeckHeight = 4f;
				DeckReachLeftRight = 0.5f;
				DeckReachFrontBack = 0.5f;
				DeckPiecesIndestructible = false;
				// A package without the deck group allows smelters and fires on a deck, unlike the
				// file defaults of false.
				DeckSmelters = true;
				DeckFires = true;
			}
			// The defaults are set before the test, so a short package leaves no value from an
			// earlier package in these fields.
			FreeSupports = false;
			TrackCost = 100;
			if (package.GetPos() < package.Size())
			{
				FreeSupports = package.ReadBool();
				TrackCost = package.ReadInt();
			}
			// With bytes left the bool is read; otherwise the && yields false without reading.
			SureKillPlayers = package.GetPos() < package.Size() && package.ReadBool();
			HandcartTopSpeed = 6f;
			HandcartTopSpeedTwo = DefaultTopSpeed;
			if (package.GetPos() < package.Size())
			{
				HandcartTopSpeed = package.ReadSingle();
				HandcartTopSpeedTwo = package.ReadSingle();
			}
			// The obsolete hand cart value is read and thrown away so that the reading position
			// stays aligned with Pack.
			if (package.GetPos() < package.Size()) package.ReadBool();   // the obsolete fuel of hand carts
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
			// When this group is missing, FullLoad, HeavyRate and HeavyCoal keep whatever values
			// they held before, unlike the other groups.
			if (package.GetPos() < package.Size())
			{
				FullLoad = package.ReadSingle();
				HeavyRate = package.ReadSingle();
				HeavyCoal = package.ReadSingle();
			}
			// The || form defaults to true: a package with nothing left yields true without
			// reading. TorchesBurnResin, CustomHorns and TrackTakesCoreWood are true whenever the
			// package stops before them.
			TorchesBurnResin = package.GetPos() >= package.Size() || package.ReadBool();
			CustomHorns = package.GetPos() >= package.Size() || package.ReadBool();
			CrossingDistance = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultCrossingDistance;
			DebugMode = package.GetPos() < package.Size() && package.ReadBool();
			// Admin is the flag Pack wrote for this peer; without it, this player is no admin.
			Admin = package.GetPos() < package.Size() && package.ReadBool();
			HornReach = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultHornReach;
			TrackTakesCoreWood = package.GetPos() >= package.Size() || package.ReadBool();
			HornScareReach = package.GetPos() < package.Size() ? package.ReadSingle() : 15f;
			LowCoalPercent = package.GetPos() < package.Size() ? package.ReadInt() : 10;
			WorkshopReach = package.GetPos() < package.Size() ? package.ReadSingle() : DefaultWorkshopReach;
			// Upgrades default to off, and their amounts to 0, when the package does not carry
			// them.
			Upgrades = package.GetPos() < package.Size() && package.ReadBool();
			UpgradeSpeed = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
			UpgradeAccel = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
			UpgradeCoal = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
			UpgradeBox = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
			UpgradeBrake = package.GetPos() < package.Size() ? package.ReadSingle() : 0f;
			UpgradeWagons = package.GetPos() < package.Size() ? package.ReadInt() : 0;
			TrainOwners = package.GetPos() < package.Size() && package.ReadBool();
			// The client counts as in sync only when the server's version text equals its own.
			RailPlugin.Host.InSync = ServerVersion == RailPlugin.Host.Version;
			known = true;
			RailPlugin.Log.LogInfo("rail settings from the server" + (changed ? ", changed in the session" : "") +
				": " + Summary() + ", admin " + Admin);
			if (changed) Applied();
		}

		// The write time of the file decides when it is read again
		static DateTime WriteTime() =>
			file == null || !File.Exists(file.ConfigFilePath) ? DateTime.MinValue
			: File.GetLastWriteTimeUtc(file.ConfigFilePath);

		/// <summary>
		/// Seconds between looks at the file, measured with Time.time.
		/// </summary>
		const float WatchEvery = 2f;

		static bool watching;
		static DateTime fileTime;
		static float nextWatch;

		/// <summary>
		/// With DebugMode on a server, looks at the file every 2 seconds and reads it again when its
		/// write time changed, then sends the new values to every player.
		/// </summary>
		public static void Watch()
		{
			// Returns early on most frames: when the file is not watched, or when two seconds have
			// not passed since the last look.
			if (!watching || Time.time < nextWatch) return;
			nextWatch = Time.time + WatchEvery;
			DateTime now = WriteTime();
			// Only a changed write time causes a reload, so an untouched file costs one query of
			// its write time every two seconds.
			if (now == fileTime) return;
			try { file.Reload(); }
			catch (Exception e)
			{
				// The failing write time is stored, so the same broken file is not tried again
				// every two seconds; the next write to it is.
				fileTime = now;
				RailPlugin.Log.LogWarning("rail debug: the changed file " + FileName + " could not be read, the values stay as they were: " + e.Message);
				return;
			}
			fileTime = WriteTime();
			ReadServer();
			Changed("the file changed");
		}

		// Called with every reason a value of this session changed, the file or the menu
		static void Changed(string why)
		{
			// After each change, watching follows DebugMode, and once it is off only Load turns it
			// on again.
			watching = DebugMode;
			RailPlugin.Log.LogInfo("rail debug: " + why + ", the settings go to every player: " + Summary());
			// Each peer gets its own package carrying its own admin flag, and the host then
			// applies the new values locally through Applied.
			foreach (ZNetPeer peer in ZNet.instance.GetPeers())
				ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "bf_rail_settings",
					Pack(IsAdmin(peer.m_uid)));
			Applied();
		}

		/// <summary>Shows the new values on the hammer, the map and the debug menu.</summary>
		public static void Applied()
		{
			// The hammer is refreshed only while it is held, and the map is skipped on a dedicated
			// server.
			if (Pieces.OnHammer) Pieces.Show();
			if (!ZNet.instance.IsDedicated()) RailMap.Switched();
			DebugMenu.Refresh();
		}

		// An admin of the server, or this very player on a listen host
		public static bool IsAdmin(long sender)
		{
			// A known peer counts as admin when its host name is in the server's admin list. A
			// sender with no peer counts as admin only when it is this machine's own session, the
			// player on a listen host.
			var peer = ZNet.instance.GetPeer(sender);
			return peer != null
				? ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_socket.GetHostName())
				: sender == ZDOMan.GetSessionID();
		}

		/// <summary>
		/// Checks DebugMode first and admin rights second, and tells the sender through a text key
		/// why it failed. The menu opens, or a value is set, only when both pass.
		/// </summary>
		static bool Allowed(long sender, string what)
		{
			if (!DebugMode) { RailPlugin.Log.LogInfo("rail debug: " + RailAsk.Who(sender) + " wanted to " + what + ", DebugMode is off"); Network.Tell(sender, Text.Pack("debug_off")); return false; }
			if (!IsAdmin(sender)) { RailPlugin.Log.LogWarning("rail debug: " + RailAsk.Who(sender) + " wanted to " + what + " and is no admin"); Network.Tell(sender, Text.Pack("debug_admins")); return false; }
			return true;
		}

		/// <summary>How the menu shows one value: a switch, a number with its range, a choice, or a word.</summary>
		public enum Kind { Toggle, Whole, Number, Choice, Words }

		/// <summary>
		/// A bool becomes a switch, and an int or a float becomes a number only when it has a
		/// range. An enum is a choice, and anything else, such as a string, is edited as a word.
		/// Example: MaxCoal, with 20 to 500, is Whole; Hits is Choice; Fuel is Words.
		/// </summary>
		static Kind KindOf(ConfigEntryBase entry)
		{
			Type type = entry.SettingType;
			object range = entry.Description.AcceptableValues;
			if (type == typeof(bool)) return Kind.Toggle;
			if (type == typeof(int) && range is AcceptableValueRange<int>) return Kind.Whole;
			if (type == typeof(float) && range is AcceptableValueRange<float>) return Kind.Number;
			return type.IsEnum ? Kind.Choice : Kind.Words;
		}

		// The values of the section Server the admin sees and may change, DebugMode left out.
		public static void OnAskValues(long sender)
		{
			// Runs only on the server, and answers only an admin while DebugMode is on.
			if (!Network.IsServer || !Allowed(sender, "open the rail settings menu")) return;
			ZPackage package = new ZPackage();
			package.Write(serverEntries.Count);
			foreach (ConfigEntryBase entry in serverEntries)
			{
				Kind kind = KindOf(entry);
				float low = 0f, high = 0f;
				// The bounds stay 0 and 0 for an entry without a range.
				if (entry.Description.AcceptableValues is AcceptableValueRange<int> ints) { low = ints.MinValue; high = ints.MaxValue; }
				else if (entry.Description.AcceptableValues is AcceptableValueRange<float> floats) { low = floats.MinValue; high = floats.MaxValue; }
				package.Write(entry.Definition.Key);
				package.Write((int)kind);
				package.Write(entry.GetSerializedValue());
				package.Write(low);
				package.Write(high);
				package.Write(kind == Kind.Choice ? string.Join("|", Enum.GetNames(entry.SettingType)) : "");
				package.Write(entry.Description.Description);
			}
			// The answer goes only to the player who asked.
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, "bf_rail_values", package);
		}

		// An admin sets a value from the menu, it is written to the file and goes to every player.
		public static void OnSet(long sender, string key, string value)
		{
			if (!Network.IsServer || !Allowed(sender, "set " + key + " to " + value)) return;
			// Only keys in serverEntries are accepted, so a key outside Server, or DebugMode
			// itself, is refused and logged.
			ConfigEntryBase entry = serverEntries.FirstOrDefault(e => e.Definition.Key == key);
			if (entry == null) { RailPlugin.Log.LogWarning("rail debug: " + RailAsk.Who(sender) + " wanted to set " + key + ", the section Server has no such entry"); return; }
			// Comparing the file text before and after the set shows a value that did not take:
			// text that does not parse, or a value held at the range's edge where the entry
			// already stood. Example: with TopSpeed at 40, setting 90 is held at 40 and nothing
			// changes; with TopSpeed at 30, it becomes 40 and is saved.
			string before = entry.GetSerializedValue();
			entry.SetSerializedValue(value);
			string after = entry.GetSerializedValue();
			if (after == before)
			{
				// The player is told only when the text sent differs from the current text;
				// sending the same text is just logged.
				if (value != before) Network.Tell(sender, Text.Pack("debug_kept", ("key", key), ("value", value)));
				RailPlugin.Log.LogInfo("rail debug: " + RailAsk.Who(sender) + " set " + key + " to " + value + ", it stays " + before);
				return;
			}
			Save(RailAsk.Who(sender) + " set " + key + " from " + before + " to " + after);
		}

		/// <summary>
		/// Sets a value of the section Server like the menu does, for tests.
		/// </summary>
		public static string SetForTest(string key, string value)
		{
			// Skips the server and admin checks of OnSet and returns a line starting with ok or no
			// for the caller to read.
			ConfigEntryBase entry = serverEntries.FirstOrDefault(e => e.Definition.Key == key);
			if (entry == null) return "no: the section Server has no entry " + key;
			string before = entry.GetSerializedValue();
			entry.SetSerializedValue(value);
			string after = entry.GetSerializedValue();
			if (after != before) Save("a scenario set " + key + " from " + before + " to " + after);
			return "ok: " + key + " is " + after;
		}

		// Every writer of a change of the file goes through here, then pushes the values on
		static void Save(string why)
		{
			// The write time is taken right after saving, so Watch does not take this machine's
			// own write for a change from outside and read it again. ReadServer and Changed then
			// update the fields and push them to every peer.
			file.Save();
			fileTime = WriteTime();
			ReadServer();
			Changed(why);
		}
	}
}
