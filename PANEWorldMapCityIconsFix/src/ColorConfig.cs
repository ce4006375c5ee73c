/*
 * Holds float RGBA colour components; r defaults to zero and alpha to 1.
 */
namespace PANEWorldMapCityIconsFix
{
	public class ColorConfig
	{
		public float r;
		public float g = 0.39f;
		public float b = 0.48f;
		public float a = 1f;
	}
}
