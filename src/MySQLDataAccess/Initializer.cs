namespace AldaFen.MySQLDataAccess
{
	public class Initializer
	{
		public static void Initialize () {
			// No line of the program uses a MySQL data-access type: nothing to set up
		}
	}
}
