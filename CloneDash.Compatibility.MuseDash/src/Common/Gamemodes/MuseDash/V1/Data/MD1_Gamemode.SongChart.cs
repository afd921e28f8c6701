/*
 * Defines a song cover, which is valid when its texture is, and a timed chart event with optional
 * damage, score and fever values.
 */
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using Nucleus;
using Nucleus.Common.Graphics;
using System;

namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;
public class MD1_SongCover : IValidatable
{
    public ITexture Texture { get; set; }
    public bool Flipped { get; set; }
    public bool IsValid()
    {
        return Texture.IsValid();
    }
}
public class MD1_SongChartEvent
{
    public double Time;
    public double Length = 0;
    public double Dt = 0;
    public EventType Type;
    public string BossAction;
    public int Speed = 0;
    public int? Damage;
    public int? Score;
    public int? Fever;

    /// <summary>
    /// These are default windows on each side of Time; perfect, at 0.05, lies inside great, at
    /// 0.08.
    /// </summary>
    public double LeftGreatRange = 0.08,
        LeftPerfectRange = 0.05,
        RightGreatRange = 0.08,
        RightPerfectRange = 0.05;
}
