// Stand-in for the HOTween tween library, which can't be had here: tweens of a Vector3 property,
// played in sequences that advance once each engine frame by Time.deltaTime.
using System;
using System.Collections.Generic;
using System.Reflection;
using Holoville.HOTween.Core;
using UnityEngine;

namespace Holoville.HOTween.Core
{
    public class TweenDelegate
    {
        public delegate void TweenCallback();
    }
}

namespace Holoville.HOTween
{
    public enum EaseType
    {
        EaseOutSine
    }

    public class TweenParms
    {
        internal string property;
        internal Vector3 endValue;
        internal EaseType easeType;

        public TweenParms Prop(string propertyName, Vector3 endValue)
        {
            property = propertyName;
            this.endValue = endValue;
            return this;
        }

        public TweenParms Ease(EaseType easeType)
        {
            this.easeType = easeType;
            return this;
        }
    }

    public class SequenceParms
    {
        internal TweenDelegate.TweenCallback onUpdate, onComplete;

        public SequenceParms OnUpdate(TweenDelegate.TweenCallback callback)
        {
            onUpdate = callback;
            return this;
        }

        public SequenceParms OnComplete(TweenDelegate.TweenCallback callback)
        {
            onComplete = callback;
            return this;
        }
    }

    public class Tweener
    {
        readonly object _target;
        readonly PropertyInfo _property;
        readonly Vector3 _from, _to;
        readonly float _duration;
        readonly EaseType _easeType;
        float _elapsed;

        internal Tweener(object target, float duration, TweenParms parms)
        {
            _target = target;
            _property = target.GetType().GetProperty(parms.property);
            _from = (Vector3)_property.GetValue(target);
            _to = parms.endValue;
            _duration = duration;
            _easeType = parms.easeType;
        }

        /// <summary>
        /// Moves the property on by deltaTime; true once it has reached its end value.
        /// </summary>
        internal bool Step(float deltaTime)
        {
            _elapsed = Math.Min(_elapsed + deltaTime, _duration);
            float t = _duration > 0f ? _elapsed / _duration : 1f;
            if (_easeType == EaseType.EaseOutSine) t = (float)Math.Sin(t * Math.PI / 2);
            _property.SetValue(_target, _from + (_to - _from) * t);
            return _elapsed >= _duration;
        }
    }

    public class Sequence
    {
        readonly SequenceParms _parms;
        readonly List<Tweener> _tweens = new List<Tweener>();
        int _current;
        internal bool killed;

        public Sequence(SequenceParms parms)
        {
            _parms = parms;
        }

        public void Append(Tweener tweener)
        {
            _tweens.Add(tweener);
        }

        public void Play()
        {
            HOTween.Running.Add(this);
        }

        public void Kill()
        {
            killed = true;
            HOTween.Running.Remove(this);
        }

        /// <summary>
        /// Steps the current tween, then calls OnUpdate, and OnComplete once the last tween is done.
        /// </summary>
        internal void Step(float deltaTime)
        {
            if (_current < _tweens.Count && _tweens[_current].Step(deltaTime)) _current++;
            if (_parms.onUpdate != null) _parms.onUpdate();
            if (_current == _tweens.Count && !killed)
            {
                Kill();
                if (_parms.onComplete != null) _parms.onComplete();
            }
        }
    }

    public static class HOTween
    {
        static HOTweenComponent _component;

        /// <summary>
        /// The playing sequences of this scene, kept by a script on a hidden object so that the
        /// engine advances them each frame, after the scene's own scripts.
        /// </summary>
        internal static List<Sequence> Running
        {
            get
            {
                if (!_component) _component = new GameObject("HOTween").AddComponent<HOTweenComponent>();
                return _component.running;
            }
        }

        public static Tweener To(object target, float duration, TweenParms parms)
        {
            return new Tweener(target, duration, parms);
        }
    }

    class HOTweenComponent : MonoBehaviour
    {
        internal readonly List<Sequence> running = new List<Sequence>();

        void Update()
        {
            foreach (Sequence sequence in running.ToArray())
            {
                if (!sequence.killed) sequence.Step(Time.deltaTime);
            }
        }
    }
}
