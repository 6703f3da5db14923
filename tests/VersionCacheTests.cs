/*
 * Tests how the cache manager handles versions. Disposing a version's cache makes the next warm
 * reload from the store, and transferring a cached version to a new id lets it be served from
 * memory. Each test runs once per cache mode.
 */
using FendaVia.Em2s.Configuration;
using Xunit;
using static FendaVia.Em2s.Tests.TestHost;

namespace FendaVia.Em2s.Tests
{
	public class VersionCacheTests
	{
		private static readonly ConfigurationVersion SecondVersion = new(2);
		private static readonly ConfigurationVersion ThirdVersion = new(3);
		private static readonly ConfigurationUser Alice = new("alice", true);

		/// <summary>
		/// The flag picks the TestHost cache mode, and both modes must pass the same assertions.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DisposeVersionCache_LoadsTheVersionAgainOnTheNextOpen(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			var manager = host.Get<IConfigurationRepositoryCacheManager>();
			manager.Warm(new ConfigurationRepositoryCacheWarmContext(FirstVersion, Alice));
			host.Store(new Line { Id = Guid.NewGuid(), Name = "Line 3" });
			manager.DisposeVersionCache(FirstVersion.Id);
			var warm = manager.Warm(new ConfigurationRepositoryCacheWarmContext(FirstVersion, null));

			Assert.Equal((6, false), (warm.EntitiesCount, warm.FromCache));
			using var alice = host.Open("alice");
			Assert.Contains("Line 3", Names(alice));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void TransferVersionCache_ServesTheNextVersionFromMemoryWithTheUsersChanges(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			var manager = host.Get<IConfigurationRepositoryCacheManager>();
			using (var editor = host.Open("alice"))
				Rename(editor, host.Line1.Id, "Alice's line");

			manager.TransferVersionCache(FirstVersion, Alice, SecondVersion);
			// The second transfer has no user and carries the data on to the third version, which
			// then warms from memory with 5 objects.
			manager.TransferVersionCache(SecondVersion, null, ThirdVersion);

			Assert.True(manager.Warm(new ConfigurationRepositoryCacheWarmContext(ThirdVersion, null)).FromCache);
			using (var third = host.Open(null, ThirdVersion))
				Assert.Equal(5, third.Get(new ObjectCriteria()).Length);
			// Alice's rename, made in her session before the first transfer, is still there on the
			// second version.
			Assert.True(manager.Warm(new ConfigurationRepositoryCacheWarmContext(SecondVersion, Alice)).FromCache);
			using (var alice = host.Open("alice", SecondVersion))
				Assert.Equal("Alice's line", alice.Get(host.Line1.Id).Name);

			manager.DisposeVersionCache(SecondVersion.Id);
			using var reopened = host.Open("alice", SecondVersion);
			// After the dispose, reopening the second version shows no objects, so its earlier
			// contents came from the transferred cache.
			Assert.Empty(Names(reopened));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void TransferVersionCache_ForAUserNotInEditionTransfersTheVersion(bool sharedCache)
		{
			using var host = new TestHost(sharedCache);
			var manager = host.Get<IConfigurationRepositoryCacheManager>();
			manager.Warm(new ConfigurationRepositoryCacheWarmContext(FirstVersion, null));
			// bob is built without the second argument Alice has, yet the data still moves and the
			// second version lists the five seeded names.
			manager.TransferVersionCache(FirstVersion, new ConfigurationUser("bob"), SecondVersion);

			using var second = host.Open(null, SecondVersion);
			Assert.Equal(["Line 1", "Line 2", "Plant", "Station 1", "Station 2"], Names(second));
		}
	}
}
