/*
 * Each frame, passes the frame delta and whether the app has focus to the VoiceClips ambient and
 * mic-prompt ticks, after hooking mic permission results into VoiceClips once at ready.
 */
using Godot;

namespace ArrowFlow.UI
{
    /// <summary>
    /// Drives the idle ambient voice chatter and the microphone permission prompt each frame.
    /// </summary>
    public partial class VoiceAmbient : Node
    {
        /// <summary>
        /// Starts true, so frames before any focus notification count as focused.
        /// </summary>
        private bool _focused = true;

        public override void _Ready()
        {
            MicAccess.Listen(GetTree(), VoiceClips.OnMicPermission);
            VoiceClips.CheckMicAtLaunch();
        }

        public override void _Notification(int what)
        {
            if (what == NotificationApplicationFocusIn)  _focused = true;
            else if (what == NotificationApplicationFocusOut) _focused = false;
        }

        public override void _Process(double delta)
        {
            // While this flag is set, both ticks are skipped, the mic prompt included.
            if (VoiceClips.SuppressAmbientNode) return;
            VoiceClips.TickAmbient(delta, _focused);
            VoiceClips.TickMicAsk(delta, _focused);
        }
    }
}
