// Stand-in for the Unity engine: the Input System's keyboard; keys are pressed by the host (EngineHost.PressKey).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key { None, F6 = 99, F7, F8, F9, F10 }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        internal readonly HashSet<Key> pending = new HashSet<Key>(), pressed = new HashSet<Key>();
        public KeyControl this[Key key] => new KeyControl(this, key);

        // Start of a frame: the keys pressed since the last frame are the ones pressed this frame.
        internal void Next()
        {
            pressed.Clear();
            pressed.UnionWith(pending);
            pending.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        readonly Keyboard keyboard;
        readonly Key key;
        internal KeyControl(Keyboard keyboard, Key key) { this.keyboard = keyboard; this.key = key; }
        public bool wasPressedThisFrame => keyboard.pressed.Contains(key);
    }
}
