/*
 * Stand-in for the engine: something that lives in a level, thinks and draws each frame.
 */
using Nucleus.Engine;
using Nucleus.Types;

namespace Nucleus.Entities;

public partial class Entity
{
	public Level Level { get; internal set; } = null!;
	public bool Visible { get; set; } = true;
	/// <summary>False for an entity another part draws, which the level then leaves out.</summary>
	public bool RendersItself { get; set; } = true;
	public bool Removed { get; private set; }

	public virtual void Initialize() { }
	public virtual void Think(FrameState frameState) { }
	public virtual void Render(FrameState frameState) { }

	public void Remove() => Removed = true;
}
