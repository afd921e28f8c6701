/*
 * Holds catalog records naming provider IDs with their object types and data, and resource types
 * by assembly and class name.
 */
namespace CloneDash.Compatibility.Unity;

public class CatalogProviderObjectType
{
    public string? m_AssemblyName;
    public string? m_ClassName;
}

public class CatalogProviderData
{
    public string? m_Id;
    public CatalogProviderObjectType? m_ObjectType;
    public string? m_Data;
}

public class CatalogResourceType
{
    public string? m_AssemblyName;
    public string? m_ClassName;
    public bool IsAssetBundleResource;
}
