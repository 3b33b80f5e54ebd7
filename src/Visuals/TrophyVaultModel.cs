/*
 * Replaces root's visible children with a procedural model and light. Build hides the renderers
 * under the existing children, clones a material from a game prefab or from root, and fills three
 * MeshBuilders with boxes and beams. Each finished mesh becomes a child of a new model object, and
 * a point light is added. Each call adds another model and light.
 */
using UnityEngine;

namespace BrareZa.Visuals;

public static class TrophyVaultModel
{
    public static void Build(GameObject root, ZNetScene scene)
    {
        for (int i = 0; i < root.transform.childCount; i++)
        {
            Transform child = root.transform.GetChild(i);
            if (child.name != "RunicGlow")
            {
                // Inactive objects are included. The child named RunicGlow, the name given to the
                // light below, is skipped.
                Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers) renderer.enabled = false;
            }
        }

        // Material source: cloned from vanilla dark wood (piece_darkwood_arch)
        Material sourceMat = null;
        // If the arch prefab is not found, the chest prefab is tried instead.
        GameObject piece = scene.GetPrefab("piece_darkwood_arch") ?? scene.GetPrefab("piece_chest_blackmetal");
        if (piece != null)
        {
            Renderer renderer = piece.GetComponentInChildren<Renderer>();
            if (renderer != null && renderer.sharedMaterial != null) sourceMat = renderer.sharedMaterial;
        }
        if (sourceMat == null)
        {
            Renderer renderer = root.GetComponentInChildren<Renderer>();
            if (renderer != null && renderer.sharedMaterial != null) sourceMat = renderer.sharedMaterial;
        }
        // The clone lets the color changes below leave the prefab's shared material untouched. The
        // gold and rune materials are cloned from the tinted wood material.
        Material woodMat = sourceMat != null ? new Material(sourceMat) : new Material(Shader.Find("Standard"));
            woodMat.color = new Color(0.18f, 0.14f, 0.10f);
            Material goldMat = new(woodMat) { color = new Color(0.85f, 0.70f, 0.25f) };
            Material emissionMat = new(woodMat) { color = new Color(0.20f, 0.85f, 1f) };
            emissionMat.EnableKeyword("_EMISSION");
            emissionMat.SetColor("_EmissionColor", new Color(0.15f, 0.75f, 1f) * 2.5f);

            GameObject modelRoot = new("TrophyVaultCustomModel");
            modelRoot.transform.SetParent(root.transform, false);
            modelRoot.transform.localPosition = Vector3.zero;

            MeshBuilder wood = new(), gold = new(), runes = new();
            wood.Box(new Vector3(0f, 0.10f, 0f), new Vector3(1.30f, 0.20f, 0.70f));
            wood.Box(new Vector3(0f, 0.80f, 0.25f), new Vector3(1.20f, 1.30f, 0.15f));
            wood.Box(new Vector3(0f, 1.48f, 0.23f), new Vector3(1.30f, 0.12f, 0.22f));
            float[] sideX = [-0.55f, 0.55f];
            foreach (float x in sideX)
            {
                wood.Box(new Vector3(x, 0.8f, 0.15f), new Vector3(0.14f, 1.30f, 0.14f));
                // The gold collars are 0.16 wide against the 0.14 posts, so they stand out around
                // the wood.
                gold.Box(new Vector3(x, 0.8f, 0.15f), new Vector3(0.16f, 0.05f, 0.16f));
                gold.Box(new Vector3(x, 1.4f, 0.15f), new Vector3(0.16f, 0.06f, 0.16f));
            }
            wood.Box(new Vector3(0f, 0.45f, -0.05f), new Vector3(0.90f, 0.55f, 0.45f));
            gold.Box(new Vector3(0f, 0.73f, -0.05f), new Vector3(0.94f, 0.04f, 0.48f));

            // The back panel's front face is at 0.25 − 0.075 = 0.175. Runes 0.01 deep centered at
            // 0.168 span 0.163 to 0.173, just in front of it.
            float off = 0.168f;
            // Four strokes, vertical, horizontal and two diagonals, all cross at (0, 1.10).
            runes.Beam(new Vector3(0f, 0.85f, off), new Vector3(0f, 1.35f, off), 0.025f, 0.01f, Vector3.forward);
            runes.Beam(new Vector3(-0.25f, 1.10f, off), new Vector3(0.25f, 1.10f, off), 0.025f, 0.01f, Vector3.forward);
            runes.Beam(new Vector3(-0.18f, 1.28f, off), new Vector3(0.18f, 0.92f, off), 0.02f, 0.01f, Vector3.forward);
            runes.Beam(new Vector3(-0.18f, 0.92f, off), new Vector3(0.18f, 1.28f, off), 0.02f, 0.01f, Vector3.forward);
            // The table block's front face is at −0.05 − 0.225 = −0.275. Runes centered at −0.28
            // span −0.285 to −0.275 and touch it.
            float tableOff = -0.28f;
            runes.Beam(new Vector3(-0.25f, 0.45f, tableOff), new Vector3(0.25f, 0.45f, tableOff), 0.02f, 0.01f, Vector3.forward);
            runes.Beam(new Vector3(-0.15f, 0.30f, tableOff), new Vector3(0f, 0.55f, tableOff), 0.018f, 0.01f, Vector3.forward);
            runes.Beam(new Vector3(0.15f, 0.30f, tableOff), new Vector3(0f, 0.55f, tableOff), 0.018f, 0.01f, Vector3.forward);

            CreateSubPart(modelRoot, "Wood", wood.Build("TrophyVault_Wood"), woodMat);
            CreateSubPart(modelRoot, "Gold", gold.Build("TrophyVault_Gold"), goldMat);
            CreateSubPart(modelRoot, "Runes", runes.Build("TrophyVault_Runes"), emissionMat);

            GameObject lightObject = new("RunicGlow");
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 3.5f;
            light.color = new Color(0.25f, 0.85f, 1f, 1f);
            light.intensity = 1.8f;
            light.shadows = LightShadows.None;
    }

    /// <summary>
    /// Assigning sharedMesh and sharedMaterial uses the given objects directly, without
    /// per-renderer copies.
    /// </summary>
    private static void CreateSubPart(GameObject parent, string name, Mesh mesh, Material mat)
    {
        GameObject part = new(name);
        part.transform.SetParent(parent.transform, false);
        MeshFilter filter = part.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
    }
}
