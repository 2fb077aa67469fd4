using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UngodlyResearchMEC;
using UnityEngine;

namespace UngodlyDNOResearch
{
    // Game coroutines can be moved off Unity's own scheduler onto MEC Pro. The prefix on MonoBehaviour.StartCoroutine(IEnumerator)
    // starts a proxy Unity coroutine on the same host, returns its handle to the caller and runs the original body on a
    // translation enumerator under MEC. The proxy stays alive while the MEC coroutine runs, so awaiting the returned handle keeps
    // working, and StopCoroutine(IEnumerator) and StopCoroutine(Coroutine) are mapped to the MEC handle.
    //
    // Only a coroutine whose own type and whose host's type both come from game assemblies (DNO.Main, Assembly-CSharp, Door407.*)
    // is redirected, and only on an active host while the feature is switched on.
    public static class MecBridge
    {
        /// <summary>
        /// Every redirected body runs on MEC under this one tag.
        /// </summary>
        public const string Tag = "UngodlyResearchGameCoroutine";

        // Redirected coroutines, by the Unity handle returned to the caller and by the original routine.
        private static readonly Dictionary<UnityEngine.Coroutine, Proxy> ByCoroutine = new Dictionary<UnityEngine.Coroutine, Proxy>();
        private static readonly Dictionary<IEnumerator, Proxy> ByRoutine = new Dictionary<IEnumerator, Proxy>();
        /// <summary>
        /// Caches the name check per assembly, so each assembly's name is compared once.
        /// </summary>
        private static readonly Dictionary<Assembly, bool> GameAssemblies = new Dictionary<Assembly, bool>();

        private static bool IsGameAssembly(Assembly assembly)
        {
            bool known;
            if (GameAssemblies.TryGetValue(assembly, out known)) return known;
            string name = assembly.GetName().Name;
            // The ordinal prefix needs the dot: "Door407.Core" matches, a bare "Door407" does not.
            known = name == "DNO.Main" || name == "Assembly-CSharp" || name.StartsWith("Door407.", StringComparison.Ordinal);
            GameAssemblies[assembly] = known;
            return known;
        }

        // Set while this class itself starts or stops a proxy, so the patched calls pass to stock Unity.
        [ThreadStatic]
        private static bool _bypass;

        /// <summary>
        /// Counts proxies not yet forgotten, that is, redirected bodies that have not ended or been
        /// stopped.
        /// </summary>
        public static int Running
        {
            get { return ByCoroutine.Count; }
        }

        // True while the redirect is switched on in the config and not overridden by AiBridge.
        public static bool Active
        {
            get { return RConfig.ModEnabled.Value && RConfig.MecRedirect.Value && !AiBridge.MecRedirectActive; }
        }

        private sealed class Proxy : IEnumerator
        {
            public bool Started;
            public bool Finished;
            /// <summary>
            /// Stays -1 until Unity first resumes the proxy. Alive compares the frame count against
            /// it.
            /// </summary>
            public int LastTick = -1;
            public CoroutineHandle Handle;
            public IEnumerator Routine;
            public Coroutine UnityCoroutine;
            public object Current { get { return null; } }

            /// <summary>
            /// Unity resumes the proxy once per frame. Returning false ends the Unity coroutine and
            /// releases whoever awaits its handle. Unity makes the first call inside
            /// StartCoroutine, before the MEC handle exists, so without the Started guard the proxy
            /// would end at once.
            /// </summary>
            public bool MoveNext()
            {
                LastTick = Time.frameCount;
                if (!Started) return true; // Unity's own first resume after StartCoroutine; the coroutine body runs on MEC
                if (Finished) return false;
                return Timing.IsRunning(Handle);
            }

            public void Reset() { }
        }

