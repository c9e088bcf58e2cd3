/*
 * Names the actions that can be requested from the about view.
 */
namespace WelleNia
{
	public enum AboutCommandType
	{
		Open,
		Support,
		Policy,
		Eula,
		FAQ,
	}
}
