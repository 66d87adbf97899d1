/*
 * Interfaces for a startable UI manager and its background-changing screen.
 */
namespace AldaFen.UI
{
	public interface IScreen
	{
		void ChangeBackground (int background);
	}

	public interface IUIManager
	{
		IScreen Screen { get; }
		void Start ();
	}
}
