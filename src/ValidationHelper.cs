/*
 * Guards that throw. IsNotNull throws ArgumentNullException, carrying the given name, for null.
 * IsTrue throws a new TException, built without a message, when the condition is false.
 */
namespace FendaVia.Em2s
{
	public static class ValidationHelper
	{
		public static void IsNotNull(object value, string name = null)
		{
			if (value is null)
				throw new ArgumentNullException(name);
		}

		public static void IsTrue<TException>(bool condition) where TException : Exception, new()
		{
			if (!condition)
				throw new TException();
		}
	}
}
