using System;
using UnityEngine;

namespace UngodlyDNOResearch
{
    // The front-end UI host: a HideAndDontSave GameObject carrying this MonoBehaviour, created by FrontEnd and re-created if
    // something destroys it. Its Unity callbacks drive the front end.
    public sealed class ResearchUiHost : MonoBehaviour
    {
        /// <summary>
        /// Only the first error per host instance is logged. A re-created host logs its first error
        /// again.
        /// </summary>
        private bool _errorReported;

        private void Update()
        {
            // Catching here keeps a failure that repeats every frame down to that single log
            // entry.
            try { FrontEnd.FrameUpdate(FrontEndSource.UiHost); }
            catch (Exception ex) { Report(ex); }
        }

        // Enforce the cursor state after everything else updated
        private void LateUpdate()
        {
            try { RGui.EnforceCursor(); }
            catch (Exception ex) { Report(ex); }
        }

        private void OnGUI()
        {
            try { FrontEnd.OnGui(FrontEndSource.UiHost); }
            catch (Exception ex) { Report(ex); }
        }

        // Save the GUI state when the game quits
        private void OnApplicationQuit()
        {
            RGui.SaveNow();
        }

        private void Report(Exception e)
        {
            if (_errorReported) return;
            _errorReported = true;
            ResearchPlugin.Log.LogError("[FrontEnd] UI host error: " + e);
        }
    }
}
