// Stand-in for the HOTween tween library: tweens float fields and Transform.rotation (end given as
// Euler angles) frame by frame, driven by a hidden engine object as the library is.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Holoville.HOTween
{
    public enum EaseType { Linear, EaseInOutSine }

    public enum LoopType { Yoyo }

    public class TweenParms
    {
        internal readonly List<KeyValuePair<string, object>> props = new List<KeyValuePair<string, object>>();
        internal EaseType ease;
        internal int loops = 1;
        internal Action onComplete;

        public TweenParms Prop(string name, object endValue) { props.Add(new KeyValuePair<string, object>(name, endValue)); return this; }
        public TweenParms Ease(EaseType easeType) { ease = easeType; return this; }
        public TweenParms Loops(int count, LoopType type) { loops = count; return this; }
        public TweenParms OnComplete(Action callback) { onComplete = callback; return this; }
    }

    public class Tweener
    {
        readonly object target;
        readonly float duration;
        readonly TweenParms parms;
        readonly List<Action<float>> setters = new List<Action<float>>();
        float elapsed;
        internal bool killed;

        internal Tweener(object target, float duration, TweenParms parms)
        {
            this.target = target;
            this.duration = duration;
            this.parms = parms;
            foreach (var p in parms.props) setters.Add(Setter(p.Key, p.Value));
        }

        /// <summary>
        /// Only float fields and Quaternion properties are tweened here, and any other member
        /// throws, whereas HOTween also tweens ints, vectors, colors and more.
        /// </summary>
        Action<float> Setter(string name, object end)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var field = target.GetType().GetField(name, all);
            if (field != null)
            {
                float from = (float)field.GetValue(target), to = Convert.ToSingle(end);
                return t => field.SetValue(target, from + (to - from) * t);
            }
            var property = target.GetType().GetProperty(name, all);
            var start = (Quaternion)property.GetValue(target);
            var goal = Quaternion.Euler((Vector3)end);
            return t => property.SetValue(target, Quaternion.Lerp(start, goal, t));
        }

        /// <summary>Advances by dt; true once every loop has run.</summary>
        internal bool Step(float dt)
        {
            // A loop count of -1, which HOTween treats as infinite, here sets the end value and
            // completes on the first frame.
            elapsed = Math.Min(elapsed + dt, duration * parms.loops);
            int loop = Math.Min((int)(elapsed / duration), parms.loops - 1);
            float t = (elapsed - loop * duration) / duration;
            if (loop % 2 == 1) t = 1 - t;
            if (parms.ease == EaseType.EaseInOutSine) t = (float)(1 - Math.Cos(Math.PI * t)) / 2;
            foreach (var set in setters) set(t);
            if (elapsed < duration * parms.loops) return false;
            if (parms.onComplete != null) parms.onComplete();
            return true;
        }

        public void Kill() { killed = true; }
    }

    public static class HOTween
    {
        public static Tweener To(object target, float duration, TweenParms parms)
        {
            if (!TweenRunner.instance) TweenRunner.instance = new GameObject("HOTween").AddComponent<TweenRunner>();
            var tweener = new Tweener(target, duration, parms);
            TweenRunner.instance.tweens.Add(tweener);
            return tweener;
        }
    }

    /// <summary>The library's hidden object that runs its tweens each frame.</summary>
    public class TweenRunner : MonoBehaviour
    {
        internal static TweenRunner instance;
        internal readonly List<Tweener> tweens = new List<Tweener>();

        void Update()
        {
            foreach (var t in tweens.ToArray())
                if (t.killed || t.Step(Time.deltaTime)) tweens.Remove(t);
        }
    }
}
