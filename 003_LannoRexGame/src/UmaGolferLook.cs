/*
 * Tunes every skinned renderer under a body, inactive children included, for skinning quality,
 * motion vectors, shadows and probe blending, then writes per-slot property-block overrides whose
 * values depend on whether the slot's shader name marks it as hair, fabric or skin. After all
 * renderers are handled it calls CharacterLight.On and then UmaFace.On on the same body. A null
 * body does nothing.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Sets up the skinned renderers of the playable body and tunes the UMA skin,
    /// hair and fabric materials through per-material property blocks.
    /// </summary>
    public static class UmaGolferLook
    {
        public static void Apply(GameObject body)
        {
            if (body == null) return;
            // One block is reused for every slot, so it is cleared before each read to keep values
            // from leaking between slots.
            var block = new MaterialPropertyBlock();
            foreach (SkinnedMeshRenderer renderer in
                body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderer.quality = SkinQuality.Auto;
                // Skinned bounds can lag behind large swing motion, so the renderer keeps updating
                // while off screen rather than being culled on stale bounds.
                renderer.updateWhenOffscreen = true;
                renderer.skinnedMotionVectors = true;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                // The loop index doubles as the submesh index for GetPropertyBlock and
                // SetPropertyBlock, so slot i's override only reaches material i.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || material.shader == null) continue;
                    // Shader names are matched as case-insensitive substrings, so any shader whose
                    // name contains these markers is affected.
                    bool skin = material.shader.name.IndexOf(
                        "SkinShader", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    bool fabric = material.shader.name.IndexOf(
                        "UMA3_Lit(Specular)", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    bool hair = material.shader.name.IndexOf(
                        "HairShader", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // Slots with any other shader keep their material values and get no block
                    // written.
                    if (!skin && !fabric && !hair) continue;
                    // Reading the existing block first keeps overrides other code set on this slot
                    // and only replaces the keys below.
                    block.Clear();
                    renderer.GetPropertyBlock(block, i);
                    // Hair is tested first and fabric next, so a shader name that matches several
                    // markers gets the first matching branch; skin values apply only when neither
                    // matched.
                    if (hair)
                    {
                        if (material.HasProperty("_Smoothness"))
                            block.SetFloat("_Smoothness", 0.05f);
                        if (material.HasProperty("_SpecularMultiplier"))
                            block.SetFloat("_SpecularMultiplier", 0.06f);
                        renderer.SetPropertyBlock(block, i);
                        continue;
                    }
                    if (fabric)
                    {
                        if (material.HasProperty("_Smoothness"))
                            block.SetFloat("_Smoothness", 0.12f);
                        if (material.HasProperty("_SpecColor"))
                            block.SetColor("_SpecColor", new Color(0.10f, 0.10f, 0.10f, 1f));
                        if (material.HasProperty("_BumpScale"))
                            block.SetFloat("_BumpScale", 0.35f);
                        renderer.SetPropertyBlock(block, i);
                        continue;
                    }
                    // Skin path: glossiness remap, subsurface blend and detail gloss are lowered.
                    if (material.HasProperty("_Smoothness_Remap"))
                        block.SetVector("_Smoothness_Remap", new Vector4(0.08f, 0.42f, 0f, 0f));
                    if (material.HasProperty("_SSSBlend"))
                        block.SetFloat("_SSSBlend", 0.16f);
                    if (material.HasProperty("_Detail_Gloss_Scale"))
                        block.SetFloat("_Detail_Gloss_Scale", 0.35f);
                    renderer.SetPropertyBlock(block, i);
                }
            }
            // Called only after every renderer and slot has been processed.
            CharacterLight.On(body);
            UmaFace.On(body);
        }
    }
}
