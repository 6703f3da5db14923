namespace FendaVia.Em2s
{
	/// <summary>
	/// A query: every filter given must hold; the Include flags ask for reference details.
	/// </summary>
	public class ObjectCriteria
	{
		public List<Guid> ObjectIds { get; set; } = [];
		public List<Type> Types { get; set; } = [];
		public List<ObjectPropertyCriteria> Properties { get; set; } = [];
		public Guid? ReferenceId { get; set; }
		public ObjectCriteria References { get; set; }
		public bool? Conflicted { get; set; }
		public bool FromAutoConfiguration { get; set; }
		public bool IncludeEntityReferencesName { get; set; }
		public bool IncludeEntityReferencesDescription { get; set; }
		public bool IncludeEntityReferencesMnemonic { get; set; }
		public bool IncludeEntityReferencesOwnerPath { get; set; }
		public bool IncludeEntityReferenceAdditionalInformation { get; set; }
	}
}
