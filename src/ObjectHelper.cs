using FendaVia.Em2s.Entities;

namespace FendaVia.Em2s
{
	public static class ObjectHelper
	{
		/// <summary>
		/// One entry per reference property (path: the property name) and one per item of an entity
		/// collection (path: Name[i], an embedded reference to the item).
		/// </summary>
		public static EntityReferenceProperty[] GetEntityReferences(object entity, IObjectVisitorContext visitorContext)
		{
			var references = new List<EntityReferenceProperty>();
			foreach (var property in visitorContext.GetProperties(entity.GetType()))
			{
				if (typeof(IEntityReference).IsAssignableFrom(property.PropertyType))
				{
					references.Add(new EntityReferenceProperty(property.Name, (IEntityReference)property.GetValue(entity), property));
				}
				else if (property.GetValue(entity) is IEntityCollection entities)
				{
					references.AddRange(entities.Collection.OfType<IEntityBase>().Select((item, i) => new EntityReferenceProperty(
						$"{property.Name}[{i}]", new EntityReference { Id = item.Id, Instance = item, IsEmbedded = true }, property)));
				}
			}

			return references.ToArray();
		}

		/// <summary>
		/// The value of the property the path starts with: the reference of a reference path; with
		/// collection, the collection an item path runs through.
		/// </summary>
		public static object GetPropertyValue(EntityReferenceProperty property, object entity, bool collection = false)
		{
			return property.Property.GetValue(entity);
		}
	}
}
