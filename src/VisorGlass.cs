/*
 * Makes the glass materials under a visor ignore depth, keeping static state so the change can be
 * undone. Apply captures a new visor once, restoring the previous one first, and resyncs the
 * copies on every call. Capture clones each material whose _SurfaceType is at least 1, sets both
 * depth tests to Always, swaps the clones in and moves the renderer to layer 7. Restore puts back
 * the original materials and layers and destroys the clones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FirstPersonView
{
    internal static class VisorGlass
    {
        private static readonly int SurfaceType = Shader.PropertyToID("_SurfaceType");
        private static readonly int ZTestForward = Shader.PropertyToID("_ZTestDepthEqualForOpaque");
        private static readonly int ZTestTransparent = Shader.PropertyToID("_ZTestTransparent");

        private sealed class GlassRenderer
        {
            public Renderer Renderer;
            public Material[] Originals;
            public Material[] Copies;
            public int OriginalLayer;
        }

        /// <summary>
        /// One entry per renderer with at least one replaced material; Copies parallels Originals,
        /// holding null in untouched slots.
        /// </summary>
        private static readonly List<GlassRenderer> Glass = new List<GlassRenderer>();
        private static Transform appliedVisor;

        public static void Apply(Transform visor)
        {
            if (visor == null) return;
            // Repeated calls with the same visor only resync, so renderers added under it later
            // are not captured until Restore or a different visor.
            if (appliedVisor != visor)
            {
                Restore();
                Capture(visor);
                appliedVisor = visor;
            }
            Sync();
        }

        public static void Restore()
        {
            foreach (var glass in Glass)
            {
                if (glass.Renderer != null)
                {
                    // Destroyed renderers are skipped, but their copies are still destroyed.
                    glass.Renderer.sharedMaterials = glass.Originals;
                    glass.Renderer.gameObject.layer = glass.OriginalLayer;
                }
                foreach (var copy in glass.Copies)
                    if (copy != null) UnityEngine.Object.Destroy(copy);
            }
            Glass.Clear();
            appliedVisor = null;
        }

        private static void Capture(Transform visor)
        {
            foreach (var renderer in visor.GetComponentsInChildren<Renderer>(true))
            {
                var originals = renderer.sharedMaterials;
                var shown = (Material[])originals.Clone();
                var copies = new Material[originals.Length];
                var captured = false;
                for (var i = 0; i < originals.Length; i++)
                {
                    var material = originals[i];
                    if (material == null || !material.HasProperty(SurfaceType)) continue;
                    if (material.GetFloat(SurfaceType) < 1f) continue;
                    var copy = new Material(material);
                    copy.name = material.name + " (FPV)";
                    DrawOnTop(copy);
                    copies[i] = copy;
                    shown[i] = copy;
                    captured = true;
                }
                if (!captured) continue;
                Glass.Add(new GlassRenderer { Renderer = renderer, Originals = originals, Copies = copies,
                    OriginalLayer = renderer.gameObject.layer });
                renderer.sharedMaterials = shown;
                // The original layer was recorded above, so Restore can put it back.
                renderer.gameObject.layer = 7;
            }
        }

        private static void Sync()
        {
            foreach (var glass in Glass)
            {
                var renderer = glass.Renderer;
                // Disabled or inactive renderers keep their last synced copies.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                for (var i = 0; i < glass.Copies.Length; i++)
                {
                    var copy = glass.Copies[i];
                    var original = glass.Originals[i];
                    if (copy == null || original == null) continue;
                    // Copying also brings back the original depth-test values, so DrawOnTop must
                    // follow it every time.
                    copy.CopyPropertiesFromMaterial(original);
                    DrawOnTop(copy);
                }
            }
        }

        private static void DrawOnTop(Material material)
        {
            material.SetInt(ZTestForward, (int)CompareFunction.Always);
            material.SetInt(ZTestTransparent, (int)CompareFunction.Always);
        }
    }
}
