/*
 * Names the fever tip clips: start, end, failed and light.
 */
using System.Runtime.CompilerServices;
using CloneDash.MD1_Compat.Compatibility;

namespace CloneDash.Scenes;

public enum MuseDash1FeverTipsClip
{
    Start,
    End,
    Auto,
    Failed,
    Light
}
