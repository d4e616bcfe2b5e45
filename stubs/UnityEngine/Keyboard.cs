// Stand-in for Unity's Input System: the keyboard's keys, each pressed by the host for one frame.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        internal bool pressed;

        public bool wasPressedThisFrame => pressed;

        /// <summary>The player's press: the key reads as pressed during the next frame.</summary>
        public void Press() => pressed = true;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();

        internal void EndFrame() => wKey.pressed = sKey.pressed = spaceKey.pressed = false;
    }
}
