// Stand-in for the game's goods: a stock of one good and which goods count in whole units or as stone.
using System.Collections.Generic;

public class Merchandise
{
    // Blocks and tablets are counted in hundredths of a unit.
    public static readonly HashSet<Good> IndividualUnits = new HashSet<Good> { Good.GraniteBlocks, Good.TreasuryTablet, Good.MarbleBlocks };
    public static readonly HashSet<Good> Foods = new HashSet<Good> { Good.Wheat, Good.Meat, Good.Fish };
    public static readonly HashSet<Good> Luxuries = new HashSet<Good> { Good.Jewelry, Good.LuxuryMaterials, Good.Gems, Good.Incense };

    public static bool IsLuxuryGood(Good good) => Luxuries.Contains(good);
    public static readonly HashSet<Good> Stones = new HashSet<Good> { Good.Limestone, Good.Plainstone, Good.Sandstone, Good.Granite, Good.Marble };

    private static uint lastId;
    public Good Type;
    public float Quantity;
    public uint UniqueId;

    public Merchandise(Good type, float quantity, uint uniqueId = 0u)
    {
        Type = type;
        Quantity = quantity;
        UniqueId = uniqueId;
    }

    public static uint GenerateUniqueId() => ++lastId;

    public static bool IsIndividualUnit(Good good) => IndividualUnits.Contains(good);
    public bool IsIndividualUnit() => IsIndividualUnit(Type);
    public static bool IsFood(Good good) => Foods.Contains(good);
    public bool IsStone() => Stones.Contains(Type);
}

public enum GoodAvailability { None, NotAvailable, Import, Export, ImportExport }

public enum TradeRule { None, Power, Equilibrium, PowerExport, City, UsePriceGradient, OnlyExchange, AlwaysSell, CannotTrade }

public class GoodData
{
    public GoodAvailability TradedWithOtherCities;
    public TradeRule AppliedRule;
    public int Quantity;
    public int ThisYearImportedQuantity;
    public int ThisYearExportedQuantity;
}

public class GoodPrice
{
    public int BuyPrice;
    public int SellPrice;
}
