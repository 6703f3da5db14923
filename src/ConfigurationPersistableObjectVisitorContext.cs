/*
 * Selects the public instance properties that have both a get and a set accessor, through the
 * shared Instance. EntityCloner walks these properties, so a reference held in a get-only property
 * stays shared with the original.
 */
using System.Reflection;

namespace FendaVia.Em2s
{
	/// <summary>
	/// Visits the public read-write properties.
	/// </summary>
	public class ConfigurationPersistableObjectVisitorContext : IObjectVisitorContext
	{
		public static ConfigurationPersistableObjectVisitorContext Instance { get; } = new();

		public IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			return ReflectionHelper.GetProperties(type).Where(p => p.CanRead && p.CanWrite);
		}
	}
}
