/*
 * Builds a service provider with the host services and the configuration repository cache, then
 * writes a small plant, line and station tree for version 1 straight into the physical repository.
 * It then reads and writes that tree through cached repositories. The HttpContext put on the
 * accessor before each CreateConfigurationRepository call decides which signed-in user, if any,
 * the repository is opened for. The last lines print whether alice's new station is visible to
 * alice, to bob and to the version opened with no user.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

// The host registers its own services, then the configuration cache.
using var provider = new ServiceCollection()
	.AddLogging()
	.AddOptions()
	.AddHttpContextAccessor()
	.AddStandInHostServices()
	.AddConfigurationRepositoryCache()
	.BuildServiceProvider();

// A small version, saved straight to the physical repository.
var version = new ConfigurationVersion(1);
// Parent is set to the entity instance itself, so each line points at this plant.
var plant = new Plant { Id = Guid.NewGuid(), Name = "Plant" };
var line1 = new Line { Id = Guid.NewGuid(), Name = "Line 1", Mnemonic = "L1", Parent = plant };
var line2 = new Line { Id = Guid.NewGuid(), Name = "Line 2", Mnemonic = "L2", Parent = plant };
// The entities are listed with parents before children, and they are saved in this order.
IEntityBase[] entities =
[
	plant, line1, line2,
	new Station { Id = Guid.NewGuid(), Name = "Station 1.1", Parent = line1 },
	new Station { Id = Guid.NewGuid(), Name = "Station 1.2", Parent = line1 },
	new Station { Id = Guid.NewGuid(), Name = "Station 2.1", Parent = line2 },
];
// Writes go to the physical repository, not through the cache, and all six entities are stored by
// the single SaveChanges call below.
using (var physicalRepository = provider.GetRequiredService<IPhysicalConfigurationRepositoryFactory>().GetRepository(version))
{
	foreach (var entity in entities)
		physicalRepository.Add(entity);
	physicalRepository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());
}

// A user signed in on the current request opens the version through the cache.
var contextAccessor = provider.GetRequiredService<IHttpContextAccessor>();
var factory = provider.GetRequiredService<IConfigurationRepositoriesFactory>();
// The request is set before the repository is opened, so the repository is opened for alice.
contextAccessor.HttpContext = SignedIn("alice");
using var repository = factory.CreateConfigurationRepository(version);

// The Types filter keeps only Line entities, so this prints the two line names.
Console.WriteLine("Lines: " + Names(repository.Get(new ObjectCriteria { Types = { typeof(Line) } })));
// Operator is left at its default, Equal, so only the line whose Mnemonic is exactly "L2" matches.
Console.WriteLine("Mnemonic L2: " + Names(repository.Get(new ObjectCriteria
{
	Properties = { new ObjectPropertyCriteria { Name = nameof(EntityBase.Mnemonic), Value = "L2" } }
})));
Console.WriteLine("Referring to Line 1:");
foreach (var station in repository.Get(new ObjectCriteria { ReferenceId = line1.Id, IncludeEntityReferencesName = true, IncludeEntityReferencesOwnerPath = true }).Cast<EntityBase>())
	Console.WriteLine($"  {station.Name} -> {station.ParentReference.Name} (owner path: {station.ParentReference.OwnerPath})");

var created = repository.CreateEntity(new CreateEntityObjectCriteria { EntityType = typeof(Station), ParentId = line2.Id, EntityName = "Station 2.2" });
repository.Add(created);
repository.SaveChanges(new ConfigurationRepositorySaveChangesOptions());
Console.WriteLine($"alice created {created.Name} under {((EntityBase)created).Parent.Name}; alice sees it: {repository.Get(created.Id) is not null}");

contextAccessor.HttpContext = SignedIn("bob");
using (var otherRepository = factory.CreateConfigurationRepository(version))
	Console.WriteLine($"bob sees it: {otherRepository.Get(created.Id) is not null}");

// With no request there is no signed-in user, so this repository reads the version itself.
contextAccessor.HttpContext = null;
using (var versionRepository = factory.CreateConfigurationRepository(version))
	Console.WriteLine($"the version (no signed-in user) has it: {versionRepository.Get(created.Id) is not null}");

// The NameIdentifier claim carries the user id. A non-empty authentication type makes the identity
// authenticated.
static HttpContext SignedIn(string userId) => new DefaultHttpContext
{
	User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId)], "example"))
};

// Joins the names with ", ", and gives an empty string when there are no entities.
static string Names(IEnumerable<IEntityBase> entities) => string.Join(", ", entities.Select(e => e.Name));

/// <summary>
/// These empty subclasses differ only by type, which is what the Types filter matches.
/// </summary>
class Plant : EntityBase;

class Line : EntityBase;

class Station : EntityBase;
