/*
 * Returns true when the type implements IEntityCollection, including subclasses and derived
 * interfaces.
 */
namespace FendaVia.Em2s
{
	public static class TypeHelper
	{
		public static bool IsEntityCollection(Type type)
		{
			return typeof(IEntityCollection).IsAssignableFrom(type);
		}
	}
}
