/*
 * Configuration key names for the target version, update check interval and update service
 * address.
 */
namespace AU {
	internal class Constants {
		internal const string TargetVersionConfigKey = "targetVersion";
		internal const string AutoUpdateCheckIntervalConfigKey = "autoUpdateCheckInterval";
		internal const string AutoUpdateServiceUriConfigKey = "autoUpdateServiceUri";
	}
}
