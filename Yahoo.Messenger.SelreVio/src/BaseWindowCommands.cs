/*
 * Declares shared routed commands for maximizing, minimizing, closing and showing a menu; windows
 * bind handlers to these exact static instances.
 */
using System.Windows.Input;

namespace Yahoo.Messenger.SelreVio
{

	public static class BaseWindowCommands
	{
		/// <summary>
		/// Bindings match by object identity, so reassigning these public fields would break
		/// bindings already registered.
		/// </summary>
		public static RoutedCommand Maximize = new RoutedCommand("Maximize", typeof(BaseWindowCommands));
		public static RoutedCommand Minimize = new RoutedCommand("Minimize", typeof(BaseWindowCommands));
		public static RoutedCommand CloseWindow = new RoutedCommand("CloseWindow", typeof(BaseWindowCommands));
		public static RoutedCommand ShowMenu = new RoutedCommand("ShowMenu", typeof(BaseWindowCommands));
	}
}
