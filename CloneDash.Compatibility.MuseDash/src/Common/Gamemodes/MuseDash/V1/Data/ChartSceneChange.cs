/*
 * Value record of one scene change: SceneUID, time and value.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public struct ChartSceneChange
{
    public string SceneUID;
    public double Time;
    public string Value;
}
