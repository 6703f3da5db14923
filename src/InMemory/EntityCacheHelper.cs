/*
 * Helpers used when querying cached entities. One decides whether an entity satisfies a single
 * property criterion. The other writes display details of referenced entities into the references
 * that a caller-supplied getter returns, mutating them in place under control of the criteria's
 * Include flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FendaVia.Em2s.Entities;

namespace FendaVia.Em2s.InMemory;

internal static class EntityCacheHelper
{
    /// <summary>
    /// Entities are enriched one at a time, and the getter decides which of each entity's
    /// references are filled.
    /// </summary>
    public static void IncludeReferencesProperties(
        ObjectCriteria? criteria,
        IEntityBase[] entities,
        Func<IEntityBase, IEnumerable<IEntityReference>?> referenceGetter)
    {
        foreach (var entity in entities)
        {
            EnrichEntityReferenceInstances(criteria, entity, referenceGetter);
        }
    }

    public static bool IsPropertyValueMatch(IEntityBase entity, ObjectPropertyCriteria propertyCriteria)
    {
        ValidationHelper.IsNotNull(entity);
        ValidationHelper.IsNotNull(propertyCriteria);

        var propertyName = propertyCriteria.Name;

        // HACK: For previous behavior compatibility
        if (propertyCriteria.Value is Guid && propertyCriteria.Name.EndsWith("Reference") is false)
        {
            // Example: criterion Name "Parent" with a Guid value becomes "ParentReference" and so
            // reaches the parent shortcut below.
            propertyName += "Reference";
        }

        // This name test ignores case, while the reflection lookup further down compares names
        // exactly.
        if (propertyName.Equals(nameof(IEntityDescriptor.ParentReference), StringComparison.OrdinalIgnoreCase)
            && propertyCriteria.Value is Guid ownerId) // HACK: To avoid to convert a Guid to a IEntityExtended in order to compare with entity's OwnerReference
        {
            return entity.ParentId == ownerId;
        }

        if (propertyName.Equals(nameof(IEntityDescriptor.Mnemonic), StringComparison.OrdinalIgnoreCase)
            && propertyCriteria.Value is string mnemonicValue)
        {
            // Unlike the general string case below, the mnemonic Contains test is case-sensitive,
            // and any operator other than Contains falls back to exact equality.
            if (propertyCriteria.Operator is ObjectPropertyOperatorCriteria.Contains)
            {
                return entity.Mnemonic.Contains(mnemonicValue);
            }

            return entity.Mnemonic == mnemonicValue;
        }

        // SingleOrDefault throws if more than one returned property carries this exact name.
        var propertyInfo = ReflectionHelper.GetProperties(entity.GetType()).SingleOrDefault(p => p.Name == propertyName);

        if (propertyInfo is null)
        {
            // An unknown property counts as a non-match rather than an error.
            return false;
        }

        var propertyValue = propertyInfo.GetValue(entity, null);

        if (propertyValue is IEntityReference propertyEntityReference)
        {
            // Reference properties compare only their Id with the criterion value through
            // object.Equals, so only a boxed Guid can match and the operator is ignored.
            return Equals(propertyEntityReference.Id, propertyCriteria.Value);
        }

        if (propertyCriteria.Operator is ObjectPropertyOperatorCriteria.Contains)
        {
            if (propertyInfo.PropertyType == typeof(string))
            {
                // A null property matches only a null criterion. Example: "Main Pump" contains
                // "pump" is true because case is ignored.
                return propertyValue is null ? propertyCriteria.Value is null : propertyCriteria.Value is not null && ((string)propertyValue).Contains((string)propertyCriteria.Value, StringComparison.OrdinalIgnoreCase);
            }

            throw new NotSupportedException($"The '{propertyCriteria.Operator}' operator is not supported to query '{propertyInfo.PropertyType}' types for the '{propertyInfo.Name}' property.");
        }

        // object.Equals also compares the boxed types, so an int 5 property does not equal a long
        // 5 criterion.
        return Equals(propertyValue, propertyCriteria.Value);
    }

    private static void EnrichEntityReferenceInstances(ObjectCriteria? criteria, IEntityBase entity, Func<IEntityBase, IEnumerable<IEntityReference>?> referenceGetter)
    {
        // A null criteria fills in every reference detail; when criteria asks for none of name,
        // description, mnemonic, owner path or additional information, nothing is filled in.
        if (criteria is not null && criteria.IncludeEntityReferencesName is false && criteria.IncludeEntityReferencesDescription is false
            && criteria.IncludeEntityReferencesMnemonic is false && criteria.IncludeEntityReferencesOwnerPath is false
            && criteria.IncludeEntityReferenceAdditionalInformation is false)
        {
            return;
        }

        // References whose Instance is not loaded are skipped, and a null getter result counts as
        // empty.
        var entityReferences = from r in referenceGetter(entity) ?? Array.Empty<IEntityReference>()
                               where r.Instance is not null
                               select r;

        foreach (var entityReference in entityReferences)
        {
            // The cast assumes each reference is an EntityReference; any other implementation
            // throws InvalidCastException here.
            var er = (EntityReference)entityReference;
            var referencedEntity = er.Instance!;

            if (criteria?.IncludeEntityReferencesName ?? true)
            {
                er.Name = referencedEntity.Name;
            }

            if (criteria?.IncludeEntityReferencesDescription ?? true)
            {
                er.Description = referencedEntity.Description;
            }

            if (criteria?.IncludeEntityReferencesMnemonic ?? true)
            {
                er.Mnemonic = referencedEntity.Mnemonic;
            }

            if (criteria?.IncludeEntityReferencesOwnerPath ?? true)
            {
                er.OwnerPath = GetOwnerPath(referencedEntity);
            }

            if (criteria?.IncludeEntityReferenceAdditionalInformation ?? true)
            {
                er.EntityReferenceAdditionalInformation = EntityReferenceAdditionalInformation.BuildAdditionalInformation(referencedEntity);
            }
        }
    }

    /// <summary>
    /// Builds the names from the outermost Root down to the entity by prepending each Root's name.
    /// Example: C with Root B, B with Root A, A its own Root gives [C], then [B, C], then [A, B,
    /// C], and the loop stops because A equals its own Root.
    /// </summary>
    private static EntityReferenceOwnerPath GetOwnerPath(IEntityBase entity)
    {
        var ownerPath = new List<string>
        {
            entity.Name,
        };

        // An entity that is not an EntityBase, or has no Root, yields a path holding only its own
        // name.
        var currentEntity = (entity as EntityBase)?.Root as IEntityBase;

        while (currentEntity is not null && currentEntity != entity)
        {
            ownerPath.Insert(0, currentEntity.Name);

            var parentEntity = (currentEntity as EntityBase)?.Root;

            if (currentEntity.Equals(parentEntity))
            {
                break;
            }

            currentEntity = parentEntity as IEntityBase;
        }

        return new EntityReferenceOwnerPath(ownerPath);
    }
}
