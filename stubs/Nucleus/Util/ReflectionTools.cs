/*
 * Stand-in for the engine: finds and creates the implementations of a type in the loaded
 * assemblies (the mod stores discover their providers this way).
 */
using System.Reflection;

namespace Nucleus.Util;

public static class ReflectionTools
{
	private static IEnumerable<Type> AllTypes() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
	{
		try { return a.GetTypes(); }
		catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
	});

	/// <summary>One instance of every concrete class with a parameterless constructor that implements TInterface.</summary>
	public static TInterface[] InstantiateAllInheritorsOfInterface<TInterface>() where TInterface : class =>
		[.. AllTypes().Where(t => typeof(TInterface).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null)
			.Select(t => (TInterface)Activator.CreateInstance(t)!)];

	/// <summary>Every concrete class deriving from <paramref name="baseType"/>.</summary>
	public static Type[] GetInheritorsOfAbstractType(Type baseType) =>
		[.. AllTypes().Where(t => t.IsClass && !t.IsAbstract && baseType.IsAssignableFrom(t) && t != baseType)];
}
