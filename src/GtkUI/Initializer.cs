using Gtk;
using Opmind.Utilities;
using AldaFen.UI;

namespace AldaFen.GtkUI
{
	public class Initializer
	{
		/// <summary>
		/// Set only by Initialize; InitializeUIManager reads it, so it must run after Initialize.
		/// </summary>
		static Window MainWindow;

		/// <summary>
		/// Builds the main window, full screen unless decorated, showing that the terminal loads
		/// </summary>
		public static void Initialize (bool decorated, string softwareVersion) {
			MainWindow = new Window("AldaFen FMCG " + softwareVersion);
			MainWindow.Decorated = decorated;
			if (!decorated) {
				MainWindow.Fullscreen();
			}
			MainWindow.Add(new Label("Loading..."));
			// Closing the window ends the Gtk main loop.
			MainWindow.DeleteEvent += delegate { Application.Quit(); };
			MainWindow.ShowAll();
		}

		/// <summary>
		/// Registering the manager is the point the tests wait for before ending a run.
		/// </summary>
		public static void InitializeUIManager () {
			ObjectManager.Global[typeof(IUIManager)] = new GtkUIManager(MainWindow);
		}
	}

	/// <summary>
	/// Gtk user interface over the main window
	/// </summary>
	public class GtkUIManager : IUIManager, IScreen
	{
		public readonly Window Window;
		readonly Image Background = new Image();

		public GtkUIManager (Window window) {
			Window = window;
		}

		public IScreen Screen {
			get { return this; }
		}

		public void ChangeBackground (int background) {
			// Background 3 gives images/background3.png, relative to the working folder.
			Background.File = "images/background" + background + ".png";
		}

		public void Start () {
			// A Window holds one child, so the loading label must go before the background is
			// added.
			Window.Remove(Window.Child);
			Window.Add(Background);
			Window.ShowAll();
		}
	}
}
