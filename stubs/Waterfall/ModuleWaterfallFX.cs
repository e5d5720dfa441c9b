// Stand-in for the plume mod's ModuleWaterfallFX: effects built from the module's TEMPLATE nodes (each naming an
// EFFECTTEMPLATE in GameDatabase) and controllers from its CONTROLLER nodes, holding the values set on them.
using System.Collections.Generic;
using UnityEngine;

namespace Waterfall
{
    public class ModuleWaterfallFX : PartModule
    {
        [KSPField] public string moduleID = "";
        protected ConfigNode config;
        readonly List<WaterfallEffect> fx = new List<WaterfallEffect>();
        readonly List<WaterfallController> controllers = new List<WaterfallController>();

        public List<WaterfallEffect> FX => fx;
        public List<WaterfallController> Controllers => controllers;

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            config = node;
            foreach (ConfigNode t in node.GetNodes("TEMPLATE"))
                foreach (ConfigNode et in GameDatabase.Instance.GetConfigNodes("EFFECTTEMPLATE"))
                    if (et.GetValue("templateName") == t.GetValue("templateName"))
                        foreach (ConfigNode e in et.GetNodes("EFFECT")) fx.Add(new WaterfallEffect(e.GetValue("name")));
            foreach (ConfigNode c in node.GetNodes("CONTROLLER")) controllers.Add(new WaterfallController { name = c.GetValue("name") });
        }
    }

    public class WaterfallEffect
    {
        public string name;
        public bool enabled = true;
        public List<Material> effectRendererMaterials = new List<Material>();

        public WaterfallEffect(string name)
        {
            this.name = name;
            effectRendererMaterials.Add(new Material(Shader.Find("Waterfall/Additive")));
        }

        public Vector3 TemplatePositionOffset { get; set; }
        public Vector3 TemplateRotationOffset { get; set; }
        public Vector3 TemplateScaleOffset { get; set; } = Vector3.one;

        /// <summary>
        /// Only stores the offsets; the plume mod's method also moves the effect's models to match.
        /// </summary>
        public void ApplyTemplateOffsets(Vector3 position, Vector3 rotation, Vector3 scale)
        {
            TemplatePositionOffset = position; TemplateRotationOffset = rotation; TemplateScaleOffset = scale;
        }

        public void SetEnabled(bool on) { enabled = on; }
    }

    public class WaterfallController
    {
        public string name;
        bool _overridden;
        float overrideValue { get; set; }
        public float[] values = new float[1];

        public void SetOverride(bool on) { _overridden = on; }
        public void Set(float value) { overrideValue = value; values[0] = value; }
    }
}
