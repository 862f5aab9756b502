using System.Windows;


using Microsoft.Win32;

namespace Yahoo.Messenger.SelreVio
{
	/// <summary>
	/// Methods to handle additional ClickOnce functions that can't be done
	/// natively in the ClickOnce manifests
	/// </summary>
	public static class ClickOnceHelper
	{
		public static void OnAppStartup( object sender, StartupEventArgs e )
		{
			RegistryOperations.Execute( new RegistryOperationsSettings().StartupOperations );
		}

		public static void OnAppExit( object sender, ExitEventArgs e )
		{
			RegistryOperations.Execute( new RegistryOperationsSettings().ShutdownOperations );
		}
	}
}
