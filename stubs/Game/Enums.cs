// Stand-in for the game's enums; a member stands here when a mod names it.
public enum Good { None, Wood, Wheat, Clay, Iron, Marble, Limestone, Plainstone, Sandstone, Granite, GoldBar, Meat, Beer, Planks, Spear, Copper, Livestock, Fish,
    Grain, Poultry, Figs, MoorFlax, NileGrain, Reed, Lettuce, NileFruits,
    MudBricks, TreasuryTablet, GraniteBlocks, MarbleBlocks, PapyrusScrolls, GreekStatue, Chariots, Emmer, Barley, Lentils, GameMeat, Milk,
    Pomegranate, Onion, Linen, Pottery, Gold, Beads, GlazedBeads, GlassBeads, LuxuryMaterials, EgyptianStatue, Silver, Jewelry, Straw,
    // 022's names; where another mod names the same good, one is the other's alias.
    Bronze, Chickpeas, CompositeBow, FaceMask, Flax, Gems, Henna, Hides, Honey, Incense, Lamp, Mummification, Oil, Paint, RoundMirror, Sandals, Shields, SyringeSalve,
    Pomegranates = Pomegranate, Bricks = MudBricks, Papyrus = PapyrusScrolls, Weapons = Spear, Reeds = Reed
}

public enum HouseLevel
{
    Shanty, Reed, Wooden, Stone, Sturdy, Painted, Villa, Elegant, LargeHouse, GrandManor, BeautifulVilla, MagnificentVilla,
    ImposingMansion, Patrician, Metropolitan, Noble, Prominent, Grand, GrandPalace, GrandEstate, PalatialEstate,
    ManorEstateLevel3, ManorEstateLevel4, ManorEstateLevel5, ManorEstateLevel6, ManorEstateLevel7, ManorEstateLevel8,
    LargeDomiciliumT1, LargeDomiciliumT2, LargeDomiciliumT3, LargeDomiciliumT4,
    // 031's names for the two lowest levels, the tent and the shack.
    HOUSE_TENT = Shanty, HOUSE_SHACK = Reed,
    // 022's names for steps of the same ladder, placed where its comparisons with Patrician and Noble put them.
    CommonerGreekHouse = Shanty, LowerMiddleClass = Sturdy, UpperMiddleClass = Villa, UpperClass = BeautifulVilla, PatricianManor = Metropolitan
}

public enum Overseer { None, Overseer_Work, Overseer_Politics, Overseer_Commerce, Overseer_Military, Overseer_Treasury, Overseer_Population, Overseer_Religion, Overseer_External_Work_Kingdom }

public enum NotificationType { PopupOptional, Alert, Error, Info, Message }

public enum SourceType
{
    None, PopulationHighUnemployment, PopulationLowWorkforce, Coronation, CrimeWaveGood, Invasion, KingdomRatingDecreased, KingdomRatingIncreased,
    KingdomRoadBlocked, KingdomRoadBroken, KingdomTroopsRequest, Theft,
    // 022's names.
    MilitaryAttackCancelled, Overlord
}

public enum DifficultyLevel { VeryEasy, Easy, Normal, Hard, VeryHard, Brutal }

public enum DeityName { Ptah, Seth, Osiris, Bast, Ra, None }

public enum EGuildType { Carpenter, Mason, Constructor }

public enum TileOverlay { None, FireRisk, ArchitectRisk, Entertainment, MagistrateAccess, WaterSupply }

public enum Month { January, February, March, April, May, June, July, August, September, October, November, December }

public enum FarmingType { Flax, Grains, Vegetables }

public enum Period { Predynastic, Archaic, OldKingdom, MiddleKingdom, NewKingdom, ValleyOfTheKings, RamsesIIAcrossEgy, AncientConquerors, CleopatrasCapitol }

public enum TerrainType { Grass, Dirt, Sand, Water, Floodplain, Marsh }

public enum MapPrey { None, Herds, Birds }

public enum Sector { None, Monument, Miscellaneous }

public enum ESpriteComputation { Default, ExternalTransitionMask }

public enum EStartStepMode { Start, Restart }

public enum MapAnimalType { Antilope, Asp, Duck, Crocodile, Fish, Hippo, Jackal, Lion, Sheep, Ostrich, Scorpio }

public enum MapHumidity { Arid, Normal, Humid }

public enum MapMusicMode { City, Military }

public enum MapFlagType { SpawnPoint_Migrants, SpawnPoint_WildAnimals }

public enum PharaohRank { Low, High, Pharaoh }

public enum CityStatus { Neutral, Ally, Beylik, Lord, Enemy, Inactive, Incorporated, Independant }

public enum KeyId { PAN_LEFT, PAN_RIGHT, PAN_UP, PAN_DOWN, Snapshot }
