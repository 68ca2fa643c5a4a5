// Stand-in for Unity's Post-processing Stack v2 (UnityEngine.Rendering.PostProcessing): volumes, profiles, effect settings and parameter overrides hold their values; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
    }

    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() : this(default, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter postExposure = new FloatParameter { value = 0f };
        public FloatParameter saturation = new FloatParameter { value = 0f };
        public FloatParameter contrast = new FloatParameter { value = 0f };
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
    }

    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter centerX = new FloatParameter { value = 0f };
        public FloatParameter centerY = new FloatParameter { value = 0f };
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (settings.Exists(s => s.GetType() == effect.GetType()))
                throw new InvalidOperationException("An effect of type " + effect.GetType() + " already exists in the stack");
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile own;
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float weight = 1f;
        public float priority;

        public PostProcessProfile profile
        {
            get
            {
                if (own == null)
                {
                    own = ScriptableObject.CreateInstance<PostProcessProfile>();
                    // The shared profile's effect objects are added as they are, so editing this
                    // profile's settings also edits the shared profile; Post-processing Stack v2
                    // adds an instantiated copy of each effect.
                    if (sharedProfile != null) own.settings.AddRange(sharedProfile.settings);
                }
                return own;
            }
            set => own = value;
        }
    }

    public sealed class PostProcessManager
    {
        static PostProcessManager s;
        public static PostProcessManager instance => s ??= new PostProcessManager();
        PostProcessManager() { }

        public PostProcessVolume QuickVolume(int layer, float priority, params PostProcessEffectSettings[] settings)
        {
            var go = new GameObject { name = "Quick Volume", layer = layer, hideFlags = HideFlags.HideAndDontSave };
            var volume = go.AddComponent<PostProcessVolume>();
            volume.priority = priority;
            volume.isGlobal = true;
            var profile = volume.profile;
            foreach (var s in settings) profile.AddSettings(s);
            return volume;
        }
    }
}
