namespace FendaVia.Em2s.Entities
{
	/// <summary>
	/// What a reference tells of the referenced entity beyond its name: its type.
	/// </summary>
	public class EntityReferenceAdditionalInformation
	{
		public string EntityType { get; init; }

		public static EntityReferenceAdditionalInformation BuildAdditionalInformation(IEntityBase entity)
		{
			return new EntityReferenceAdditionalInformation { EntityType = entity.GetType().Name };
		}
	}
}
