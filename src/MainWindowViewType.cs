/*
 * Names the views the main window can switch between.
 */
namespace WelleNia
{
	public enum MainWindowViewType
	{
		ScannerView,
		DeviceView,
		AboutView,
	}
}
