/*
 * Limits JSON type names to a fixed set that the static constructor builds once. The set holds
 * every type that ReflectionTools.GetInheritorsOfAbstractType returns for EditorAttachment,
 * EditorTimeline and EditorConstraint. Reading resolves a name and rejects any type outside the
 * set; writing emits the assembly-qualified name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Nucleus.Util;

namespace Nucleus.ModelEditor;

/// <summary>
/// Only certain types will be allowed to be serialized here.
/// </summary>
public class ModelEditorSerializationBinder : ISerializationBinder
{
    private static HashSet<System.Type> ApprovedBindables;
    static ModelEditorSerializationBinder()
    {
        ApprovedBindables = [];
        foreach (var v in ReflectionTools.GetInheritorsOfAbstractType(typeof(EditorAttachment)))
        {
            ApprovedBindables.Add(v);
        }
        foreach (var v in ReflectionTools.GetInheritorsOfAbstractType(typeof(EditorTimeline)))
        {
            ApprovedBindables.Add(v);
        }
        foreach (var v in ReflectionTools.GetInheritorsOfAbstractType(typeof(EditorConstraint)))
        {
            ApprovedBindables.Add(v);
        }
    }

    public System.Type BindToType(string assemblyName, string typeName)
    {
        // Rejoins the two parts into the "type, assembly" form that Type.GetType accepts.
        var fullTypeName = typeName + ", " + assemblyName;
        // An unresolvable name throws here, before the approval check; a type that resolves is
        // still rejected below unless it is in the set.
        var bindType = System.Type.GetType(fullTypeName, throwOnError: true)!;
        if (!ApprovedBindables.Contains(bindType))
        {
            throw new JsonSerializationException(
                "Type is not approved for serialization. Typename: " + fullTypeName);
        }
        return bindType;
    }
    public void BindToName(System.Type serializedType,
        out string assemblyName, out string typeName)
    {
        assemblyName = null;
        // The whole assembly-qualified name is written as the type name, and assemblyName is left
        // null.
        typeName = serializedType.AssemblyQualifiedName!;
    }
}
