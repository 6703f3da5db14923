// Stand-in for the host's entity extension service: the entities here have no attached
// properties, so there is nothing to attach.
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s
{
	public class EntityExtensionService : IEntityExtensionService
	{
		public void CompleteAttachedProperties(IEntityBase[] entities)
		{
		}

		public void ExtendEntities(IConfigurationRepository configurationRepository, IEntityBase[] entities)
		{
		}

		public IReadOnlyCollection<Type> GetAttachedPropertiesTypes(Type entityType)
		{
			return [];
		}
	}
}
