/*
 * Copies an entity shallowly with object.MemberwiseClone. It then gives each entity reference and
 * entity collection held in a public read-write property a fresh object in the copy. The copy can
 * therefore be edited without touching the original's references, while the entities those
 * references point at stay the same instances. The tests clone a cached entity this way before
 * changing it and saving it.
 */
using System.Reflection;

namespace FendaVia.Em2s
{
	/// <summary>
	/// Copies entities: the copy gets its own reference objects and collections, while the entities
	/// they point at stay the same instances.
	/// </summary>
	public static class EntityCloner
	{
		/// <summary>
		/// MemberwiseClone is protected, so it is called through reflection. This lets it copy any
		/// object, including the reference objects.
		/// </summary>
		private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic);

		public static TEntity DeepCloneByPreservingReferences<TEntity>(this TEntity entity) where TEntity : IEntityBase
		{
			var clone = (TEntity)MemberwiseCloneMethod.Invoke(entity, null);
			foreach (var property in ConfigurationPersistableObjectVisitorContext.Instance.GetProperties(entity.GetType()))
			{
				// Null and all other values fall through and keep the field copy that
				// MemberwiseClone already made.
				switch (property.GetValue(entity))
				{
					case IEntityReference reference:
						// A shallow copy of the reference, so changing the copy's Id or Instance
						// leaves the original reference alone.
						property.SetValue(clone, MemberwiseCloneMethod.Invoke(reference, null));
						break;
					case IEntityCollection entities:
						// A new collection of the same runtime type, filled in order with the same
						// items. The entities inside stay shared.
						var collection = (IEntityCollection)ReflectionHelper.InstantiateOrGetUninitialized(entities.GetType());
						foreach (var item in entities.Collection)
							collection.Collection.Add(item);
						property.SetValue(clone, collection);
						break;
				}
			}

			return clone;
		}

		public static IEnumerable<IEntityBase> DeepCloneByPreservingReferences(this IEnumerable<IEntityBase> entities)
		{
			// ToArray clones every entity once, eagerly, so enumerating the result twice gives the
			// same copies.
			return entities.Select(e => e.DeepCloneByPreservingReferences()).ToArray();
		}
	}
}
