// Stand-in for DOTween: float tweens driven each frame by a hidden updater MonoBehaviour, on
// scaled time by default or unscaled time after SetUpdate(true), with eases, IsActive and Kill.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Each To call reads the getter once for the start value and queues the tween. The first call
    /// also creates a hidden object that is kept across scene loads. Its Update moves every active
    /// tween on by its chosen delta and writes From + (To − From) × eased progress through the
    /// setter. It then drops tweens that have finished, were killed or whose setter threw.
    /// </summary>
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public enum Ease { Unset, Linear, InQuad, OutQuad, OutCubic }

    public class Tween
    {
        internal DOSetter<float> Setter;
        internal float From, To, Duration, Elapsed;
        internal Ease Ease = Ease.OutQuad;
        internal bool Unscaled, Active = true;

        // Advances by dt and writes the eased value; returns false once finished.
        internal bool Advance(float dt)
        {
            Elapsed += dt;
            float t = Duration <= 0f ? 1f : Math.Min(1f, Elapsed / Duration);
            Setter(From + (To - From) * Evaluate(Ease, t));
            if (t >= 1f) Active = false;
            return Active;
        }

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InQuad: return t * t;
                case Ease.OutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                default: return 1f - (1f - t) * (1f - t); // OutQuad, DOTween's default
            }
        }
    }

    public static class DOTween
    {
        private static readonly List<Tween> Tweens = new List<Tween>();
        private static TweenUpdater _updater;

        public static Tween To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            if (_updater == null)
            {
                var go = new GameObject("[DOTween]");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _updater = go.AddComponent<TweenUpdater>();
            }
            var tween = new Tween { Setter = setter, From = getter(), To = endValue, Duration = duration };
            Tweens.Add(tween);
            return tween;
        }

        internal static void UpdateAll()
        {
            foreach (var t in Tweens.ToArray())
            {
                if (!t.Active) continue;
                try { t.Advance(t.Unscaled ? Time.unscaledDeltaTime : Time.deltaTime); }
                catch (Exception ex)
                {
                    t.Active = false;
                    Debug.LogWarning("DOTween: a tween's setter threw and the tween was killed: " + ex.Message);
                }
            }
            Tweens.RemoveAll(t => !t.Active);
        }
    }

    internal sealed class TweenUpdater : MonoBehaviour
    {
        void Update() { DOTween.UpdateAll(); }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.Ease = ease;
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            t.Unscaled = isIndependentUpdate;
            return t;
        }
    }

    public static class TweenExtensions
    {
        public static bool IsActive(this Tween t) { return t != null && t.Active; }

        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.Active) return;
            if (complete) t.Setter(t.To);
            t.Active = false;
        }
    }
}
