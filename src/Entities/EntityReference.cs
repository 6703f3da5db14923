namespace FendaVia.Em2s.Entities
{
	/// <summary>
	/// A reference with the details of the referenced entity that a query asked for.
	/// </summary>
	public class EntityReference : IEntityReference
	{
		public Guid? Id { get; set; }
		public IEntityBase Instance { get; set; }
		public bool IsEmbedded { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Mnemonic { get; set; }
		public EntityReferenceOwnerPath OwnerPath { get; set; }
		public EntityReferenceAdditionalInformation EntityReferenceAdditionalInformation { get; set; }
	}
}
