/*
 * Stages of a firmware update; Disconnected is zero, and each later member counts upward from one.
 */
namespace WelleNia
{
	public enum FirmwareUpdateStep
	{
		Disconnected = 0,
		Connecting,
		StartUpdate,
		PrepareUpdate,
		ProcessingUpdate,
		ApplyUpdate,
		Reboot,
		Competing,
		Updating,
		FinalizeUpdate,
		UpdateDone,
		UpToDate,
		UpdateCancelled,
		UpdateFailed,
		UpdateLowBattery,
		UnknownDevice,
		UnknownVersion
	}
}
