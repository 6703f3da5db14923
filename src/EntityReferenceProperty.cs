using System.Reflection;

namespace FendaVia.Em2s
{
	/// <summary>
	/// A reference found on an entity: its path (a property name, or Name[i] for a collection
	/// item), the reference and the property that holds it.
	/// </summary>
	public class EntityReferenceProperty(string path, IEntityReference reference, PropertyInfo property)
	{
		public string Path { get; } = path;
		public IEntityReference Reference { get; } = reference;
		public PropertyInfo Property { get; } = property;
	}
}
