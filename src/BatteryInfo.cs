namespace WelleNia
{
    /// <summary>
    /// A device's battery state as the device library reports it.
    /// </summary>
    public class BatteryInfo
    {
        /// <summary>
        /// Charge in percent.
        /// </summary>
        public int level;
    }
}
