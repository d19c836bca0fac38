// Stand-in for the Unity engine API (UnityEngine.AnimationCurve): cubic Hermite between keys, clamped outside.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>A copy of the keys, sorted by time; setting replaces all keys.</summary>
        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set
            {
                _keys.Clear();
                if (value != null) _keys.AddRange(value);
                _keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => _keys.Count;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, value));
            return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
        }

        /// <summary>Adds a key with smooth tangents for it; -1 if a key already sits at that time.</summary>
        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0) RecalculateSlope(index);
            return index;
        }

        /// <summary>Adds the key as given; -1 if a key already sits at that time.</summary>
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < key.time) i++;
            if (i < _keys.Count && _keys[i].time == key.time) return -1;
            _keys.Insert(i, key);
            return i;
        }

        /// <summary>Unity's smooth slope: end keys take their segment's slope, inner keys the mean of both sides.</summary>
        private void RecalculateSlope(int index)
        {
            int n = _keys.Count;
            if (n < 2) return;
            Keyframe k = _keys[index];
            float m;
            if (index == 0)
            {
                m = Slope(_keys[0], _keys[1]);
            }
            else if (index == n - 1)
            {
                m = Slope(_keys[n - 2], _keys[n - 1]);
            }
            else
            {
                m = 0.5f * Slope(_keys[index - 1], k) + 0.5f * Slope(k, _keys[index + 1]);
            }
            k.inTangent = m;
            k.outTangent = m;
            _keys[index] = k;
        }

        private static float Slope(Keyframe a, Keyframe b)
        {
            float dx = b.time - a.time;
            return dx != 0f ? (b.value - a.value) / dx : 0f;
        }

        /// <summary>Curve value at time; before the first / after the last key it holds the end value.</summary>
        public float Evaluate(float time)
        {
            int n = _keys.Count;
            if (n == 0) return 0f;
            // This stub has no preWrapMode or postWrapMode, so outside the keys the curve always
            // holds its end value. That matches Unity's default clamping, but Unity's Loop and
            // PingPong wrap modes cannot be set here.
            if (n == 1 || time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[n - 1].time) return _keys[n - 1].value;
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (_keys[mid].time <= time) lo = mid;
                else hi = mid;
            }
            Keyframe a = _keys[lo], b = _keys[hi];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float dx = b.time - a.time;
            float t = (time - a.time) / dx;
            float m0 = a.outTangent * dx;
            float m1 = b.inTangent * dx;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.value + h10 * m0 + h01 * b.value + h11 * m1;
        }
    }
}
