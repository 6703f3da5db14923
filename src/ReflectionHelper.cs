/*
 * Reflection shortcuts. GetProperties returns the public instance properties, inherited ones
 * included. InstantiateOrGetUninitialized runs the parameterless constructor when there is one;
 * otherwise it makes the object without running any constructor, so fields stay at their defaults
 * and field initializers are skipped.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FendaVia.Em2s
{
	public static class ReflectionHelper
	{
		public static PropertyInfo[] GetProperties(Type type)
		{
			return type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
		}

		/// <summary>
		/// Uses the parameterless constructor when there is one.
		/// </summary>
		public static object InstantiateOrGetUninitialized(Type type)
		{
			return type.GetConstructor(Type.EmptyTypes) is null
				? RuntimeHelpers.GetUninitializedObject(type)
				: Activator.CreateInstance(type);
		}
	}
}
