/*
 * Stand-in for the engine: a level. The engine loop calls Frame once a frame, which advances the
 * clocks, runs due timers, Think and the entities' Think, and then RenderFrame, which runs the
 * render hooks in order: PreRenderBackground, PreRender, Render, the entities, PostRenderEntities,
 * PostRender, then the UI. Curtime stands still while Paused; Realtime never does.
 */
using Nucleus.Entities;
using Nucleus.Types;
using Nucleus.UI;
using Raylib_cs;

namespace Nucleus.Engine;

public partial class Level
{
	public List<Entity> Entities { get; } = [];
	public TimerManager Timers { get; } = new();
	public Nucleus.ManagedMemory.ShaderManager Shaders { get; } = new();
	public Element RootPanel { get; }

	public double Realtime { get; private set; }
	public double Curtime { get; private set; }
	public double RealtimeDelta { get; private set; }
	public double CurtimeDelta { get; private set; }
	public float RealtimeDeltaF => (float)RealtimeDelta;
	public double RendertimeDelta => RealtimeDelta;

	public bool Paused { get; set; }
	public bool Render3D { get; set; }
	public virtual bool IsInGame => false;

	public Level()
	{
		RootPanel = new Element(null);
		RootPanel.Level = this;
	}

	public T Add<T>(T entity) where T : Entity
	{
		entity.Level = this;
		Entities.Add(entity);
		entity.Initialize();
		return entity;
	}

	public virtual void Initialize(params object?[] args) { }
	public virtual void OnUnload() { }
	public virtual void Think(FrameState frameState) { }
	public virtual void PreRenderBackground(FrameState frameState) { }
	public virtual void PreRender(FrameState frameState) { }
	public virtual void Render(FrameState frameState) { }
	public virtual void PostRenderEntities(FrameState frameState) { }
	public virtual void PostRender(FrameState frameState) { }
	public virtual void CalcView2D(FrameState frameState, ref Camera2D camera) { }

	/// <summary>
	/// One frame of thinking, <paramref name="delta"/> seconds after the last one.
	/// </summary>
	public void Frame(FrameState frameState, double delta)
	{
		RealtimeDelta = delta;
		Realtime += delta;
		CurtimeDelta = Paused ? 0 : delta;
		Curtime += CurtimeDelta;
		Timers.Run(Realtime);
		// A level that a timer, a click or an entity replaces stops thinking at once.
		if (EngineCore.Level != this) return;
		RootPanel.ThinkRecursive(frameState);
		if (EngineCore.Level != this) return;
		Think(frameState);
		foreach (Entity entity in Entities.ToArray())
			if (EngineCore.Level == this)
				entity.Think(frameState);
		Entities.RemoveAll(e => e.Removed);
	}

	public void RenderFrame(FrameState frameState)
	{
		PreRenderBackground(frameState);
		Camera2D camera = new() { Zoom = 1 };
		CalcView2D(frameState, ref camera);
		Raylib.BeginMode2D(camera);
		PreRender(frameState);
		Render(frameState);
		foreach (Entity entity in Entities)
			if (entity.Visible && entity.RendersItself)
				entity.Render(frameState);
		PostRenderEntities(frameState);
		Raylib.EndMode2D();
		PostRender(frameState);
		RootPanel.PaintRecursive();
	}
}

public static class LevelExtensions
{
	public static T? AsNullable<T>(this Level? level) where T : Level => level as T;
}

/// <summary>
/// Runs actions a number of seconds of Realtime after they were queued.
/// </summary>
public class TimerManager
{
	private readonly List<(double Due, double Delay, Action Action)> timers = [];
	private double now;

	public void Simple(double delay, Action action) => timers.Add((now + delay, delay, action));

	internal void Run(double realtime)
	{
		now = realtime;
		foreach (var timer in timers.Where(t => t.Due <= realtime).ToArray())
		{
			timers.Remove(timer);
			timer.Action();
		}
	}
}
