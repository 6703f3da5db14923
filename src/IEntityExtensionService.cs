using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s
{
	/// <summary>
	/// The host's service that attaches extension properties to entities.
	/// </summary>
	public interface IEntityExtensionService
	{
		void CompleteAttachedProperties(IEntityBase[] entities);
		void ExtendEntities(IConfigurationRepository configurationRepository, IEntityBase[] entities);
		IReadOnlyCollection<Type> GetAttachedPropertiesTypes(Type entityType);
	}
}
