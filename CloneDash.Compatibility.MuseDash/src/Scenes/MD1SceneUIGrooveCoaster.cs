/*
 * Customises the base scene HUD by overriding its asset loading and render hooks. Score-grade and
 * combo-label textures and battle texts are swapped for suffixed variants, and the score and combo
 * numbers get a dedicated font. The score digits are drawn through a glow shader with fixed
 * colours. The setup and load methods must run before rendering, because the glow shader and the
 * combo label textures are assigned only there and stay null until then. When rendering, the combo
 * background is skipped, and the foreground draws the number and then a centred label quad chosen
 * by combo grade.
 */
namespace CloneDash.Scenes
{
    /// <summary>
    /// Groove Coaster variant of MD1SceneUI. Handles GC-specific asset loading,
    /// combo rendering and colour overrides.
    ///
    /// GC settings:
    ///   Score Label Color    : white
    ///   Score Number Shader  : glow_text.fs
    ///   Score Number Glow    : RGB(16,186,255)→(181,247,255)→(138,240,255)
    ///   Score Label Position : {104, -96}
    ///   Score Number Position: {102, -36}
    ///   Score Number Scale   : 48 / font resolution (90 if unknown)
    ///   Score Number Font    : Infinity Font
    ///   Score Label Texture  : score_English_GC
    ///   Combo Number Font    : Infinity Font
    ///   Combo Render Path    : ComboNumber.Render() with SplitY=1f + textured combo label quad
    ///   Combo Label Offset   : 96.6 (scaled by combo text scale)
    ///   Combo Number Scale   : GetComboTextScale() * 0.8636364
    ///   Combo Background     : None
    /// </summary>
    public class MD1SceneUIGrooveCoaster : MD1SceneUI
    {
        /// <summary>
        /// Shared by every instance and assigned to the score number's Glow in SetupScoreNumber.
        /// </summary>
        private static readonly MuseDash1TextGlow ScoreGlow = new MuseDash1TextGlow(
            new Nucleus.Common.Types.Color(16, 186, 255),
            new Nucleus.Common.Types.Color(181, 247, 255),
            new Nucleus.Common.Types.Color(138, 240, 255),
            0.036f,
            0.204f,
            0.123f,
            0.185f);
        /// <summary>
        /// Label shown when ComboTextGrade is High; the normal texture below is used for every
        /// other grade. Both stay null until LoadComboModels runs.
        /// </summary>
        protected Nucleus.Common.Graphics.ITexture combo_high_gc;

        protected Nucleus.Common.Graphics.ITexture combo_normal_gc;

        // Offset (px) from the combo number Y to the centre of the combo label.
        private const float COMBO_LABEL_OFFSET = 96.6f;

        // Y coordinate (px) of the combo number.
        private const float COMBO_NUMBER_Y = 146f;

        // Combo number font scale: 19/22 = 0.8636364
        private const float COMBO_FONT_SCALE = 0.8636364f;

        /// <summary>
        /// Null until SetupScoreNumber loads it, so ScoreNumberShader returns null if it is read
        /// earlier.
        /// </summary>
        protected Nucleus.ManagedMemory.IShader GlowTextShader;

        private const float SCORE_FONT_SIZE = 48f;

        public MD1SceneUIGrooveCoaster(IMuseDash1SceneInstance scene, CloneDash.Common.Game.RhythmGameLevel game) : base(scene, game) { }

        protected override MuseDash1ComboTextClips ComboTextClips =>
            MuseDash1HudAnimations.ComboTextGrooveCoaster;

        protected override Nucleus.Common.Types.Color ScoreLabelColor =>
            new Nucleus.Common.Types.Color(255, 255, 255);

        protected override Nucleus.Types.Vector2F ScoreLabelPosition =>
            new Nucleus.Types.Vector2F(104f, -96f);

        // Score label image
        protected override string ScoreLabelTexture => "score_English_GC";

        // -----------------------------------------------------------------------
        // Score number – glow_text.fs shader, Infinity Font, GC glow colours,
        // scale = 48pt / font resolution (90pt if unknown)
        // -----------------------------------------------------------------------

        protected override Nucleus.Types.Vector2F ScoreNumberPosition =>
            new Nucleus.Types.Vector2F(102f, -36f);

        /// <summary>
        /// Divides the target size by the font's own resolution: a font at 96 gives 0.5, and with
        /// no score number yet the result is 48/90, about 0.533.
        /// </summary>
        protected override float ScoreNumberScale => SCORE_FONT_SIZE / (this.ScoreNumber?.FontResolution ?? 90f);

        protected override Nucleus.ManagedMemory.IShader ScoreNumberShader => GlowTextShader;

