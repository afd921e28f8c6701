/*
 * Describes the character to the game with fixed name and description text, an empty cosplay name
 * and perk, and a thumbnail read from the other game's assets. It also builds the main menu,
 * victory and failure instances, each of which returns this descriptor from GetCharacter. It ties
 * the character to the standard gamemode and names the scene model as its runtime type.
 */
using AssetStudio;
using CloneDash.Characters;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.Unity;
using Nucleus.Common.Graphics;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCharacterDescriptor : ModDescriptor, ICharacterDescriptor
{
    private const string THUMBNAIL = "beatattack1";
    private const string THUMBNAIL_ASSETS = "sharedassets2.assets";

    private ICloneDashModProvider provider;
    public UnbeatableWhiteLabelCharacterDescriptor(ICloneDashModProvider provider) => this.provider = provider;
    public override string GetID() => UnbeatableWhiteLabelCharacterProvider.BEAT;
    public override string GetName() => "Beat";
    public override ICloneDashModProvider GetProvider() => provider;

    public ReadOnlySpan<char> GetAuthor()
        => "D-CELL GAMES".AsSpan();
    public ReadOnlySpan<char> GetCharacterName()
        => "Beat".AsSpan();
    public ReadOnlySpan<char> GetCosplayName()
        => "".AsSpan();
    public ReadOnlySpan<char> GetDescription()
        => "Beat, with Quaver backing her up.".AsSpan();
    public ReadOnlySpan<char> GetPerk()
        => "".AsSpan();

    public ITexture? GetThumbnailTexture()
    {
        // Tries a texture asset with this name first, then a sprite of the same name, using the
        // texture its render data points to. If neither exists the result is null. Otherwise the
        // texture is converted for the current engine level, which must exist.
        Texture2D? texture = UnbeatableWhiteLabelCompatibility.GetObjectByName<Texture2D>(THUMBNAIL_ASSETS, THUMBNAIL)
            ?? UnbeatableWhiteLabelCompatibility.GetObjectByName<Sprite>(THUMBNAIL_ASSETS, THUMBNAIL)?.m_RD.GetTexture();
        return texture is null ? null : UnityAssetUtils.ConvertTexture(Nucleus.EngineCore.Level!, texture);
    }

    /// <summary>
    /// Leaves the quirks unchanged.
    /// </summary>
    public void ApplyQuirks(ref MuseDash1GameplayQuirks quirks)
    {
    }

    public ICharacterMainMenuInstance CreateMainMenu() => new UnbeatableWhiteLabelCharacterMainMenuInstance(this);
    public ICharacterVictoryInstance CreateVictory() => new UnbeatableWhiteLabelCharacterVictoryInstance(this);
    public ICharacterFailureInstance CreateFailure() => new UnbeatableWhiteLabelCharacterFailureInstance(this);
    public IGamemodeDescriptor GetGamemode() => ModStores.Get<GamemodeMod>().GetDescriptorByUID("gamemode/unbeatable_whitelabel/standard".AsSpan());
    public Type GetRuntimeType() => typeof(UnbeatableWhiteLabelBeatModel);
}
