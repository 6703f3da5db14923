/*
 * Selects the public instance properties marked with DataMemberAttribute, through the shared
 * Instance. Unlike the persistable context, this one skips read-write properties that carry no
 * such attribute.
 */
using System.Reflection;
using System.Runtime.Serialization;

namespace FendaVia.Em2s
{
	/// <summary>
	/// Visits the properties marked [DataMember].
	/// </summary>
	public class DataMemberObjectVisitorContext : IObjectVisitorContext
	{
		public static DataMemberObjectVisitorContext Instance { get; } = new();

		public IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			return ReflectionHelper.GetProperties(type).Where(p => p.IsDefined(typeof(DataMemberAttribute), true));
		}
	}
}