        // -----------------------------------------------------------------------
        // Combo number setup: "Infinity Font"
        // -----------------------------------------------------------------------
        public override void SetupComboNumber()
        {
            // Base setup runs first so that ComboNumber exists before its font is replaced; if it
            // is still null there is nothing to configure.
            base.SetupComboNumber();
            if (this.ComboNumber == null)
                return;
            this.ComboNumber.Font = "Infinity Font";
        }

        public override void SetupScoreNumber()
        {
            // Base setup creates ScoreNumber, and the font and glow are applied only if it exists.
            base.SetupScoreNumber();
            if (this.ScoreNumber != null)
            {
                this.ScoreNumber.Font = "Infinity Font";
                ScoreNumber.Glow = ScoreGlow;
            }

            // Loaded even when ScoreNumber is null, so the shader is in place whenever
            // ScoreNumberShader is read later.
            GlowTextShader = Nucleus.EngineCore.Level.Shaders.LoadFragmentShaderFromFile("shaders", "glow_text.fs");
        }
        // -----------------------------------------------------------------------
        // Score grade image overrides - GC uses entirely different assets
        // -----------------------------------------------------------------------

        public override void LoadScoreAssets()
        {
            // GC textures are distinguished by a "GC" suffix
            this.GoldGreat = LoadTextureByName("GoldGreatGC");
            this.GoldPerfect = LoadTextureByName("GoldPerfectGC");
            this.ScoreGreat = LoadTextureByName("ScoreGreatGC");
            this.ScorePerfect = LoadTextureByName("ScorePerfectGC");
            this.ScorePass = LoadTextureByName("ScorePassGC");
        }
        // -----------------------------------------------------------------------
        // Battle text overrides - GC has different battle texts
        // -----------------------------------------------------------------------

        public override void LoadBattleTextAssets()
        {
            // Full combo text
            this.FullComboText = MuseDash1BattleTexts.FullComboGrooveCoaster();

            // Ready GO
            this.ReadyGo = MuseDash1BattleTexts.ReadyGoGrooveCoaster();

            // Resume countdown images
            this.Resume321 = MuseDash1BattleTexts.Resume321();

        }
        public override void LoadComboModels()
        {
            // Base models load first, and the two label textures are added on top;
            // RenderComboForeground picks between them.
            base.LoadComboModels();

            // "GC" suffixed combo status textures
            this.combo_high_gc = this.LoadTextureByName("combo_high_gc");
            this.combo_normal_gc = this.LoadTextureByName("combo_normal_gc");
        }
        /// <summary>
        /// The empty body overrides the base background draw, so no panel is drawn behind the
        /// combo.
        /// </summary>
        public override void RenderComboBackground()
        {
            // GC combo has no BG quad
        }

        public override void RenderComboForeground()
        {
            // With no combo number, neither the digits nor the label are drawn.
            if (this.ComboNumber == null)
                return;

            // One scale drives both the digit size and the label quad, so the two stay in
            // proportion.
            Nucleus.Types.Vector2F gcScale = GetComboTextScale();

            // Combo number
            this.ComboNumber.SplitY = 1f;
            this.ComboNumber.StartPosition = new Nucleus.Types.Vector2F(0, -146f);
            // Digits are drawn at 0.8636364 of the combo scale; a scale of (1,1) gives about
            // (0.864, 0.864).
            this.ComboNumber.Scale = gcScale *  COMBO_FONT_SCALE;
            // Rendered with the base StyledTextShader, not the score glow shader.
            this.ComboNumber.Render(Time, this.StyledTextShader);

            // High/Normal combo text
            Nucleus.Common.Graphics.ITexture comboTex = ComboTextGrade == ComboGrade.High ? this.combo_high_gc : this.combo_normal_gc;
            // A missing label texture skips only the label, because the number has already been
            // drawn.
            if (comboTex == null) return;

            // The label quad is 512x140 before scaling.
            Nucleus.Types.Vector2F comboHudSize = new Nucleus.Types.Vector2F(512f * gcScale.X, 140f * gcScale.Y);
            // Resets the draw colour to opaque white before the textured label is drawn.
            Nucleus.Core.Graphics2D.SetDrawColor(255, 255, 255, 255);
            Nucleus.Core.Graphics2D.SetTexture(comboTex);
            // The quad is centred horizontally, and its centre sits at COMBO_NUMBER_Y plus the
            // scaled offset. At scale (1,1) the top-left corner is (-256, 146 + 96.6 - 70 = 172.6)
            // and the size is 512x140.
            Nucleus.Core.Graphics2D.DrawTexturedRectangle(
                new Nucleus.Types.Vector2F(-comboHudSize.W / 2f, COMBO_NUMBER_Y + COMBO_LABEL_OFFSET * gcScale.Y - comboHudSize.H / 2f),
                comboHudSize,
                0, new Nucleus.Types.Vector2F(0, 0), 0, 0, 1f, 1f, false, false);
        }
    }
}
