/*
 * Draws the character idling on the main menu and plays the menu music as an intro followed by a
 * loop. PlayAudio starts the intro. Update is called repeatedly; it drives the playback by hand
 * and switches to the looping clip once the intro finishes, with the looping flag making that
 * switch happen once. StopAudio and Dispose release whichever clip is playing, and Render advances
 * the model by the level's render-time delta.
 */
using CloneDash.Characters;
using CloneDash.Common.Game;
using CloneDash.Settings;
using Nucleus.Common;
using Nucleus.Common.Audio;
using Nucleus.Types;
using System.Numerics;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCharacterMainMenuInstance : ICharacterMainMenuInstance
{
    private UnbeatableWhiteLabelCharacterDescriptor descriptor;
    public const float SCALE = 1000.0F;
    private readonly UnbeatableWhiteLabelBeatModel model;
    private bool looping;
    private AudioPlaybackHandle music;
    public const string STANDBY = "BeatCombatIdle01";

    private const string MUSIC_INTRO = "nosignal_intro";
    private const string MUSIC_LOOP = "nosignal_loop";

    public UnbeatableWhiteLabelCharacterMainMenuInstance(UnbeatableWhiteLabelCharacterDescriptor descriptor)
    {
        this.descriptor = descriptor;
        model = CreateModel();
    }

    public void Dispose()
    {
        StopAudio();
    }

    public ICharacterDescriptor GetCharacter()
        => descriptor;
    public void GetPlayingExpression(out ICharacterMainMenuExpression? exp, out double startTime, out double endTime)
    {
        exp = null;
        startTime = endTime = 0;
    }
    public void PlayAudio()
    {
        // Destroying any earlier playback first means a repeated call never leaves two tracks
        // running. The music always restarts at the intro.
        StopAudio();
        looping = false;
        music = Play(MUSIC_INTRO, false);
    }
    public void Render(Vector2F offset = default)
    {
        model.Update(Nucleus.EngineCore.Level.RendertimeDelta);
        model.RenderBeat(offset, SCALE);
    }
    public void Standby()
        => model.PlayBeat(STANDBY);
    public ICharacterMainMenuExpression StartApplyExpression()
        => null!;
    public ICharacterMainMenuExpression StartExpression()
        => null!;
    public void StopAudio()
    {
        if (CommonDependencies.audiosystem.IsPlaybackHandleValid(ref music))
            CommonDependencies.audiosystem.DestroyPlayback(ref music);
        // Resetting to the default handle makes later validity checks fail. Update then does
        // nothing until PlayAudio runs again.
        music = default;
    }

    public void Update()
    {
        // The playback is created to be updated by hand, so it only advances through this call. An
        // invalid handle, such as one from a missing clip, skips all of it.
        if (!CommonDependencies.audiosystem.IsPlaybackHandleValid(ref music))
            return;

        CommonDependencies.audiosystem.UpdatePlayback(ref music);
        if (!looping && CommonDependencies.audiosystem.IsPlaybackComplete(ref music))
        {
            StopAudio();
            looping = true;
            music = Play(MUSIC_LOOP, true);
        }
    }


    private static UnbeatableWhiteLabelBeatModel CreateModel()
    {
        var result = new UnbeatableWhiteLabelBeatModel();
        result.PlayBeat(STANDBY);
        return result;
    }

    private static AudioPlaybackHandle Play(string name, bool loop)
    {
        var clip = UnbeatableWhiteLabelCompatibility.GetMasterClip(name);
        // A missing or invalid clip yields the default handle, which leaves the menu silent.
        if (!clip.IsValid())
            return default;

        clip!.BindVolumeToConVar(AudioSettings.snd_musicvolume);
        var playback = CommonDependencies.audiosystem.CreatePlayback(clip, AudioPlaybackSettings.Unaltered with
        {
            Looping = loop,
            ManuallyUpdate = true,
            Stream = true,
            DoNotAutoDestroy = true
        });
        CommonDependencies.audiosystem.PlaySound(ref playback);
        return playback;
    }
}
