/*
 * Switches which attachment a slot shows as time passes, using a step timeline over attachment
 * objects rather than an interpolated curve. Apply writes the attachment found at the time, and
 * the getters and Compare feed KeyframedAtCalc.
 */
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class ActiveAttachmentTimeline : GenericStepTimeline<EditorAttachment>, ISlotProperty<EditorAttachment>
    {
        public EditorSlot Slot { get; set; }

        public override Color Color => TIMELINE_COLOR_ATTACHMENT;

        public override void Apply(EditorModel model, double time)
        {
            Slot.ActiveAttachment = Curve.DetermineValueAtTime(time);
        }

        public EditorAttachment GetSetupValue()
        {
            return Slot.SetupActiveAttachment;
        }

        public EditorAttachment GetValue()
        {
            return Slot.ActiveAttachment;
        }

        /// <summary>
        /// Compares identity, not content: two distinct attachment objects always count as
        /// different, even when their data match.
        /// </summary>
        public bool Compare(EditorAttachment a, EditorAttachment b)
        {
            return ReferenceEquals(a, b);
        }

        public override KeyframeState KeyframedAt(double time)
        {
            return this.KeyframedAtCalc<ActiveAttachmentTimeline, EditorAttachment>(this, time);
        }
    }
}
