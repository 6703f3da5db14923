namespace FendaVia.Em2s
{
	/// <summary>
	/// A link to another entity by id; Instance is the entity once it is resolved.
	/// </summary>
	public interface IEntityReference
	{
		Guid? Id { get; set; }
		IEntityBase Instance { get; set; }
		bool IsEmbedded { get; }
	}
}
