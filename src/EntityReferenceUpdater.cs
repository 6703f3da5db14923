/*
 * Reconnects a set of entities to one another. For each entity, every reference and collection
 * item found through the visitor context that names an entity of the set is pointed at the set's
 * own instance. The entities in the set then refer only to each other's instances, never to
 * outside copies with the same id.
 */
namespace FendaVia.Em2s
{
	/// <summary>
	/// Points the references and collection items of a set of entities at the set's own instances.
	/// </summary>
	public class EntityReferenceUpdater(IObjectVisitorContext visitorContext)
	{
		private readonly IObjectVisitorContext visitorContext = visitorContext;

		public void UpdateEntityReferences(IEnumerable<IEntityBase> entities)
		{
			// ToDictionary throws on a duplicate id, so the set must hold each entity only once.
			var entitiesById = entities.ToDictionary(e => e.Id);
			foreach (var entity in entitiesById.Values)
			{
				foreach (var property in visitorContext.GetProperties(entity.GetType()))
				{
					switch (property.GetValue(entity))
					{
						// A reference with no Id, or with an Id outside the set, is left
						// unchanged.
						case IEntityReference { Id: not null } reference when entitiesById.TryGetValue(reference.Id.Value, out var instance):
							reference.Instance = instance;
							break;
						case IEntityCollection entityCollection:
							var items = entityCollection.Collection;
							for (var i = 0; i < items.Count; i++)
							{
								// Items are replaced in place by index. Items that are not
								// entities, and ids outside the set, stay as they are.
								if (items[i] is IEntityBase item && entitiesById.TryGetValue(item.Id, out var itemInstance))
									items[i] = itemInstance;
							}
							break;
					}
				}
			}
		}
	}
}
