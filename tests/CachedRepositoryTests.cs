using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Entities;
using Xunit;
using static FendaVia.Em2s.Tests.TestHost;

namespace FendaVia.Em2s.Tests
{
	public class CachedRepositoryTests
	{
		[Theory]
		[InlineData(false, typeof(ConfigurationRepositoryCacheManager))]
		[InlineData(true, typeof(SharedConfigurationRepositoryCacheManager))]
		public void Register_ChoosesTheManagerAndDecoratesTheExtensionService(bool sharedCache, Type managerType)
		{
			using var host = new TestHost(sharedCache);

			// The sharedCache flag alone decides the manager type. Both setups decorate the
			// extension service and the factory.
			Assert.IsType(managerType, host.Get<IConfigurationRepositoryCacheManager>());
			Assert.IsType<CachedEntityExtensionServiceDecorator>(host.Get<IEntityExtensionService>());
			Assert.IsType<CachedConfigurationRepositoriesFactory>(host.Get<IConfigurationRepositoriesFactory>());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Open_WarmsTheVersionOnceThenServesItFromMemory(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			var manager = host.Get<IConfigurationRepositoryCacheManager>();
			var context = new ConfigurationRepositoryCacheWarmContext(FirstVersion, null);
			// Before any Warm, Get for the version throws InvalidOperationException, so a cache
			// must be warmed before it is read.
			Assert.Throws<InvalidOperationException>(() => manager.Get(new ObjectRepositoryCacheRequest(FirstVersion, null)));

			var warm = manager.Warm(context);
			// This line is stored after warming, so it lies behind the cache. The count of 5 and
			// the five names prove that reads come from the cache, not the store.
			host.Store(new Line { Id = Guid.NewGuid(), Name = "Behind the cache" });
			using var repository = host.Open();

			Assert.Equal((5, false), (warm.EntitiesCount, warm.FromCache));
			Assert.Equal(["Line 1", "Line 2", "Plant", "Station 1", "Station 2"], Names(repository));
			// A second Warm with the same context reports FromCache.
			Assert.True(manager.Warm(context).FromCache);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Query_FiltersByIdsTypesPropertiesAndReferences(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using var repository = host.Open();
			IEntityBase[] Where(string name, object value, ObjectPropertyOperatorCriteria @operator = ObjectPropertyOperatorCriteria.Equal) =>
				repository.Get(new ObjectCriteria { Properties = { new ObjectPropertyCriteria { Name = name, Value = value, Operator = @operator } } });

			// Ids come back in the order requested, with the repeated Station 2 id dropped.
			Assert.Equal([host.Station2.Id, host.Line1.Id], repository.Get(new ObjectCriteria { ObjectIds = { host.Station2.Id, host.Line1.Id, host.Station2.Id } }).Select(e => e.Id));
			Assert.Equal(["Line 1", "Line 2"], Names(repository.Get(new ObjectCriteria { Types = { typeof(Line) } })));
			Assert.Equal(["Line 2"], Names(Where(nameof(EntityBase.Name), "Line 2")));
			// Contains on Name finds both lines for "LINE", while on Mnemonic below, "s" finds
			// nothing. The assertions therefore expect different case handling for these two
			// properties.
			Assert.Equal(["Line 1", "Line 2"], Names(Where(nameof(EntityBase.Name), "LINE", ObjectPropertyOperatorCriteria.Contains)));
			Assert.Equal(["Station 1"], Names(Where(nameof(EntityBase.Mnemonic), "S1")));
			Assert.Equal(["Station 1", "Station 2"], Names(Where(nameof(EntityBase.Mnemonic), "S", ObjectPropertyOperatorCriteria.Contains)));
			Assert.Empty(Where(nameof(EntityBase.Mnemonic), "s", ObjectPropertyOperatorCriteria.Contains));
			// A reference property such as Parent, or Feeder on Station, matches the id of the
			// entity it points at.
			Assert.Equal(["Line 1", "Line 2"], Names(Where(nameof(EntityBase.Parent), host.Plant.Id)));
			Assert.Equal(["Station 2"], Names(Where("Feeder", host.Station1.Id)));
			// An unknown property name gives an empty result, while Contains on ParentId throws
			// NotSupportedException.
			Assert.Empty(Where("Unknown", "Line 1"));
			Assert.Throws<NotSupportedException>(() => Where(nameof(EntityBase.ParentId), "x", ObjectPropertyOperatorCriteria.Contains));
			Assert.Equal(["Station 2"], Names(repository.Get(new ObjectCriteria { ReferenceId = host.Station1.Id })));
			Assert.Equal(["Line 2", "Station 1"], Names(repository.Get(new ObjectCriteria { References = new ObjectCriteria { ObjectIds = { host.Station2.Id } } })));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Query_FillsOnlyTheRequestedReferenceDetails(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using var repository = host.Open();
			Station Station1(ObjectCriteria criteria)
			{
				criteria.ObjectIds.Add(host.Station1.Id);
				return (Station)repository.Get(criteria).Single();
			}

			var parent = Station1(new ObjectCriteria { IncludeEntityReferenceAdditionalInformation = true }).ParentReference;
			// When only the additional information is requested, only it is filled, and Name stays
			// null.
			Assert.Equal(("Line", null), (parent.EntityReferenceAdditionalInformation?.EntityType, parent.Name));

			parent = Station1(new ObjectCriteria
			{
				IncludeEntityReferencesName = true,
				IncludeEntityReferencesDescription = true,
				IncludeEntityReferencesMnemonic = true,
				IncludeEntityReferencesOwnerPath = true,
				IncludeEntityReferenceAdditionalInformation = true
			}).ParentReference;
			Assert.Equal(("Line 1", "first line", "L1", "Plant / Line 1", "Line"),
				(parent.Name, parent.Description, parent.Mnemonic, parent.OwnerPath.ToString(), parent.EntityReferenceAdditionalInformation.EntityType));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Write_ReachesTheStoreAndTheCacheAndDeletionClearsReferences(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using var repository = host.Open();
			var added = new Station { Id = Guid.NewGuid(), Name = "Station 3", Mnemonic = "S3", Parent = host.Line1 };
			// The cached entity is cloned first, so the cache is changed only through
			// ApplyCurrentValues and SaveChanges.
			var station2 = ((Station)repository.Get(host.Station2.Id)).DeepCloneByPreservingReferences();
			station2.Description = "applied";

			repository.Add(added);
			repository.ApplyCurrentValues(station2);
			repository.Delete((EntityBase)repository.Get(host.Line2.Id));
			var options = new ConfigurationRepositorySaveChangesOptions();
			var saved = new List<string>();
			options.EntityAdded += (_, e) => saved.Add($"added {e.Name}");
			options.EntityUpdated += (_, e) => saved.Add($"updated {e.Name}");
			options.EntityDeleted += (_, e) => saved.Add($"deleted {e.Name}");
			repository.SaveChanges(options);
			Rename(repository, host.Line1.Id, "Line 1 renamed");

			// The events fire in the order the changes were queued.
			Assert.Equal(["added Station 3", "updated Station 2", "deleted Line 2"], saved);

			string[] expected = ["Line 1 renamed", "Plant", "Station 1", "Station 2", "Station 3"];
			Assert.Equal(expected, Names(host.Stored()));
			Assert.Equal(expected, Names(repository));
			Assert.Equal("applied", repository.Get(host.Station2.Id).Description);
			Assert.Null(repository.Get(host.Station2.Id).ParentId);
			Assert.Equal([host.Line1.Id], ((Plant)repository.Get(host.Plant.Id)).Lines.Select(l => l.Id));
			Assert.Equal(["Station 1", "Station 3"], Names(repository.Get(new ObjectCriteria { ReferenceId = host.Line1.Id })));

#pragma warning disable CS0618 // DeleteAll is obsolete but still offered
			// DeleteAll queues a delete for every entity, so after the save both the store and the
			// cache are empty.
			repository.DeleteAll();
#pragma warning restore CS0618
			repository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());
			Assert.Empty(host.Stored());
			Assert.Empty(Names(repository));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Write_KeepsTheReferenceIndexWhenAReferenceIsRetargetedClearedAndSetAgain(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using var repository = host.Open();
			var station4 = new Station { Id = Guid.NewGuid(), Name = "Station 4", Parent = host.Line2 };
			// Saves a clone of Station 2 with a new feeder reference, adding any given entities in
			// the same save.
			void Feed(Guid? feederId, params IEntityBase[] added)
			{
				var station2 = ((Station)repository.Get(host.Station2.Id)).DeepCloneByPreservingReferences();
				station2.FeederReference = new EntityReference { Id = feederId };
				repository.Update(station2);
				foreach (var entity in added)
					repository.Add(entity);
				repository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());
			}

			// Station 4 is added in the same save as the reference to it, and it is found through
			// that reference at once.
			Feed(station4.Id, station4);
			Assert.Equal(["Station 2"], Names(repository.Get(new ObjectCriteria { ReferenceId = station4.Id })));
			// The reference is cleared, then pointed at Station 1, and then Station 2 is renamed.
			Feed(null);
			Feed(host.Station1.Id);
			Rename(repository, host.Station2.Id, "Station 2 renamed");

			// The new name proves the index returns the current Station 2, not a stale copy.
			// Station 4 is no longer listed because the reference to it was replaced.
			Assert.Equal(["Station 2 renamed"], Names(repository.Get(new ObjectCriteria { ReferenceId = host.Station1.Id })));
			Assert.Empty(repository.Get(new ObjectCriteria { ReferenceId = station4.Id }));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CreateEntity_MakesANewEntityUnderItsParent(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using var repository = host.Open();

			var created = repository.CreateEntity(new CreateEntityObjectCriteria { EntityType = typeof(Station), ParentId = host.Line2.Id, EntityName = "Station 3" });
			// CreateEntity only builds the entity, so Get finds nothing until Add and SaveChanges.
			Assert.Null(repository.Get(created.Id));
			repository.Add(created);
			repository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());

			Assert.IsType<Station>(created);
			Assert.NotEqual(Guid.Empty, created.Id);
			Assert.Equal(["Station 2", "Station 3"], Names(repository.Get(new ObjectCriteria { ReferenceId = host.Line2.Id })));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void EntityExtension_RunsOnlyForTheCachedRepository(bool sharedCache)
		{
			var extension = new RecordingEntityExtensionService();
			// The recording service is registered before the cache decorates it.
			using var host = new TestHost(sharedCache, services => services.AddSingleton<IEntityExtensionService>(extension));
			using var repository = host.Open();
			using var physicalRepository = host.Get<IPhysicalConfigurationRepositoryFactory>().GetRepository(FirstVersion);

			// Add and Update hand their entity to the extension service right away, before any
			// save.
			repository.Add(host.Station1);
			repository.Update(host.Station2);
			host.Get<IEntityExtensionService>().ExtendEntities(physicalRepository, [host.Line1]);

			Assert.Equal([host.Station1, host.Station2], extension.Extended);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void User_ComesFromTheSignedInUserOfTheRequest(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			// Alice's rename stays in her own view.
			using (var alice = host.Open("alice"))
				Rename(alice, host.Line1.Id, "Alice's line");

			using (var noRequest = host.Open())
			{
				Assert.Equal("Line 1", noRequest.Get(host.Line1.Id).Name);
				Rename(noRequest, host.Line2.Id, "Version's line");
			}

			// A request with no signed-in user counts as no user, so it sees the version's rename
			// but not alice's.
			host.Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext();
			using var anonymous = host.Get<IConfigurationRepositoriesFactory>().CreateConfigurationRepository(FirstVersion);
			Assert.Equal(["Line 1", "Version's line"], Names(anonymous.Get(new ObjectCriteria { Types = { typeof(Line) } })));
			// The store holds the version's rename and not alice's.
			Assert.Equal(["Line 1", "Version's line"], Names(host.Stored().OfType<Line>()));
		}

		/// <summary>
		/// Records the entities passed to ExtendEntities. Its other members do nothing.
		/// </summary>
		private class RecordingEntityExtensionService : IEntityExtensionService
		{
			public List<IEntityBase> Extended { get; } = [];

			public void CompleteAttachedProperties(IEntityBase[] entities)
			{
			}

			public void ExtendEntities(IConfigurationRepository configurationRepository, IEntityBase[] entities) => Extended.AddRange(entities);

			public IReadOnlyCollection<Type> GetAttachedPropertiesTypes(Type entityType) => [];
		}
	}
}
