/*
 * One enemy of a loaded chart, as the chart component turns it into a DashEnemy: its kind, lane,
 * timing, look and rewards, from the chart's record and its note config.
 */
using CloneDash.Game.Entities;

namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public class MD1_SongChartEntity
{
    public MuseDash1EntityType Type;
    public PathwaySet Pathway;
    public EntityEnterDirection EnterDirection = EntityEnterDirection.Normal;
    public EntityVariant Variant;
    public int Layer;
    public bool Flipped;
    public bool Blood;

    public double HitTime;
    /// <summary>HitTime less Dt: when the enemy comes on screen.</summary>
    public double ShowTime;
    public double Length;
    public int Speed;
    public double Dt;
    public MD1_CurvePath? Curve;

    public double LeftGreatRange, LeftPerfectRange, RightGreatRange, RightPerfectRange;

    public int Fever, Damage, Score, Health;
    public bool RelatedToBoss;
    /// <summary>One of a same-time pair of enemies on both lanes, hit together.</summary>
    public bool DoubleHit;
    public string BossAction = "";
    public string DebuggingInfo = "";
}
