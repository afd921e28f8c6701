/*
 * Builds the animated HUD text panels (full combo, ready-go, a three-two-one resume countdown, and
 * alternate letter-strip versions of the first two) as plain data. Each factory returns a
 * MuseDash1HudPanel holding a list of nodes and one clip of keyframe tracks. A track is a (node,
 * property, keys) triple, and its node number is the zero-based position of a node among the
 * panel's node arguments, so the track list and the node list must stay in step. Key times come
 * from F, which turns 60-per-second frame counts into seconds. The private helpers stamp out the
 * repeated per-letter track and node shapes.
 */
using Nucleus.Types;
using Nucleus.Particles;

namespace CloneDash.Scenes;

public static class MuseDash1BattleTexts
{
    /// <summary>
    /// Written as the third argument of many keys, including each Active key after time 0, so all
    /// of them share one value.
    /// </summary>
    const float INF = float.PositiveInfinity;

    public static MuseDash1HudPanel FullCombo()
    {
        const float judgeScale = 0.9994f;

        var tracks = new System.Collections.Generic.List<(int Node, MuseDash1HudProperty Property,
            ParticleKeyframe[] Keys)>();
        // Letter pops are staggered by frame. Nodes 0–3 start six frames apart (0, 6, 12, 18),
        // then after a pause nodes 4–9 start two frames apart (54 to 64). Node numbers must match
        // the order of the Letter nodes below.
        tracks.AddRange(FullComboLetter(0, 0));
        tracks.AddRange(FullComboLetter(1, 6));
        tracks.AddRange(FullComboLetter(2, 12));
        tracks.AddRange(FullComboLetter(3, 18));
        tracks.AddRange(FullComboLetter(4, 54));
        tracks.AddRange(FullComboLetter(5, 56));
        tracks.AddRange(FullComboLetter(6, 58));
        tracks.AddRange(FullComboLetter(7, 60));
        tracks.AddRange(FullComboLetter(8, 62));
        tracks.AddRange(FullComboLetter(9, 64));
        // Nodes 4 to 9 also slide along X, and each track ends on the x its Letter node is built
        // with (15, 115, 225, 325, 430, 550). Node 4, for example, starts at 55 at frame 54 (0.9
        // s) and reaches 15 at frame 66 (1.1 s).
        tracks.Add((4, MuseDash1HudProperty.AnchorX, [new(F(54), 55f, INF, 0f), new(F(66), 15f, 0f, 0f)]));
        tracks.Add((5, MuseDash1HudProperty.AnchorX, [new(F(56), 95f, INF, 0f), new(F(68), 115f, 0f, 0f)]));
        // Nodes 6 and 8 carry an extra key at time 0 with the same value as their start key, so
        // their X is pinned from the clip's start. Nodes 4, 5 and 7 have no key before their start
        // frame.
        tracks.Add((6, MuseDash1HudProperty.AnchorX,
            [ new(0f,175f,0f,0f), new(F(58),175f,INF,0f), new(F(70),225f,0f,0f) ]));
        tracks.Add((7, MuseDash1HudProperty.AnchorX, [new(F(60), 300f, INF, 0f), new(F(72), 325f, 0f, 0f)]));
        tracks.Add((8, MuseDash1HudProperty.AnchorX,
            [ new(0f,350f,0f,0f), new(F(62),350f,INF,0f), new(F(74),430f,0f,0f) ]));
        // Node 9 goes out and back: 550 at time 0, 455 at frame 64, then 550 again at frame 76.
        tracks.Add((9, MuseDash1HudProperty.AnchorX,
            [ new(0f,550f,0f,0f), new(F(64),455f,0f,0f), new(F(76),550f,0f,0f) ]));

        // The clip runs F(120) = 2 s, which covers every key; the latest is node 9's scale key at
        // frame 79 (64 + 15).
        return new MuseDash1HudPanel(
            new Vector2F(0f, 19.9995f),
            judgeScale,
            true,
            new MuseDash1HudClip(F(120), tracks.ToArray()),
            Letter("fullcombo_f", -457f, -60f, 87f),
            Letter("fullcombo_u", -370f, -60f, 87f),
            Letter("fullcombo_l", -280f, -60f, 87f),
            Letter("fullcombo_l", -179f, -60f, 87f),
            Letter("fullcombo_c", 15f, -60f, 87f),
            Letter("fullcombo_o", 115f, -60f, 102f),
            Letter("fullcombo_m", 225f, -60f, 87f),
            Letter("fullcombo_b", 325f, -60f, 87f),
            Letter("fullcombo_o", 430f, -60f, 102f),
            Letter("fullcombo_!", 550f, -60f, 87f));
    }

