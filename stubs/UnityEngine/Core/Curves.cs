// Stand-in of UnityEngine.AnimationCurve, Keyframe, Gradient and its keys (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keyframe curves and colour gradients evaluated in managed code: AnimationCurve keeps its
    /// keys sorted by time, wraps the requested time and interpolates the two neighbouring keys by
    /// cubic Hermite, while Gradient keeps sorted copies of its colour and alpha keys and blends
    /// neighbours linearly.
    /// </summary>
    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
            inWeight = 1f / 3f;
            outWeight = 1f / 3f;
            weightedMode = WeightedMode.None;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
            inWeight = 1f / 3f;
            outWeight = 1f / 3f;
            weightedMode = WeightedMode.None;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
            this.inWeight = inWeight;
            this.outWeight = outWeight;
            weightedMode = WeightedMode.None;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public WeightedMode weightedMode { get; set; }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        private readonly List<Keyframe> keyList = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null)
            {
                keyList.AddRange(keys);
                Sort();
            }
        }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public Keyframe[] keys
        {
            get => keyList.ToArray();
            set
            {
                keyList.Clear();
                if (value != null)
                {
                    keyList.AddRange(value);
                }
                Sort();
            }
        }

        public int length => keyList.Count;

        public Keyframe this[int index] => keyList[index];

        private void Sort()
        {
            keyList.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            foreach (Keyframe k in keyList)
            {
                if (k.time == key.time)
                {
                    return -1;
                }
            }
            keyList.Add(key);
            Sort();
            return keyList.IndexOf(key);
        }

        public int MoveKey(int index, Keyframe key)
        {
            keyList.RemoveAt(index);
            keyList.Add(key);
            Sort();
            return keyList.IndexOf(key);
        }

        public void RemoveKey(int index) => keyList.RemoveAt(index);

        public void ClearKeys() => keyList.Clear();

        public void CopyFrom(AnimationCurve other)
        {
            keyList.Clear();
            keyList.AddRange(other.keyList);
            preWrapMode = other.preWrapMode;
            postWrapMode = other.postWrapMode;
        }

        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= keyList.Count)
            {
                return;
            }
            Keyframe k = keyList[index];
            float slopeIn = 0f;
            float slopeOut = 0f;
            bool hasIn = index > 0;
            bool hasOut = index < keyList.Count - 1;
            if (hasIn)
            {
                Keyframe p = keyList[index - 1];
                slopeIn = (k.value - p.value) / Math.Max(1e-6f, k.time - p.time);
            }
            if (hasOut)
            {
                Keyframe n = keyList[index + 1];
                slopeOut = (n.value - k.value) / Math.Max(1e-6f, n.time - k.time);
            }
            float tangent = hasIn && hasOut ? (slopeIn + slopeOut) * 0.5f : hasIn ? slopeIn : slopeOut;
            tangent *= 1f - weight;
            k.inTangent = tangent;
            k.outTangent = tangent;
            keyList[index] = k;
        }

        private static float WrapTime(float time, float start, float end, WrapMode mode)
        {
            float len = end - start;
            if (len <= 0f)
            {
                return start;
            }
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, len);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, len);
                default:
                    return Mathf.Clamp(time, start, end);
            }
        }

        /// <summary>
        /// Only the tangents are read here, never inWeight, outWeight or weightedMode, so weighted
        /// keys are evaluated as plain unweighted Hermite segments, whereas Unity applies the
        /// weights when weightedMode is not None.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = keyList.Count;
            if (n == 0)
            {
                return 0f;
            }
            if (n == 1)
            {
                return keyList[0].value;
            }
            float start = keyList[0].time;
            float end = keyList[n - 1].time;
            if (time < start)
            {
                time = WrapTime(time, start, end, preWrapMode);
            }
            else if (time > end)
            {
                time = WrapTime(time, start, end, postWrapMode);
            }
            if (time <= start)
            {
                return keyList[0].value;
            }
            if (time >= end)
            {
                return keyList[n - 1].value;
            }
            int i = 0;
            while (i < n - 2 && time > keyList[i + 1].time)
            {
                i++;
            }
            Keyframe k0 = keyList[i];
            Keyframe k1 = keyList[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float t = (time - k0.time) / dt;
            float m0 = k0.outTangent * dt;
            float m1 = k1.inTangent * dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * m0 + h01 * k1.value + h11 * m1;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other.keyList.Count != keyList.Count)
            {
                return false;
            }
            for (int i = 0; i < keyList.Count; i++)
            {
                if (!keyList[i].Equals(other.keyList[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);

        public override int GetHashCode() => keyList.Count;
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] colorKeyArray = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphaKeyArray = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colorKeyArray.Clone();
            set => SetKeys(value, alphaKeyArray);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphaKeyArray.Clone();
            set => SetKeys(colorKeyArray, value);
        }

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public ColorSpace colorSpace { get; set; } = ColorSpace.Uninitialized;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            GradientColorKey[] c = (GradientColorKey[])(colorKeys ?? new GradientColorKey[0]).Clone();
            GradientAlphaKey[] a = (GradientAlphaKey[])(alphaKeys ?? new GradientAlphaKey[0]).Clone();
            Array.Sort(c, (x, y) => x.time.CompareTo(y.time));
            Array.Sort(a, (x, y) => x.time.CompareTo(y.time));
            colorKeyArray = c;
            alphaKeyArray = a;
        }

        private float EvaluateAlpha(float time)
        {
            GradientAlphaKey[] k = alphaKeyArray;
            if (k.Length == 0)
            {
                return 1f;
            }
            if (time <= k[0].time)
            {
                return k[0].alpha;
            }
            for (int i = 1; i < k.Length; i++)
            {
                if (time <= k[i].time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return k[i].alpha;
                    }
                    float t = Mathf.InverseLerp(k[i - 1].time, k[i].time, time);
                    return Mathf.Lerp(k[i - 1].alpha, k[i].alpha, t);
                }
            }
            return k[k.Length - 1].alpha;
        }

        private Color EvaluateColor(float time)
        {
            GradientColorKey[] k = colorKeyArray;
            if (k.Length == 0)
            {
                return Color.white;
            }
            if (time <= k[0].time)
            {
                return k[0].color;
            }
            for (int i = 1; i < k.Length; i++)
            {
                if (time <= k[i].time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return k[i].color;
                    }
                    // PerceptualBlend falls through to the same linear RGB Color.Lerp as Blend in
                    // this stub, whereas Unity blends that mode in a perceptual colour space, so
                    // colours between keys differ.
                    float t = Mathf.InverseLerp(k[i - 1].time, k[i].time, time);
                    return Color.Lerp(k[i - 1].color, k[i].color, t);
                }
            }
            return k[k.Length - 1].color;
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        public bool Equals(Gradient other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (mode != other.mode || colorKeyArray.Length != other.colorKeyArray.Length || alphaKeyArray.Length != other.alphaKeyArray.Length)
            {
                return false;
            }
            for (int i = 0; i < colorKeyArray.Length; i++)
            {
                if (colorKeyArray[i].color != other.colorKeyArray[i].color || colorKeyArray[i].time != other.colorKeyArray[i].time)
                {
                    return false;
                }
            }
            for (int i = 0; i < alphaKeyArray.Length; i++)
            {
                if (alphaKeyArray[i].alpha != other.alphaKeyArray[i].alpha || alphaKeyArray[i].time != other.alphaKeyArray[i].time)
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);

        public override int GetHashCode() => colorKeyArray.Length ^ (alphaKeyArray.Length << 4);
    }
}
