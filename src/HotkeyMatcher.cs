using System;
using System.Collections.Generic;
using UnityEngine;

namespace UngodlyDNOResearch
{
    // Pure hotkey chord logic: every function takes the key state as parameters.
    // Opposite left/right modifiers count as one: a "Left Control + M" shortcut also fires with the right control held.
    public static class HotkeyMatcher
    {
        /// <summary>
        /// The main key must go down this frame, while the modifiers only need to be held. Null or
        /// empty modifiers mean the main key alone. A modifier equal to the main key is skipped,
        /// and held keys outside the list never block a match.
        /// </summary>
        public static bool Matches(KeyCode main, IList<KeyCode> modifiers, Func<KeyCode, bool> isDown, Func<KeyCode, bool> isHeld)
        {
            if (main == KeyCode.None || !isDown(main)) return false;
            if (modifiers != null)
            {
                for (int i = 0; i < modifiers.Count; i++)
                {
                    if (modifiers[i] != main && !ModifierHeld(modifiers[i], isHeld)) return false;
                }
            }
            return true;
        }

        // True while either side of a modifier pair is held (Control covers LeftControl/RightControl, and so on)
        public static bool ModifierHeld(KeyCode modifier, Func<KeyCode, bool> isHeld)
        {
            KeyCode twin = Twin(modifier);
            // Keys without a twin (None) are checked on their own.
            return isHeld(modifier) || (twin != KeyCode.None && isHeld(twin));
        }

        public static KeyCode Twin(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                case KeyCode.LeftCommand: return KeyCode.RightCommand;
                case KeyCode.RightCommand: return KeyCode.LeftCommand;
                case KeyCode.LeftWindows: return KeyCode.RightWindows;
                case KeyCode.RightWindows: return KeyCode.LeftWindows;
                default: return KeyCode.None;
            }
        }

        // Checks the configured modifiers against an IMGUI key event's modifier flags; any other key as modifier never matches
        public static bool EventModifiersMatch(IList<KeyCode> modifiers, bool control, bool shift, bool alt, bool command)
        {
            // Null means no modifiers are required.
            if (modifiers == null) return true;
            for (int i = 0; i < modifiers.Count; i++)
            {
                switch (modifiers[i])
                {
                    case KeyCode.LeftControl:
                    case KeyCode.RightControl: if (!control) return false; break;
                    case KeyCode.LeftShift:
                    case KeyCode.RightShift: if (!shift) return false; break;
                    case KeyCode.LeftAlt:
                    case KeyCode.RightAlt:
                    // AltGr is matched against the alt flag like either Alt key.
                    case KeyCode.AltGr: if (!alt) return false; break;
                    case KeyCode.LeftCommand:
                    case KeyCode.RightCommand:
                    case KeyCode.LeftWindows:
                    case KeyCode.RightWindows: if (!command) return false; break;
                    default: return false;
                }
            }
            return true;
        }
    }
}
