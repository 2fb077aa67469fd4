using UnityEngine;

namespace UngodlyDNOResearch
{
    public static partial class FrontEnd
    {
        // Each IMGUI event reaches both the plugin object and the UI host; exactly one of them reads the key event and
        // draws: the UI host while it draws, else the plugin object.
        public static void OnGui(FrontEndSource source)
        {
            int frame = Time.frameCount;
            LastGuiFrame[(int)source] = frame;
            if (source == FrontEndSource.UiHost) _guiSeen = true;
            // The plugin object stands in only while the UI host has not drawn this frame or the last one.
            else if (_guiSeen && HostAlive && frame - LastGuiFrame[(int)FrontEndSource.UiHost] <= 1) return;

            HandleKeyEvent(frame);
            RGui.Draw();
        }
    }
}
