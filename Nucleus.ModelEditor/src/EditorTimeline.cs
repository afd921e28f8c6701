/*
 * Base for animation timelines: each applies its values to a model at a time, reports whether its
 * property is keyed at a time, and lists its keys as TimelineKeyframePairs. Curves are found by
 * reflection over the concrete type's IFCurve fields and properties, and that lookup is built once
 * per type and cached in a static dictionary. ScaleTime rescales every key time through
 * GetKeyframes and each pair's SetTime.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Nucleus.Models;

using Nucleus.Common.Types;

namespace Nucleus.ModelEditor;

public abstract class EditorTimeline
{
    /// <summary>
    /// Shared by every instance, keyed by the timeline's runtime type.
    /// </summary>
    private static readonly Dictionary<Type, Func<EditorTimeline, IEnumerable<IFCurve>>> curveGetters = new Dictionary<Type, Func<EditorTimeline, IEnumerable<IFCurve>>>();

    public abstract void Apply(EditorModel model, double time);

    public abstract KeyframeState KeyframedAt(double time);

    public abstract double CalculateMaxTime();

    public abstract IEnumerable<double> GetKeyframeTimes();

    public abstract System.Collections.Generic.IEnumerable<TimelineKeyframePairs> GetKeyframes();

    public IEnumerable<IFCurve> GetCurves()
    {
        Type type = this.GetType();

        if (!curveGetters.TryGetValue(type, out var getter))
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            List<FieldInfo> fields = new List<FieldInfo>();

            foreach (FieldInfo field in type.GetFields(flags))
            {
                if (!typeof(IFCurve).IsAssignableFrom(field.FieldType))
                    continue;

                // Skips compiler-generated backing fields so an auto-property's curve is not
                // listed twice, once as a field and once as a property.
                if (field.IsDefined(typeof(CompilerGeneratedAttribute)))
                    continue;

                fields.Add(field);
            }

            List<PropertyInfo> props = new List<PropertyInfo>();

            foreach (PropertyInfo prop in type.GetProperties(flags))
            {
                if (!typeof(IFCurve).IsAssignableFrom(prop.PropertyType))
                    continue;

                // Indexers are skipped because they can't be read without an argument.
                if (prop.GetIndexParameters().Length != 0)
                    continue;

                props.Add(prop);
            }

            getter = delegate (EditorTimeline timeline)
            {
                List<IFCurve> list = new List<IFCurve>();

                foreach (FieldInfo field in fields)
                {
                    // Null curves are skipped, and field curves come before property curves in the
                    // result.
                    if (field.GetValue(timeline) is IFCurve fcurve)
                        list.Add(fcurve);
                }

                foreach (PropertyInfo prop in props)
                {
                    if (prop.GetValue(timeline) is IFCurve fcurve)
                        list.Add(fcurve);
                }

                return list;
            };
            curveGetters[type] = getter;
        }

        return getter(this);
    }

    /// <summary>
    /// Builds a new array through reflection on every call; single-curve subclasses override it.
    /// </summary>
    public virtual IFCurve[] KeyCurves => GetCurves().ToArray();

    public virtual Color Color => Color.White;

    /// <summary>
    /// Keyframed when a key exists at time and equals the live value, PendingKeyframe when a key
    /// exists but differs, for example a rotation keyed at 30 while the bone now reads 45, and
    /// NotKeyframed when there is no key.
    /// </summary>
    protected KeyframeState KeyframedAtCalc<TL, VL>(TL obj, double time) where TL : IKeyframeQueryable<VL>, IProperty<VL>
    {
        if (obj.TryGetKeyframedValueAtTime(time, out var value))
        {
            return obj.Compare(value, obj.GetValue()) ? KeyframeState.Keyframed : KeyframeState.PendingKeyframe;
        }

        return KeyframeState.NotKeyframed;
    }

    // Converts curve times from one fps to another by scaling every key, the
    // values are untouched since only the time unit changes.
    public void ScaleTime(double refFPS)
    {
        // Each key time is multiplied by refFPS, so a key at 0.5 with refFPS 30 moves to 15; every
        // pair records the active animation and queues an update on its own.
        foreach (var pair in GetKeyframes())
            pair.SetTime(pair.GetTime() * refFPS);
    }

    public static readonly Color TIMELINE_COLOR_ROTATION = new Color(50, 255, 50);
    public static readonly Color TIMELINE_COLOR_TRANSLATE = new Color(50, 50, 255);
    public static readonly Color TIMELINE_COLOR_SCALE = new Color(255, 50, 50);
    public static readonly Color TIMELINE_COLOR_SHEAR = new Color(255, 255, 70);
    public static readonly Color TIMELINE_COLOR_ATTACHMENT = new Color(170);
    public static readonly Color TIMELINE_COLOR_SLOT_COLOR = new Color(255, 95, 175);
}
