/*
 * The skeletal models of characters and elfins: each is a game object whose skeleton component
 * names the text asset holding its skeleton (JSON or binary), and whose region attachments name
 * the textures they show.
 */
using System.Collections.Specialized;
using AssetStudio;
using CloneDash.Compatibility.Unity;
using Nucleus;
using Nucleus.Models.Runtime;

namespace CloneDash.Compatibility.MuseDash;

public static partial class MuseDash1Compatibility
{
	/// <summary>The serialized fields of the skeleton component of the named game object, or null.</summary>
	internal static OrderedDictionary? FindSkeletonComponent(string name)
		=> Initialized ? StreamingAssets?.FindAssetByName<GameObject>(name)?.ToType() : null;

	/// <summary>Reads the skeleton of the named game object; a missing object or skeleton throws FileNotFoundException.</summary>
	internal static ModelData LoadModelData(string name)
	{
		OrderedDictionary component = FindSkeletonComponent(name) ?? throw new FileNotFoundException($"no game object '{name}'");
		string skeletonName = component["skeletonJSON"] as string ?? "";
		byte[] skeleton = StreamingAssets!.FindAssetByName<TextAsset>(skeletonName)?.m_Script
			?? throw new FileNotFoundException($"no skeleton '{skeletonName}' for '{name}'");
		if (MD1_SpineJson.IsJson(skeleton))
			skeleton = MD1_SpineJson.ToBinary(skeleton);
		return ModelBinaryReader.Read(skeleton, name);
	}

	/// <summary>Gives every region attachment the texture its path names; missing ones stay untextured.</summary>
	public static void UploadModelDataTextures(ModelData data)
	{
		foreach (RegionAttachment region in data.GetRegionAttachments())
		{
			if (StreamingAssets?.FindAssetByName<Texture2D>(region.Path) is Texture2D texture)
				region.Texture = UnityAssetUtils.ConvertTexture(EngineCore.Level, texture);
		}
	}
}
