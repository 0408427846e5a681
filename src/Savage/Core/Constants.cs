/*
 * Compile-time ids for the lbl* label properties, each value spelled exactly like its field name.
 */
namespace EvvoNia.Savage.Core
{
    /// <summary>Ids dos rótulos de <see cref="Strings.LabelIds"/>; cada valor é o próprio nome.</summary>
    public static class Constants
    {
        /// <summary>
        /// Only the string value is seen outside the code, so renaming a field leaves the id
        /// unchanged, while editing a value changes the id it stands for.
        /// </summary>
        public const string lblPlatformTitle = "lblPlatformTitle";
        public const string lblStatus = "lblStatus";
        public const string lblConnection = "lblConnection";
        public const string lblReconnect = "lblReconnect";
        public const string lblMultiroom = "lblMultiroom";
        public const string lblPowerOn = "lblPowerOn";
        public const string lblPowerOff = "lblPowerOff";
        public const string lblAllZonesOff = "lblAllZonesOff";
        public const string lblOff = "lblOff";
        public const string lblZones = "lblZones";
        public const string lblRefresh = "lblRefresh";
        public const string lblLicense = "lblLicense";
        public const string lblCheckLicense = "lblCheckLicense";
        public const string lblVolume = "lblVolume";
        public const string lblInput = "lblInput";
        public const string lblBass = "lblBass";
        public const string lblMid = "lblMid";
        public const string lblTreble = "lblTreble";
        public const string lblVolumeDown = "lblVolumeDown";
        public const string lblVolumeUp = "lblVolumeUp";
        public const string lblEqualizer = "lblEqualizer";
    }
}
