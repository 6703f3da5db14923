/*
 * Checks that a user in edition keeps saved changes apart from the version. Other users, the
 * no-user view and the store still see the version, and the user gets their own view back after
 * the version cache is dropped. The tests also cover a reset that rebuilds or drops the user's
 * copy, auto-configuration edits staying private, and conflicts listing entities the version
 * changed after the user did.
 */
using FendaVia.Em2s.Configuration;
using Xunit;
using static FendaVia.Em2s.Tests.TestHost;

namespace FendaVia.Em2s.Tests
{
	public class UserEditionTests
	{
		/// <summary>
		/// Names alice when resetting her cached copy.
		/// </summary>
		private static readonly ConfigurationUser Alice = new("alice", true);

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void UserInEdition_SeesTheirSavedChangesAloneAndGetsThemBackAfterReload(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			string[] version = ["Line 1", "Line 2", "Plant", "Station 1", "Station 2"];
			string[] alicesView = ["Alice's line", "Line 2", "Plant", "Station 1", "Station 3"];
			using (var alice = host.Open("alice"))
			{
				Rename(alice, host.Line1.Id, "Alice's line");
				var created = alice.CreateEntity(new CreateEntityObjectCriteria { EntityType = typeof(Station), ParentId = host.Line1.Id, EntityName = "Station 3" });
				alice.Add(created);
				alice.Delete((EntityBase)alice.Get(host.Station2.Id));
				alice.SaveChanges(new ConfigurationRepositorySaveChangesOptions());

				Assert.Equal(alicesView, Names(alice));
				var station3 = (Station)alice.Get(new ObjectCriteria { ObjectIds = { created.Id }, IncludeEntityReferencesName = true }).Single();
				// The reference name follows alice's own rename of the parent, not the version's
				// name.
				Assert.Equal("Alice's line", station3.ParentReference.Name);
			}

			using (var bob = host.Open("bob"))
				Assert.Equal(version, Names(bob));
			using (var noUser = host.Open())
				Assert.Equal(version, Names(noUser));
			Assert.Equal(version, Names(host.Stored()));

			// Dropping the version cache and reopening rebuilds alice's view from her saved
			// modifications.
			host.Get<IConfigurationRepositoryCacheManager>().DisposeVersionCache(FirstVersion.Id);
			using var reopened = host.Open("alice");
			Assert.Equal(alicesView, Names(reopened));
		}

		[Fact]
		public void ResetUserVersion_RebuildsTheUsersCopyFromTheStore()
		{
			using var host = new TestHost(false);
			using var alice = host.Open("alice");
			Rename(alice, host.Line1.Id, "Alice's line");
			((EntityBase)alice.Get(host.Station1.Id)).Name = "Not saved";

			host.Get<IConfigurationRepositoryCacheManager>().ResetUserVersion(new ConfigurationRepositoryCacheWarmContext(FirstVersion, Alice));

			using var reopened = host.Open("alice");
			Assert.Equal(["Alice's line", "Line 2", "Plant", "Station 1", "Station 2"], Names(reopened));
		}

		[Fact]
		public void ResetUserVersion_DropsTheUsersLayerOfTheSharedCache()
		{
			using var host = new TestHost(true);
			using (var alice = host.Open("alice"))
				Rename(alice, host.Line1.Id, "Alice's line");

			// In the shared cache, the reset drops alice's layer entirely, so even her saved
			// rename is gone.
			host.Get<IConfigurationRepositoryCacheManager>().ResetUserVersion(new ConfigurationRepositoryCacheWarmContext(FirstVersion, Alice));

			using var reopened = host.Open("alice");
			Assert.Equal("Line 1", reopened.Get(host.Line1.Id).Name);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void AutoConfiguration_ChangesNoEntityThatOthersRead(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using var version = host.Open();
			host.SignIn("alice");
			using var autoConfiguration = host.Get<IConfigurationRepositoriesFactory>().CreateConfigurationRepositoryForAutoConfiguration(FirstVersion);
			((EntityBase)autoConfiguration.Get(host.Line1.Id)).Name = "Changed by the auto-configuration";

			Assert.Equal("Line 1", version.Get(host.Line1.Id).Name);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void VersionUpdate_KeepsTheChangeOfAUserInEdition(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using (var alice = host.Open("alice"))
				Rename(alice, host.Line1.Id, "Alice's line");

			using (var version = host.Open())
				Rename(version, host.Line1.Id, "Version's line");

			using var reopened = host.Open("alice");
			Assert.Equal("Alice's line", reopened.Get(host.Line1.Id).Name);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Conflicted_GivesTheUsersVersionsOfEntitiesTheVersionChangedSince(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			using (var alice = host.Open("alice"))
			{
				Rename(alice, host.Line1.Id, "Alice's line");
				Rename(alice, host.Line2.Id, "Alice's other line");
			}

			using (var version = host.Open())
				Rename(version, host.Line1.Id, "Version's line");

			using (var alice = host.Open("alice"))
				Assert.Equal(["Alice's line"], Names(alice.Get(new ObjectCriteria { Conflicted = true })));
			using var bob = host.Open("bob");
			Assert.Empty(bob.Get(new ObjectCriteria { Conflicted = true }));
		}
	}
}
