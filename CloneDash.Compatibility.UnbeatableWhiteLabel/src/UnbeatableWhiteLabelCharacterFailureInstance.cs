/*
 * Shows the character in her hurt state on the failure screen. The model is built as soon as the
 * instance is created.
 */
using CloneDash.Characters;
using CloneDash.Common.Game;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCharacterFailureInstance : ICharacterFailureInstance
{
    private UnbeatableWhiteLabelCharacterDescriptor descriptor;
    private const string HURT = "BeatCombatHurt01";
    private readonly UnbeatableWhiteLabelBeatModel model;

    public UnbeatableWhiteLabelCharacterFailureInstance(UnbeatableWhiteLabelCharacterDescriptor descriptor)
    {
        this.descriptor = descriptor;
        model = CreateModel();
    }

    public ICharacterDescriptor GetCharacter()
        => descriptor;
    public void Initialize(RhythmGameLevel game) { }
    public void PlayAudio() { }
    public void Render()
    {
        model.RenderBeat(default, 550, false, 1);
    }
    public void Think() { }

    /// <summary>
    /// Update(0) runs one pass with no elapsed time so the hurt state takes effect. Think is empty,
    /// so nothing advances the model afterwards.
    /// </summary>
    private static UnbeatableWhiteLabelBeatModel CreateModel()
    {
        var result = new UnbeatableWhiteLabelBeatModel();
        result.PlayBeat(HURT);
        result.Update(0);
        return result;
    }
}
