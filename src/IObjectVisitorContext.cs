using System.Reflection;

namespace FendaVia.Em2s
{
	/// <summary>
	/// Chooses the properties of an entity that are visited.
	/// </summary>
	public interface IObjectVisitorContext
	{
		IEnumerable<PropertyInfo> GetProperties(Type type);
	}
}
