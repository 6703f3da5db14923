using System.Runtime.Serialization;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Entities;

namespace FendaVia.Em2s
{
	/// <summary>
	/// Base of the configuration entities. The parent is held as a reference, so it is indexed and
	/// rewired like any other reference.
	/// </summary>
	public abstract class EntityBase : IEntityBase, IEntityDescriptor
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Mnemonic { get; set; }
		[DataMember]
		public EntityReference ParentReference { get; set; } = new();
		public Guid? ParentId => ParentReference?.Id;

		public IEntityBase Parent
		{
			get => ParentReference?.Instance;
			set => ParentReference = new EntityReference { Id = value?.Id, Instance = value };
		}

		/// <summary>
		/// The owning entity: the parent, or the entity itself at the top.
		/// </summary>
		public IEntityBase Root => Parent ?? this;

		/// <summary>
		/// Initialises a new entity.
		/// </summary>
		public virtual void Create(EntityCreationContext context)
		{
			Id = Guid.NewGuid();
		}
	}
}