    public static MuseDash1HudPanel FullComboGrooveCoaster()
    {
        var coasterScale = 0.9994f;
        var coasterTracks = new System.Collections.Generic.List<(int, MuseDash1HudProperty,
            ParticleKeyframe[])>();
        // Node 0 is set up inline rather than through the helper. Its width shrinks from 1700 to
        // 110 over the first 5 frames, and its X goes from 1400 to -610 at frame 1, the x its node
        // is built with.
        coasterTracks.Add((0, MuseDash1HudProperty.Width,
            [ new(0f,1700f,0f,0f), new(F(5),110f,0f,0f) ]));
        coasterTracks.Add((0, MuseDash1HudProperty.AnchorX,
            [ new(0f,1400f,0f,0f), new(F(1),-610f,0.029f,0f) ]));
        // The remaining letters enter in turn, and each call repeats the x and width of the
        // matching SlicedLetter below. Frames step by 5 except for the jump from 15 to 50, and
        // node 9 uses width 60 to match its narrower node.
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(1, 5, -500.0011f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(2, 10, -390.0011f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(3, 15, -280.0011f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(4, 50, -60f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(5, 55, 50f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(6, 60, 160f, 0.015f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(7, 65, 270f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(8, 70, 380f, 0f, 110f));
        coasterTracks.AddRange(FullComboGrooveCoasterLetter(9, 75, 514.9999f, 0f, 60f));
        // The clip length F(90) = 1.5 s leaves room after the last helper key at frame 80 (node 9,
        // 75 + 5).
        return new MuseDash1HudPanel(
            new Vector2F(0f, 19.9995f),
            coasterScale,
            true,
            new MuseDash1HudClip(F(90), coasterTracks.ToArray()),
            SlicedLetter("fullcombo_f_gc", -610f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_u_gc", -500.0011f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_l_gc", -390.0011f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_l_gc", -280.0011f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_c_gc", -60f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_o_gc", 50f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_m_gc", 160f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_b_gc", 270f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_o_gc", 380f, -60f, 110f, 128f, 0f, 35f),
            SlicedLetter("fullcombo_!_gc", 514.9999f, -60f, 60f, 128f, 0f, 30f));
    }

    public static MuseDash1HudPanel ReadyGo()
    {
        var tracks = new System.Collections.Generic.List<(int, MuseDash1HudProperty, ParticleKeyframe[])>();
        // Node 0 has no sprite, and letter nodes 1–5 pass 0 as their first argument. Node 0's
        // scale stays 1 until frame 176 and reaches 0 at frame 183 (3.05 s).
        tracks.Add((0, MuseDash1HudProperty.ScaleX,
            [ new(F(0),1f,0f,0f), new(F(176),1f,INF,0f), new(F(183),0f,-25.186f,0f) ]));
        tracks.Add((0, MuseDash1HudProperty.ScaleY,
            [ new(F(0),1f,0f,0f), new(F(176),1f,INF,0f), new(F(183),0f,-21.661f,0f) ]));
        // Letters 1–5 start eight frames apart from frame 114. The last, at 146, settles at frame
        // 166, before node 0 starts shrinking at 176.
        tracks.AddRange(ReadyLetter(1, 114));
        tracks.AddRange(ReadyLetter(2, 122));
        tracks.AddRange(ReadyLetter(3, 130));
        tracks.AddRange(ReadyLetter(4, 138));
        tracks.AddRange(ReadyLetter(5, 146));
        // Node 6, the large ready_go_6 sprite, stays at scale 0 until frame 219. It overshoots to
        // 1.3 at 224, dips to 0.9 at 227 and settles at 1 by 230. It holds until 245, swells to
        // 1.1 and reaches 0 at frame 252, the clip's end. ScaleY differs only in its third and
        // fourth key arguments.
        tracks.Add((6, MuseDash1HudProperty.ScaleX,
            [ new(F(0),0f,0f,0f), new(F(219),0f,INF,42.409f), new(F(224),1.3f,0f,0f), new(F(227),.9f,0f,0f),
              new(F(230),1f,6.005f,0f), new(F(245),1f,INF,4.814f), new(F(248),1.1f,0f,0f), new(F(252),0f,-47.693f,0f) ]));
        tracks.Add((6, MuseDash1HudProperty.ScaleY,
            [ new(F(0),0f,0f,0f), new(F(219),0f,INF,42.511f), new(F(224),1.3f,0f,0f), new(F(227),.9f,0f,0f),
              new(F(230),1f,5.817f,0f), new(F(245),1f,INF,4.996f), new(F(248),1.1f,0f,0f), new(F(252),0f,-49.595f,0f) ]));

        // Nodes are listed in track order: index 0 is the spriteless node, 1–5 are the letters and
        // 6 is the final sprite.
        return new MuseDash1HudPanel(
            new Nucleus.Types.Vector2F(0f, 20f), 1f, false,
            new MuseDash1HudClip(F(252), tracks.ToArray()),
            new MuseDash1HudNode(-1,null,new Vector2F(0f,0f),new Vector2F(100f,100f),new Vector2F(.5f,.5f),1f,true,0),
            new MuseDash1HudNode(0,"ready_go_1",new Vector2F(-207.8f,-56.5f),new Vector2F(102f,113f),new Vector2F(.5f,0f),1f,true,0),
            new MuseDash1HudNode(0,"ready_go_2",new Vector2F(-102.6f,-60.5012f),new Vector2F(93f,121f),new Vector2F(.5f,0f),1f,true,0),
            new MuseDash1HudNode(0,"ready_go_3",new Vector2F(0f,-59.5012f),new Vector2F(100f,119f),new Vector2F(.5f,0f),1f,true,0),
            new MuseDash1HudNode(0,"ready_go_4",new Vector2F(105.7f,-59.0012f),new Vector2F(110f,118f),new Vector2F(.5f,0f),1f,true,0),
            new MuseDash1HudNode(0,"ready_go_5",new Vector2F(213.9f,-58.5012f),new Vector2F(107f,117f),new Vector2F(.5f,0f),1f,true,0),
            new MuseDash1HudNode(-1,"ready_go_6",new Vector2F(0f,0f),new Vector2F(484f,206f),new Vector2F(.5f,.5f),1f,true,0)
        );
    }

    public static MuseDash1HudPanel ReadyGoGrooveCoaster()
    {
        var coasterTracks = new System.Collections.Generic.List<(int, MuseDash1HudProperty, ParticleKeyframe[])>();
        // Nodes 0–4 form the upper row (y 75) and nodes 5–17 the lower row (y -45), matching the
        // CoasterLetter list below. The upper row arrives every 4 frames from 45 and the lower row
        // every 4 frames from 90. Departures start at frame 165 in both rows, stepping 3 frames
        // per letter above and 2 below.
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(0,45,49,-267.475f,0f,165,-123f,169,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(1,49,53,-167.4749f,0f,168,-22.525f,172,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(2,53,57, -67.475f,0f,171,77.475f,175,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(3,57,61, 27.5251f,0f,174,172.475f,178,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(4,61,65, 122.5251f,0.015f,177,267.475f,181,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(5,90,94,-687.475f,0f,165,-542.5251f,169,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(6,94,98,-592.475f,0f,167,-447.5251f,171,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(7,98,102,-497.4749f,0f,169,-352.525f,173,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(8,102,106,-402.4749f,-0.029f,171,-257.525f,175,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(9,106,110,-302.475f,-0.029f,173,-157.5251f,177,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(10,110,114,-207.475f,0.029f,175,-62.5251f,179,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(11,114,118,-17.475f,0f,177,127.475f,181,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(12,118,122,77.5251f,-0.015f,179,222.475f,183,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(13,122,126,172.525f,0f,181,317.475f,185,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(14,126,130,267.5251f,0f,183,412.4749f,187,0f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(15,130,134,362.5251f,0.029f,185,507.4749f,189,0.029f));
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(16,134,138,457.5251f,0f,187,602.475f,191,-0.029f));
        // The last letter takes 5 frames rather than 4 to settle and to exit. Its exit therefore
        // lands on frame 194, which is the clip length and the frame at which the helper switches
        // every node inactive.
        coasterTracks.AddRange(ReadyGrooveCoasterLetter(17,138,143,557.525f,0f,189,702.4749f,194,0f));

        return new MuseDash1HudPanel(
            new Vector2F(0f, 20f), 1f, false,
            new MuseDash1HudClip(F(194), coasterTracks.ToArray()),
            CoasterLetter("coaster_l",-267.475f,75f,55f),  CoasterLetter("coaster_e",-167.4749f,75f,55f),
            CoasterLetter("coaster_t", -67.475f,75f,55f),  CoasterLetter("coaster_mark",27.5251f,75f,65f),
            CoasterLetter("coaster_s", 122.5251f,75f,55f), CoasterLetter("coaster_g",-687.475f,-45f,55f),
            CoasterLetter("coaster_r",-592.475f,-45f,55f), CoasterLetter("coaster_o",-497.4749f,-45f,55f),
            CoasterLetter("coaster_o",-402.4749f,-45f,55f), CoasterLetter("coaster_v",-302.475f,-45f,55f),
            CoasterLetter("coaster_e",-207.475f,-45f,55f),  CoasterLetter("coaster_c", -17.475f,-45f,55f),
            CoasterLetter("coaster_o", 77.5251f,-45f,55f),  CoasterLetter("coaster_a",172.525f,-45f,55f),
            CoasterLetter("coaster_s",267.5251f,-45f,55f),  CoasterLetter("coaster_t",362.5251f,-45f,55f),
            CoasterLetter("coaster_e",457.5251f,-45f,55f),  CoasterLetter("coaster_r",557.525f,-45f,55f)
        );
    }

    public static MuseDash1HudPanel Resume321()
    {
        // Three nodes take turns, one per 60 frames: node 0 turns off at frame 60, node 1 is on
        // from 60 to 120, and node 2 is on from 120 to 180, the clip's 3 s end (180f/60f). In its
        // turn each node shrinks from scale 10 to 0.7 in 10 frames, rebounds to 1.2 at +15 and
        // settles at 1 by +19, and its alpha reaches 1 at +15. Only node 2 adds an exit: 1.2 at
        // frame 175 and 0 at 180.
        return new(new Vector2F(0,0),1f,false,
            new MuseDash1HudClip(180f/60f,
            (0, MuseDash1HudProperty.ScaleX, [new(0,10,0,-131.571f),new(F(10),.7f,0,0),new(F(15),1.2f,0,0),new(F(19),1,0,0),new(F(60),1,INF,0)]),
            (0, MuseDash1HudProperty.ScaleY, [new(0,10,0,-132.895f),new(F(10),.7f,0,0),new(F(15),1.2f,0,0),new(F(19),1,0,0),new(F(60),1,INF,0)]),
            (0, MuseDash1HudProperty.Alpha, [new(0,0,0,0),new(F(15),1,0,0)]),
            (0, MuseDash1HudProperty.Active, [new(0,1,0,0),new(F(60),0,INF,0)]),
            (1, MuseDash1HudProperty.ScaleX, [new(0,10,0,0),new(F(60),10,INF,-131.571f),new(F(70),.7f,0,0),new(F(75),1.2f,0,0),new(F(79),1,0,0),new(F(120),1,INF,0)]),
            (1, MuseDash1HudProperty.ScaleY, [new(0,10,0,0),new(F(60),10,INF,-132.895f),new(F(70),.7f,0,0),new(F(75),1.2f,0,0),new(F(79),1,0,0),new(F(120),1,INF,0)]),
            (1, MuseDash1HudProperty.Alpha, [new(0,1,0,0),new(F(60),0,0,0),new(F(75),1,0,0)]),
            (1, MuseDash1HudProperty.Active, [new(0,0,0,0),new(F(60),1,INF,0),new(F(120),0,INF,0)]),
            (2, MuseDash1HudProperty.ScaleX, [new(0,10,0,0),new(F(120),10,INF,-131.571f),new(F(130),.7f,0,0),new(F(135),1.2f,0,0),new(F(139),1,0,0),new(F(170),1,INF,0),new(F(175),1.2f,0,0),new(F(180),0,-43.169f,0)]),
            (2, MuseDash1HudProperty.ScaleY, [new(0,10,0,0),new(F(120),10,INF,-132.895f),new(F(130),.7f,0,0),new(F(135),1.2f,0,0),new(F(139),1,0,0),new(F(170),1,INF,0),new(F(175),1.2f,0,0),new(F(180),0,-41.326f,0)]),
            (2, MuseDash1HudProperty.Alpha, [new(0,1,0,0),new(F(120),0,0,0),new(F(135),1,0,0)]),
            (2, MuseDash1HudProperty.Active, [new(0,0,0,0),new(F(120),1,INF,0),new(F(180),0,INF,0)])),
            new MuseDash1HudNode(-1,"Resume3",new Vector2F(0,0),new Vector2F(160,177),new Vector2F(.5f,.5f),1,false,0),
            new MuseDash1HudNode(-1,"Resume2",new Vector2F(0,0),new Vector2F(160,177),new Vector2F(.5f,.5f),1,false,0),
            new MuseDash1HudNode(-1,"Resume1",new Vector2F(0,0),new Vector2F(160,177),new Vector2F(.5f,.5f),1,false,0));
    }

    /// <summary>
    /// Builds a square 145 by 145 node with pivot (0, 0.5). 145 is also the settled width that
    /// ReadyGrooveCoasterLetter animates to, so the two must change together.
    /// </summary>
    static MuseDash1HudNode CoasterLetter(string sprite,float x,float y,float border)
    {
        return new(-1,sprite,new Vector2F(x,y),new Vector2F(145f,145f),
            new Vector2F(0f,.5f),.9997f,false,border);
    }

    /// <summary>
    /// Converts a frame count at 60 per second into seconds: F(90) = 1.5 and F(183) = 3.05. Frames
    /// are integers, so every key time built through it is a multiple of 1/60 s.
    /// </summary>
    static float F(int frame) => frame / 60f;

    /// <summary>
    /// Each letter sits at its built width, widens to 1700 at its frame and narrows back within 5
    /// frames. Its X waits at 1400 until that frame and lands on x one frame later, with slope as
    /// the landing key's third argument. For node 4 (frame 50, x -60): width is 1700 at 0.833 s and
    /// 110 at 0.917 s, and X reaches -60 at 0.85 s.
    /// </summary>
    static (int Node,MuseDash1HudProperty Property,ParticleKeyframe[] Keys)[] FullComboGrooveCoasterLetter(
        int node,int frame,float x,float slope,float width)
    {
        return [
            (node,MuseDash1HudProperty.Width, [new(0,width,0,0), new(F(frame), 1700, 0, 0), new(F(frame+5),width,0,0)]),
            (node,MuseDash1HudProperty.AnchorX, [new(0,1400,0,0), new(F(frame),1400,INF,0), new(F(frame+1),x,slope,0)])
        ];
    }

    /// <summary>
    /// Makes a single ScaleY track: 0 at the start frame, 1.2745 six frames later, 0.9035 at +12
    /// and 1 at +15. Node 3 at frame 18 gets keys at 0.3, 0.4, 0.5 and 0.55 s.
    /// </summary>
    static (int Node,MuseDash1HudProperty Property,ParticleKeyframe[] Keys)[] FullComboLetter(int node,int frame)
    {
        return [(node,MuseDash1HudProperty.ScaleY,
            [ new(F(frame),0,INF,37.983f), new(F(frame+6),1.2745f,0,0), new(F(frame+12),0.9035f,0,0),
              new(F(frame+15),1,0,0) ])];
    }

    /// <summary>
    /// Height is fixed at 113 and the pivot at (0.5, 0), with the width set per sprite. In
    /// FullCombo the two o letters use 102 and the rest use 87.
    /// </summary>
    static MuseDash1HudNode Letter(string sprite,float x,float y,float width) =>
        new(-1,sprite,new Vector2F(x,y),new Vector2F(width,113),new Vector2F(.5f,0),1,true,0);

    /// <summary>
    /// Scripts one letter's whole pass. It enters as width and X hold at 1700 and 1400 until enter;
    /// X lands on x one frame later, and width reaches 145 at settled. It leaves as X holds x until
    /// leave, then at leave+1 jumps to leaveX while PivotX flips from 0 to 1. It exits as X holds
    /// leaveX until exit-1, then X goes to -1400 and width back to 1700 at exit.
    /// </summary>
    static (int Node,MuseDash1HudProperty Property,ParticleKeyframe[] Keys)[] ReadyGrooveCoasterLetter(
        int node,int enter,int settled,float x,float enterSlope,int leave,float leaveX,int exit,float exitSlope)
    {
        // Node 0 (45, 49, leave 165, exit 169) reaches X -267.475 at frame 46 (0.767 s) and width
        // 145 at 0.817 s. It gets X -123 and pivot 1 at frame 166, and width 1700 and X -1400 at
        // 2.817 s. The Active key at F(194) is fixed here and must match the clip length in
        // ReadyGoGrooveCoaster.
        return [
            (node,MuseDash1HudProperty.Width,
                [ new(0,1700,0,0), new(F(enter),1700,INF,0), new(F(settled),145,0,0), new(F(leave+1),145,INF,0),
                  new(F(exit),1700,0,0) ]),
            (node,MuseDash1HudProperty.AnchorX,
                [ new(0,1400,0,0), new(F(enter),1400,INF,0), new(F(enter+1),x,enterSlope,0), new(F(leave),x,INF,0),
                  new(F(leave+1),leaveX,0,0), new(F(exit-1),leaveX,INF,0), new(F(exit),-1400,exitSlope,0) ]),
            (node,MuseDash1HudProperty.PivotX,
                [ new(0,0,0,0), new(F(leave),0,INF,0), new(F(leave+1),1,0,0) ]),
            (node,MuseDash1HudProperty.Active,[new(0,1,0,0),new(F(194),0,INF,0)])
        ];
    }

    /// <summary>
    /// Squash and stretch on arrival. ScaleX starts at 1 and ScaleY at 0, both held until frame;
    /// then they move in opposite directions (X 0.9, 1.1, 0.9; Y 1.2, 0.8, 1.1) at +8, +14 and +17
    /// and meet at 1 at +20. Node 1 at frame 114 settles at frame 134, about 2.23 s.
    /// </summary>
    static (int Node,MuseDash1HudProperty Property,ParticleKeyframe[] Keys)[] ReadyLetter(int node,int frame)
    {
        return [
            (node,MuseDash1HudProperty.ScaleX,
                [ new(0,1,0,0), new(F(frame),1,INF,0), new(F(frame+8),.9f,0,0),
                  new(F(frame+14),1.1f,0,0), new(F(frame+17),.9f,0,0), new(F(frame+20),1,0,0) ]),
            (node,MuseDash1HudProperty.ScaleY,
                [ new(0,0,0,0), new(F(frame),0,INF,0), new(F(frame+8),1.2f,0,0),
                  new(F(frame+14),.8f,0,0), new(F(frame+17),1.1f,0,0), new(F(frame+20),1,0,0) ])
        ];
    }

    /// <summary>
    /// Unlike Letter, the caller sets the height and the pivot x, and the pivot y is fixed at 0.
    /// The full combo alternate passes pivot x 0, height 128 and border 35, or 30 for the narrower
    /// last letter.
    /// </summary>
    static MuseDash1HudNode SlicedLetter(string sprite,float x,float y,float width,float height,float pivotX,float border) =>
        new(-1,sprite,new Vector2F(x,y),new Vector2F(width,height),new Vector2F(pivotX,0),1,true,border);
}