        /// <summary>
        /// Harmony prefix. Returning false skips stock StartCoroutine and hands back the proxy's
        /// handle. Every early return of true leaves the routine to stock Unity.
        /// </summary>
        public static bool StartCoroutinePrefix(MonoBehaviour __instance, IEnumerator routine, ref Coroutine __result, bool __runOriginal)
        {
            // The bypass flag is set while starting the proxy through this same patched method, so
            // the nested call passes straight to Unity.
            if (!__runOriginal || _bypass || routine == null || !Active) return true;
            Proxy proxy;
            Coroutine unity;
            try
            {
                if (ReferenceEquals(__instance, null)
                    || !IsGameAssembly(__instance.GetType().Assembly)
                    || !IsGameAssembly(routine.GetType().Assembly)
                    || !__instance.gameObject.activeInHierarchy) return true;

                proxy = new Proxy { Routine = routine };

                // The proxy is a real Unity coroutine on the host, so the caller gets a genuine handle; the body runs on MEC.
                _bypass = true;
                try { unity = __instance.StartCoroutine(proxy); }
                finally { _bypass = false; }
                // No handle means nothing has been registered yet, so stock Unity can still take
                // the routine.
                if (unity == null) return true;

                proxy.UnityCoroutine = unity;
                ByCoroutine[unity] = proxy;
                ByRoutine[routine] = proxy; // the IEnumerator passed to StopCoroutine(IEnumerator) is the same object, not the proxy
            }
            catch (Exception ex)
            {
                // Any failure before the MEC start falls back to stock Unity.
                RStats.Fail(ref RStats.CrErrors, ex);
                return true;
            }

            // Started is set in finally whether or not the start throws, so from here on the
            // proxy's MoveNext follows the MEC handle or the Finished flag.
            try { proxy.Handle = Timing.RunCoroutine(Translate(routine, __instance, proxy), Segment.Update, Tag); }
            catch (Exception ex)
            {
                // A failed start marks the proxy finished. Its next resume returns false, so
                // awaiting callers are released a frame later.
                proxy.Finished = true;
                RStats.Fail(ref RStats.CrErrors, ex);
            }
            finally { proxy.Started = true; }
            // A proxy already marked finished here must not leave a MEC coroutine behind.
            if (proxy.Finished) Timing.KillCoroutines(proxy.Handle);

            // The caller gets the proxy handle even after a failed MEC start; that handle
            // completes on the next frame.
            __result = unity;
            Interlocked.Increment(ref RStats.CrRedirected);
            if (RConfig.MecLogRedirects.Value)
                ResearchPlugin.Log.LogInfo("[MEC Pro] " + __instance.GetType().FullName + " coroutine " + routine.GetType().Name + " now runs on MEC Pro.");
            return false;
        }

        /// <summary>
        /// Handles StopCoroutine(IEnumerator) with the original routine. Stock Unity never ran that
        /// routine, so the original call is skipped.
        /// </summary>
        public static bool StopRoutinePrefix(MonoBehaviour __instance, IEnumerator routine, bool __runOriginal)
        {
            if (!__runOriginal || _bypass || routine == null) return true;
            Proxy proxy;
            if (!ByRoutine.TryGetValue(routine, out proxy)) return true;
            Kill(proxy);
            // The MEC body is killed first, then the parked proxy is stopped through stock Unity
            // using the bypass flag.
            if (proxy.UnityCoroutine != null && !ReferenceEquals(__instance, null))
            {
                _bypass = true;
                try { __instance.StopCoroutine(proxy.UnityCoroutine); } // tear down the parked proxy
                catch (Exception) { }
                finally { _bypass = false; }
            }
            return false;
        }

        /// <summary>
        /// A void prefix always lets the stock stop run, and that stock call ends the proxy itself.
        /// This part only kills the MEC body.
        /// </summary>
        public static void StopCoroutinePrefix(Coroutine routine)
        {
            if (_bypass || routine == null) return;
            Proxy proxy;
            if (ByCoroutine.TryGetValue(routine, out proxy)) Kill(proxy);
        }

        /// <summary>
        /// Only a started proxy has a real handle to kill. Setting Finished also stops the
        /// translation loop and the proxy at their next check. Calling this twice is harmless.
        /// </summary>
        private static void Kill(Proxy proxy)
        {
            if (proxy.Started && !proxy.Finished) Timing.KillCoroutines(proxy.Handle);
            proxy.Finished = true;
            Forget(proxy);
        }

        /// <summary>
        /// An entry is removed only while it still points at this proxy. The same routine object
        /// can be started again, and the newer proxy's entry must survive.
        /// </summary>
        private static void Forget(Proxy proxy)
        {
            Proxy stored;
            if (proxy.UnityCoroutine != null && ByCoroutine.TryGetValue(proxy.UnityCoroutine, out stored) && ReferenceEquals(stored, proxy))
                ByCoroutine.Remove(proxy.UnityCoroutine);
            if (proxy.Routine != null && ByRoutine.TryGetValue(proxy.Routine, out stored) && ReferenceEquals(stored, proxy))
                ByRoutine.Remove(proxy.Routine);
        }

        // Shared by the translation enumerator and its wait loops: a killed proxy or a missing or inactive host ends the body.
        private static bool Alive(MonoBehaviour host, Proxy proxy)
        {
            // Unity's overloaded null check also treats a destroyed host as null.
            if (proxy.Finished || host == null || !host.gameObject.activeInHierarchy) return false;
            // Example: LastTick 100 at frame 101 is alive; at frame 102 it is not.
            return Time.frameCount - proxy.LastTick <= 1; // no resume for over a frame means Unity suspended the proxy's host
        }

        private static FieldInfo _waitSecondsField;
        private static bool _waitSecondsResolved;

        /// <summary>
        /// Reads WaitForSeconds' private m_Seconds field by reflection. If the field is not found,
        /// the wait becomes 0 seconds.
        /// </summary>
        private static float SecondsOf(WaitForSeconds wait)
        {
            if (!_waitSecondsResolved)
            {
                // Marked resolved before the lookup, so a missing field is looked up only once.
                _waitSecondsResolved = true;
                _waitSecondsField = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
            }
            return _waitSecondsField == null ? 0f : (float)_waitSecondsField.GetValue(wait);
        }

