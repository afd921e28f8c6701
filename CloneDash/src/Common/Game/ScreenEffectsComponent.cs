/*
 * Owns the screen effects and the two same-sized offscreen textures that the frame passes through.
 * The caller runs Begin, draws the scene, runs End, then runs Draw. In Draw each effect, in add
 * order, may render from the read texture into the write texture. Then one effect may present the
 * result, or it is drawn plainly, and every effect draws its overlay last.
 */
namespace CloneDash.Common.Game;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Nucleus;
using Nucleus.Engine;
using Nucleus.Types;
using Raylib_cs;

public class ScreenEffectsComponent : IRhythmGameComponent {
	private readonly Level level;
	private readonly IConductor conductor;
	private static int nextTypeId;

	public ScreenEffectsComponent(Level level, IConductor conductor) {
		this.level = level;
		this.conductor = conductor;
		this.effects = [];
		this.byType = [];
	}

	public Nucleus.ManagedMemory.RenderTexture RenderTexture { get; private set; }
	public Nucleus.ManagedMemory.RenderTexture RenderTexture2 { get; private set; }

	public T Add<T>(T effect) where T : ScreenEffect {
		effect.Attach(this.level, this.conductor, this);
		this.effects.Add(effect);

		// Each distinct T gets a sequential id the first time it is used, and the array grows to
		// fit that id. Adding a second effect of the same T replaces its lookup entry, but both
		// effects stay in the render list.
		var typeId = TypeId<T>.Value;
		if (typeId >= this.byType.Length) {
			Array.Resize(ref this.byType, typeId + 1);
		}
		this.byType[typeId] = effect;
		return effect;
	}

	public void Begin(float width, float height) {
		// Both textures are recreated together whenever the requested size changes, so the read
		// and write textures always match.
		if (this.RenderTexture == null || this.RenderTexture.GetWidth() != width || this.RenderTexture.GetHeight() != height) {
			this.RenderTexture?.Dispose();
			this.RenderTexture2?.Dispose();
			this.RenderTexture = (Nucleus.ManagedMemory.RenderTexture)Nucleus.Common.CommonDependencies.textures.CreateRenderTexture((int)width, (int)height, 4, true);
			this.RenderTexture2 = (Nucleus.ManagedMemory.RenderTexture)Nucleus.Common.CommonDependencies.textures.CreateRenderTexture((int)width, (int)height, 4, true);
		}

		this.RenderTexture?.Begin();
	}

	public void Draw(FrameState frameState) {
		if (this.RenderTexture == null || this.RenderTexture2 == null) {
			return;
		}

		var read = this.RenderTexture;
		var write = this.RenderTexture2;

		// Effects may swap read and write through the refs, so after this loop read holds the
		// latest processed image.
		foreach (var effect in this.effects) {
			effect.Render(frameState, ref read, ref write);
		}

		// Any stops at the first effect that presents, so Present is not called on later effects
		// in that frame.
		var isDrawing = this.effects.Any(e => e.Present(frameState, read));
		if (!isDrawing) {
			// The negative height flips the image vertically, because render textures are stored
			// upside down.
			read.Draw(new(0, 0, frameState.WindowWidth, -frameState.WindowHeight), new(0, 0), Nucleus.Common.Types.Color.White);
		}

		foreach (var effect in this.effects) {
			effect.RenderOverlay(frameState);
		}
	}

	public void End() {
		this.RenderTexture?.End();
	}

	public T Get<T>() where T : ScreenEffect {
		var typeId = TypeId<T>.Value;
		if (typeId >= this.byType.Length || this.byType[typeId] is not T found) {
			throw new InvalidOperationException($"{typeof(T).Name} was never added to the screen effects.");
		}
		return found;
	}

	private char[] ActiveEffectsBuffer;

	public ReadOnlySpan<char> GetActiveEffects() {
		if (!Nucleus.EngineCore.developer.GetBool()) {
			return "";
		}

		this.ActiveEffectsBuffer ??= new char[1024];

		var buffer = this.ActiveEffectsBuffer.AsSpan();
		var length = 0;
		// Only effects with a non-zero target are listed, separated by commas, and one buffer is
		// reused across calls.
		foreach (var effect in this.effects) {
			if (effect.Target != 0) {
				var name = effect.GetType().Name;
				if (length != 0) {
					", ".CopyTo(buffer[length..]);
					length += 2;
				}

				name.CopyTo(buffer[length..]);
				length += name.Length;
			}
		}

		return buffer[..length];
	}

	public void Initialize() {
		foreach (var effect in this.effects) {
			effect.Initialize();
		}
	}

	public void Reset() {
		foreach (var effect in this.effects) {
			effect.Reset();
		}
	}

	private ScreenEffect[] byType;

	private readonly List<ScreenEffect> effects;

	private static class TypeId<T> where T : ScreenEffect
	{
		/// <summary>
		/// Ids start at 0, and Interlocked keeps them unique even when two types are first used on
		/// different threads.
		/// </summary>
		public static readonly int Value = Interlocked.Increment(ref nextTypeId) - 1;
	}
}
