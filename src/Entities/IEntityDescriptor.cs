/*
 * Exposes an entity's parent reference and its mnemonic, both read-only.
 */
namespace FendaVia.Em2s.Entities
{
	public interface IEntityDescriptor
	{
		EntityReference ParentReference { get; }
		string Mnemonic { get; }
	}
}
