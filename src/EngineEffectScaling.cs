using System;
using System.Collections.Generic;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// Keeps a part's engine effects sized with its stretch: stock effects (objects with a
    /// ParticleSystemRenderer) and Waterfall effects (renderers whose shader name holds
    /// "Waterfall"). Each effect's native local scale is recorded once, and the effect is set to
    /// it times the stretch's linear size, with the model's own stretch divided out of an effect
    /// inside the model. Engines create effects when they light, so Update looks for new ones
    /// every EffectRefreshSeconds.
    /// </summary>
    internal sealed class EngineEffectScaling
    {
        private readonly Part part;
        private readonly Part prefab;
        private readonly Transform model;
        private readonly Dictionary<Transform, Vector3> native = new Dictionary<Transform, Vector3>();
        private Vector3 stretch = Vector3.one;
        private float nextRefresh;

        /// <summary>
        /// Effects are looked for anywhere under the part, the model included, since engines and
        /// Waterfall put theirs on the model's transforms.
        /// </summary>
        internal EngineEffectScaling(Part part, Transform model)
        {
            this.part = part;
            this.model = model;
            prefab = part != null && part.partInfo != null ? part.partInfo.partPrefab : null;
        }

        /// <summary>
        /// The prefab's transform at the same path under the part, or null. A part copied in the
        /// editor is copied from the live part, so only the prefab holds the native values.
        /// </summary>
        private Transform PrefabTwin(Transform transform)
        {
            if (prefab == null) return null;
            string path = null;
            for (Transform t = transform; t != part.transform; t = t.parent)
            {
                if (t == null) return null;
                path = path == null ? t.name : t.name + "/" + path;
            }
            return path != null ? prefab.transform.Find(path) : null;
        }

        private static bool IsWaterfall(Renderer renderer)
        {
            Material material = renderer.sharedMaterial;
            return material != null && material.shader != null
                && material.shader.name.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Records the effects not seen before. Those of attached parts are left to their own part.
        /// </summary>
        private void Discover()
        {
            if (part == null) return;
            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer.GetComponentInParent<Part>() != part) continue;
                bool stock = renderer is ParticleSystemRenderer;
                if (!(stock && Settings.ScaleEngineEffects) && !(IsWaterfall(renderer) && Settings.ScaleWaterfallEffects)) continue;
                if (native.ContainsKey(renderer.transform)) continue;
                Transform twin = PrefabTwin(renderer.transform);
                native[renderer.transform] = (twin != null ? twin : renderer.transform).localScale;
            }
        }

        private static float Linear(Vector3 axes)
        {
            return (float)Math.Pow(Math.Max(1e-12, (double)axes.x * axes.y * axes.z), 1.0 / 3.0);
        }

        internal void Apply(Vector3 stretch)
        {
            this.stretch = stretch;
            Discover();
            float linear = Linear(stretch);
            // The model already carries the stretch, so an effect inside it has the model's own
            // stretch divided out.
            Transform prefabModel = PrefabTwin(model);
            Vector3 nativeModel = prefabModel != null ? prefabModel.localScale : Vector3.one;
            Vector3 inside = new Vector3(linear * nativeModel.x / model.localScale.x, linear * nativeModel.y / model.localScale.y, linear * nativeModel.z / model.localScale.z);
            foreach (KeyValuePair<Transform, Vector3> effect in native)
            {
                if (effect.Key == null) continue;
                Vector3 before = effect.Key.localScale;
                effect.Key.localScale = effect.Key.IsChildOf(model) ? Vector3.Scale(effect.Value, inside) : effect.Value * linear;
                ScaleDebug.Change(part, "effects", effect.Key.name + ".localScale", before, effect.Key.localScale);
            }
        }

        internal void Update()
        {
            if (Time.realtimeSinceStartup < nextRefresh) return;
            nextRefresh = Time.realtimeSinceStartup + Settings.EffectRefreshSeconds;
            int known = native.Count;
            Discover();
            if (native.Count != known) Apply(stretch);
        }

        internal void AppendReport(List<ScaledValue> values)
        {
            foreach (KeyValuePair<Transform, Vector3> effect in native)
                if (effect.Key != null)
                    values.Add(new ScaledValue("Engine effects", effect.Key.name + " scale", effect.Value, effect.Key.localScale, "local scale"));
        }
    }
}
