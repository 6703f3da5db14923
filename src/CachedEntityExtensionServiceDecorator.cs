/*
 * Wraps another entity extension service and passes every call through, except that ExtendEntities
 * does nothing unless the repository is a CachedConfigurationRepository.
 */
using FendaVia.Em2s.Configuration;


namespace FendaVia.Em2s
{
	internal class CachedEntityExtensionServiceDecorator(IEntityExtensionService decorated) : IEntityExtensionService
	{
		private readonly IEntityExtensionService decorated = decorated;

		public void CompleteAttachedProperties(IEntityBase[] entities)
		{
			decorated.CompleteAttachedProperties(entities);
		}

		public void ExtendEntities(IConfigurationRepository configurationRepository, IEntityBase[] entities)
		{
			// Any other repository type returns silently, so its entities are not extended through
			// this service.
			if (configurationRepository is not CachedConfigurationRepository)
				return;

			decorated.ExtendEntities(configurationRepository, entities);
		}

		public IReadOnlyCollection<Type> GetAttachedPropertiesTypes(Type entityType)
		{
			return decorated.GetAttachedPropertiesTypes(entityType);
		}
	}
}