        /// <summary>
        /// A reference type, so WaitNative and the translation loop see the same Done flag.
        /// </summary>
        private sealed class NativeWait { public bool Done; }

        // Relays one Unity coroutine's completion through a native coroutine on FrontEnd's runner, for awaiting Unity
        // coroutines that are not redirected proxies.
        private static IEnumerator WaitNative(Coroutine coroutine, NativeWait box)
        {
            yield return coroutine;
            box.Done = true;
        }

        // The translation enumerator: interprets the original body, turning every yield instruction into a MEC yield
        // (one frame, seconds, polled custom instructions and async operations, end-of-frame and fixed-update pulses).
        // Nested IEnumerators run inside the same loop the way Unity runs them; awaited coroutines go to MEC handles
        // (redirected proxies) or are bridged through a native wait.
        private static IEnumerator<float> Translate(IEnumerator root, MonoBehaviour host, Proxy proxy)
        {
            // The top of the stack is the innermost nested enumerator. When it runs out it is
            // popped, and the outer one resumes in the same step, as under Unity.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(root);
            try
            {
                while (stack.Count > 0)
                {
                    // Checked before every resume of the body.
                    if (!Alive(host, proxy)) yield break;
                    IEnumerator current = stack.Peek();
                    bool moved = false;
                    bool faulted = false;
                    object yielded = null;
                    try
                    {
                        moved = current.MoveNext();
                        if (moved) yielded = current.Current;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                        Interlocked.Increment(ref RStats.CrErrors);
                        faulted = true;
                    }
                    // The whole stack is abandoned, outer enumerators included.
                    if (faulted) yield break; // a body that throws mid-resume is not resumed, as in Unity

                    if (!moved) { stack.Pop(); continue; }

                    if (yielded == null) { yield return Timing.WaitForOneFrame; continue; }

                    WaitForSeconds seconds = yielded as WaitForSeconds;
                    if (seconds != null) { yield return Timing.WaitForSeconds(SecondsOf(seconds)); continue; }

                    CustomYieldInstruction custom = yielded as CustomYieldInstruction;
                    if (custom != null)
                    {
                        // covers Unity's WaitWhile/WaitUntil and every game-specific CustomYieldInstruction, polled once per frame
                        while (custom.keepWaiting)
                        {
                            if (!Alive(host, proxy)) yield break;
                            yield return Timing.WaitForOneFrame;
                        }
                        continue;
                    }

                    AsyncOperation operation = yielded as AsyncOperation;
                    if (operation != null)
                    {
                        while (!operation.isDone)
                        {
                            if (!Alive(host, proxy)) yield break;
                            yield return Timing.WaitForOneFrame;
                        }
                        continue;
                    }

                    // The body resumes after a one-frame pulse on MEC's end-of-frame segment has
                    // completed.
                    if (yielded is WaitForEndOfFrame)
                    {
                        yield return Timing.WaitUntilDone(Timing.RunCoroutine(Pulse(), Segment.EndOfFrame));
                        continue;
                    }

                    if (yielded is WaitForFixedUpdate)
                    {
                        yield return Timing.WaitUntilDone(Timing.RunCoroutine(Pulse(), Segment.FixedUpdate));
                        continue;
                    }

                    Coroutine coroutine = yielded as Coroutine;
                    if (coroutine != null)
                    {
                        Proxy awaited;
                        // A redirected proxy is awaited through its MEC state, because its Unity
                        // handle only ends a frame after the body.
                        if (ByCoroutine.TryGetValue(coroutine, out awaited))
                        {
                            while (!awaited.Finished && Timing.IsRunning(awaited.Handle))
                            {
                                if (!Alive(host, proxy)) yield break;
                                yield return Timing.WaitForOneFrame;
                            }
                        }
                        else
                        {
                            NativeWait box = new NativeWait();
                            // MEC cannot wait on a Unity Coroutine, so a native relay flips the
                            // box. If this body dies first, the relay still runs to completion and
                            // the box is dropped.
                            FrontEnd.CoroutineRunner.StartCoroutine(WaitNative(coroutine, box));
                            while (!box.Done)
                            {
                                if (!Alive(host, proxy)) yield break;
                                yield return Timing.WaitForOneFrame;
                            }
                        }
                        continue;
                    }

                    // CustomYieldInstruction also implements IEnumerator, so it has to be matched
                    // above. Otherwise it would be pushed and stepped as a nested enumerator.
                    IEnumerator nested = yielded as IEnumerator;
                    if (nested != null) { stack.Push(nested); continue; }

                    yield return Timing.WaitForOneFrame; // an unexpected yield type is one Unity tick at minimum
                }
            }
            finally
            {
                // Runs when the enumerator ends, breaks or is disposed, so the proxy always stops
                // and its map entries are always removed.
                proxy.Finished = true;
                Forget(proxy);
            }
        }

        /// <summary>
        /// A one-frame coroutine, started on another segment only so that it can be awaited.
        /// </summary>
        private static IEnumerator<float> Pulse()
        {
            yield return Timing.WaitForOneFrame;
        }
    }
}
