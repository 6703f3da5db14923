namespace FendaVia.Em2s
{
	/// <summary>
	/// What every configuration entity exposes to the cache.
	/// </summary>
	public interface IEntityBase
	{
		Guid Id { get; }
		Guid? ParentId { get; }
		string Name { get; }
		string Description { get; }
		string Mnemonic { get; }
	}
}
