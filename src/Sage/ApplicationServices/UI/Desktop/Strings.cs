/*
 * Holds fixed message and title text for the desktop drivers as compile-time constants, which are
 * copied into each place that references them.
 */
namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// Text resources of the desktop drivers.
	/// </summary>
	internal static class Strings
	{
		internal const string SecurityLogonCanceled = "The Timberline Office sign-in was canceled.";
		internal const string IncompatibleSecurity = "The installed Timberline Office security is not compatible with this version of the Desktop.";
		internal const string SecurityAdministration = "Security Administration";
		/// <summary>
		/// Composite format string whose {0} placeholder takes the company name, so it must pass
		/// through string.Format before display.
		/// </summary>
		internal const string CompanySelectorDlgMsg = "You do not have access to the company \"{0}\" in the start in folder. Select another company.";
		internal const string DesktopTitle = "Timberline Office Desktop";
	}
}
