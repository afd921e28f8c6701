/*
 * Provides registration helpers that add game parts as singletons to a service collection. Each
 * part is recorded with a RhythmGamePartEntry so the level can force its creation. It is also
 * forwarded under every rhythm-game role interface its registered type implements, so the level
 * finds the same instance through GetServices for each role. Entity parts are created with
 * constructor injection and added to the level before an optional configure step.
 */
using Microsoft.Extensions.DependencyInjection;
using Nucleus.Entities;
using Nucleus.Engine;

namespace CloneDash.Common.Game;

public static class RhythmGamePartExts {
	public static IServiceCollection AddEntityPart<T>(this IServiceCollection parts, Action<T>? configure = null) where T : Entity {
		return parts.AddPart(sp => {
			// ActivatorUtilities fills constructor parameters from the container, and the entity
			// is added to the level before configure runs.
			T entity = sp.GetRequiredService<Level>()
				.Add(ActivatorUtilities.CreateInstance<T>(sp))!;

			configure?.Invoke(entity);

			return entity;
		});
	}

	public static IServiceCollection AddPart<T>(this IServiceCollection parts) where T : class {
		return parts.AddSingleton<T>().ForwardPart<T>();
	}

	public static IServiceCollection AddPart<T>(this IServiceCollection parts, Action<T> configure) where T : class {
		return parts.AddPart(sp => {
			T part = ActivatorUtilities.CreateInstance<T>(sp);
			configure(part);

			return part;
		});
	}

	public static IServiceCollection AddPart<T>(this IServiceCollection parts, Func<IServiceProvider, T> factory) where T : class {
		return parts.AddSingleton(factory).ForwardPart<T>();
	}

	/// <summary>
	/// The part is also exposed as TService, resolving to the same TImpl instance.
	/// </summary>
	public static IServiceCollection AddPart<TService, TImpl>(this IServiceCollection parts) where TImpl : class, TService where TService : class {
		return parts.AddPart<TImpl>().AddSingleton<TService>(sp => sp.GetRequiredService<TImpl>());
	}

	/// <summary>
	/// The given arguments are matched to constructor parameters first, and the rest come from the
	/// container.
	/// </summary>
	public static IServiceCollection AddPartWith<T>(this IServiceCollection parts, params object[] arguments) where T : class {
		return parts.AddPart(sp => ActivatorUtilities.CreateInstance<T>(sp, arguments));
	}

	public static IServiceCollection AddPartWith<TService, TImpl>(this IServiceCollection parts, params object[] arguments) where TImpl : class, TService where TService : class {
		return parts.AddPartWith<TImpl>(arguments).AddSingleton<TService>(sp => sp.GetRequiredService<TImpl>());
	}
	
	/// <summary>
	/// The check uses the registered type T, not the factory's runtime result, so interfaces found
	/// only on a subtype are not forwarded.
	/// </summary>
	private static IServiceCollection Forward<T, TInterface>(this IServiceCollection parts) where T : class where TInterface : class {
		if (typeof(T).IsAssignableTo(typeof(TInterface)))
			parts.AddSingleton<TInterface>(parts => (TInterface) parts.GetRequiredService(typeof(T)));
		
		return parts;
	}

	private static IServiceCollection ForwardPart<T>(this IServiceCollection parts) where T : class {
		parts.AddSingleton(new RhythmGamePartEntry(typeof(T)));

		return parts.Forward<T, IRhythmGameComponent>()
			.Forward<T, IRhythmGameThinker>()
			.Forward<T, IRhythmGameBackgroundPreRenderer>()
			.Forward<T, IRhythmGamePreRenderer>()
			.Forward<T, IRhythmGameRenderer>()
			.Forward<T, IRhythmGameEntityPostRenderer>()
			.Forward<T, IRhythmGamePostRenderer>();
	}
}
