/*
 * Lists seventeen world-map city icon kinds, numbered implicitly from zero in declaration order.
 */
namespace PANEWorldMapCityIconsFix
{
	public enum CityIcon
	{
		Enkomi,
		Pwenet,
		Sawu,
		GreeceOrRome,
		Kyrene,
		ForeignCityNubia,
		Tyre,
		ForeignCityGeneric,
		Qadesh,
		ForeignCityOasis,
		Lebanon,
		Gaza,
		PlayerCity,
		PharaohCity,
		EgyptianCity,
		PharaohCityHighRank,
		PharaohCityLowRank
	}
}
