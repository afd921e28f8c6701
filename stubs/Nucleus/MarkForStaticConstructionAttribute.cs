/*
 * Stand-in for the engine: classes marked with this attribute have their static constructors run
 * when the engine starts (see EngineCore.RunStaticConstructors), so their ConVars, commands and
 * stores exist before the first command is typed.
 */
namespace Nucleus;

[AttributeUsage(AttributeTargets.Class)]
public sealed class MarkForStaticConstructionAttribute : Attribute;
