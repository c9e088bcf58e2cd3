/*
 * Keys for the values that describe one firmware update step's display.
 */
namespace WelleNia
{
	public enum FirmwareUpdateStepParam
	{
		Version,
		Spinner,
		Error,
		Warning,
		Done,
		StepTitle,
		BatteryLevel,
		ProgressLevel,
		Hint,
		HintAlign,
		ButtonText,
		ButtonEnabled,
	}
}
