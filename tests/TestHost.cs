using System.Collections;
using System.Runtime.Serialization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Entities;

namespace FendaVia.Em2s.Tests
{
	/// <summary>
	/// The container as a host builds it, with version 1 saved in the store: a plant holding two
	/// lines, a station under each, the second fed by the first.
	/// </summary>
	public sealed class TestHost : IDisposable
	{
		public static readonly ConfigurationVersion FirstVersion = new(1);

		public TestHost(bool sharedCache, Action<IServiceCollection> configure = null)
		{
			var services = new ServiceCollection()
				.AddLogging()
				.AddOptions()
				.AddHttpContextAccessor()
				.AddStandInHostServices();
			configure?.Invoke(services);
			Provider = services.AddConfigurationRepositoryCache(sharedCache).BuildServiceProvider();

			Plant = new Plant { Id = Guid.NewGuid(), Name = "Plant", Mnemonic = "P" };
			Line1 = new Line { Id = Guid.NewGuid(), Name = "Line 1", Mnemonic = "L1", Description = "first line", Parent = Plant };
			Line2 = new Line { Id = Guid.NewGuid(), Name = "Line 2", Mnemonic = "L2", Parent = Plant };
			Station1 = new Station { Id = Guid.NewGuid(), Name = "Station 1", Mnemonic = "S1", Parent = Line1 };
			Station2 = new Station { Id = Guid.NewGuid(), Name = "Station 2", Mnemonic = "S2", Parent = Line2 };
			Station2.FeederReference = new EntityReference { Id = Station1.Id };
			Plant.Lines.AddRange([Line1, Line2]);
			Store(Plant, Line1, Line2, Station1, Station2);
		}

		public ServiceProvider Provider { get; }
		public Plant Plant { get; }
		public Line Line1 { get; }
		public Line Line2 { get; }
		public Station Station1 { get; }
		public Station Station2 { get; }

		public T Get<T>() => Provider.GetRequiredService<T>();

		/// <summary>
		/// Opens the version through the cache for a user signed in on the request, or for no request.
		/// </summary>
		public IConfigurationRepository Open(string userId = null, ConfigurationVersion version = null)
		{
			SignIn(userId);
			return Get<IConfigurationRepositoriesFactory>().CreateConfigurationRepository(version ?? FirstVersion);
		}

		public void SignIn(string userId)
		{
			Get<IHttpContextAccessor>().HttpContext = userId is null ? null : new DefaultHttpContext
			{
				User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId)], "test"))
			};
		}

		/// <summary>
		/// Saves entities to the version in the store, behind the cache.
		/// </summary>
		public void Store(params IEntityBase[] entities)
		{
			using var repository = Get<IPhysicalConfigurationRepositoryFactory>().GetRepository(FirstVersion);
			foreach (var entity in entities)
				repository.Add(entity);
			repository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());
		}

		public IEntityBase[] Stored(ConfigurationUser user = null)
		{
			using var repository = Get<IPhysicalConfigurationRepositoryFactory>().GetRepository(FirstVersion, false, user);
			return repository.Get(new ObjectCriteria());
		}

		public void Dispose() => Provider.Dispose();

		public static string[] Names(IEnumerable<IEntityBase> entities) => entities.Select(e => e.Name).Order().ToArray();

		public static string[] Names(IConfigurationRepository repository) => Names(repository.Get(new ObjectCriteria()));

		/// <summary>
		/// Renames a copy of the cached entity, so a shared instance is never changed, and saves it.
		/// </summary>
		public static void Rename(IConfigurationRepository repository, Guid id, string name)
		{
			var entity = ((EntityBase)repository.Get(id)).DeepCloneByPreservingReferences();
			entity.Name = name;
			repository.Update(entity);
			repository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());
		}
	}

	public class Plant : EntityBase
	{
		[DataMember]
		public EntityList Lines { get; set; } = [];
	}

	public class Line : EntityBase;

	public class Station : EntityBase
	{
		[DataMember]
		public EntityReference FeederReference { get; set; } = new();
	}

	public class EntityList : List<IEntityBase>, IEntityCollection
	{
		public IList Collection => this;
	}
}
