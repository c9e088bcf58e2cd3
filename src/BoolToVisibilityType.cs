/*
 * Selects whether true maps to visible or the inverted mapping.
 */
namespace WelleNia
{
	public enum BoolToVisibilityType
	{
		Regular,
		Reverse,
	}
}
