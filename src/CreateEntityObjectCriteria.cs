/*
 * Asks CreateEntity for an entity of EntityType named EntityName, under ParentId. ParentId may be
 * null.
 */
namespace FendaVia.Em2s
{
	public class CreateEntityObjectCriteria
	{
		public Type EntityType { get; set; }
		public Guid? ParentId { get; set; }
		public string EntityName { get; set; }
	}
}
