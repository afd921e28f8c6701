/*
 * Shows the character idling on the victory screen. The model is built only in Initialize, so
 * Render and Think do nothing before that call. Think advances the model by the real-time delta.
 */
using CloneDash.Characters;
using CloneDash.Common.Game;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCharacterVictoryInstance : ICharacterVictoryInstance
{
    public const float SCALE = 550.0F;
    private UnbeatableWhiteLabelCharacterDescriptor descriptor;
    private UnbeatableWhiteLabelBeatModel model;

    public UnbeatableWhiteLabelCharacterVictoryInstance(UnbeatableWhiteLabelCharacterDescriptor descriptor) => this.descriptor = descriptor;

    public ICharacterDescriptor GetCharacter()
        => descriptor;
    public void Initialize(RhythmGameLevel game)
    {
        model = new UnbeatableWhiteLabelBeatModel();
        // Uses the same idle state as the main menu's STANDBY.
        model.PlayBeat("BeatCombatIdle01");
    }
    public void PlayAudio() { }
    public void Render()
        => model?.RenderBeat(default, SCALE);
    public void Think()
        => model?.Update(Nucleus.EngineCore.Level.RealtimeDeltaF);
}
