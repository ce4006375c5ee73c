// Stand-in for the game's goods: a stock of one good and which goods count in whole units or as stone.
using System.Collections.Generic;

public class Merchandise
{
    public static readonly HashSet<Good> IndividualUnits = new HashSet<Good>();
    public static readonly HashSet<Good> Foods = new HashSet<Good> { Good.Wheat, Good.Meat, Good.Fish };
    public static readonly HashSet<Good> Stones = new HashSet<Good> { Good.Limestone, Good.Plainstone, Good.Sandstone, Good.Granite, Good.Marble };

    public Good Type;
    public float Quantity;
    public uint Reserved;

    public Merchandise(Good type, float quantity, uint reserved = 0u)
    {
        Type = type;
        Quantity = quantity;
        Reserved = reserved;
    }

    public static bool IsIndividualUnit(Good good) => IndividualUnits.Contains(good);
    public bool IsIndividualUnit() => IsIndividualUnit(Type);
    public static bool IsFood(Good good) => Foods.Contains(good);
    public bool IsStone() => Stones.Contains(Type);
}
