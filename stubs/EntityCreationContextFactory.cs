// Stand-in for the host's entity creation contexts: a new entity is created in its repository.
namespace FendaVia.Em2s.Configuration
{
	public class EntityCreationContextFactory : IConfigurationRepositoryEntityCreationContextFactory
	{
		public IEntityCreationContextFactory Create(IConfigurationRepository repository)
		{
			return new RepositoryContextFactory(repository);
		}

		private class RepositoryContextFactory(IConfigurationRepository repository) : IEntityCreationContextFactory
		{
			public EntityCreationContext CreateContext(IEntityBase entity)
			{
				return new EntityCreationContext(repository);
			}
		}
	}
}
