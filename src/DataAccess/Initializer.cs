namespace AldaFen.DataAccess
{
	public class Initializer
	{
		/// <summary>
		/// Does nothing, so calling it more than once has no effect.
		/// </summary>
		public static void Initialize () {
			// No line of the program uses a data-access type: nothing to set up
		}
	}
}
