using MWImporter.BWD;
using UnityEngine;

public static class SantaHat
{
    /// <summary>Where the hat goes on the mech, and its size. Local to the torso.</summary>
    public readonly struct Placement
    {
        public readonly Vector3 Position;
        public readonly Vector3 Euler;
        public readonly float Scale;

        public Placement(Vector3 p_position, Vector3 p_euler, float p_scale)
        {
            Position = p_position;
            Euler = p_euler;
            Scale = p_scale;
        }
    }

    /// <summary>
    /// The mech's torso: the object of the blueprint's body part 2. The model's root when the
    /// blueprint or that object isn't found.
    /// </summary>
    public static Transform FindTorso(GameObject p_model, string p_bwdName)
    {
        // The container keys are upper-case, so the name is upper-cased to match.
        if (MissionData.bwdContainer.TryGetValue(p_bwdName.ToUpper(), out MissionData.BWDContainer container))
        {
            foreach (BWDPofo pofo in container.pofo.Values)
            {
                if (pofo.bodyPart != 2)
                {
                    continue;
                }
                // Inactive bones are searched too. The first body-part-2 entry with a matching
                // bone wins.
                foreach (ObjectParams bone in p_model.GetComponentsInChildren<ObjectParams>(true))
                {
                    if (bone.objID == pofo.objNum)
                    {
                        return bone.transform;
                    }
                }
            }
        }
        return p_model.transform;
    }

    /// <summary>A hat under the torso, with the prefab's own materials swapped for HD copies.</summary>
    /// <returns>The hat's transform.</returns>
    public static Transform Attach(GameObject p_prefab, Transform p_torso, Placement p_placement)
    {
        // The prefab keeps its local transform under the torso until Apply overwrites it.
        GameObject hat = Object.Instantiate(p_prefab, p_torso, false);
        hat.name = "Santa Hat";

        foreach (Renderer renderer in hat.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // Each slot gets a new material, keeping the old one's name and texture.
                Material hd = new Material(Shader.Find("HDRP/Lit")) { name = materials[i].name };
                hd.SetTexture("_BaseColorMap", materials[i].mainTexture);
                hd.SetFloat("_Smoothness", 0.15f);
                materials[i] = hd;
            }
            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back.
            renderer.sharedMaterials = materials;
        }

        Apply(hat.transform, p_placement);
        return hat.transform;
    }

    /// <summary>Moves an already placed hat, eg. from the viewer's placement panel.</summary>
    public static void Apply(Transform p_hat, Placement p_placement)
    {
        p_hat.localPosition = p_placement.Position;
        p_hat.localRotation = Quaternion.Euler(p_placement.Euler);
        // The scale is uniform, which is why the panel reads only x.
        p_hat.localScale = Vector3.one * p_placement.Scale;
    }
}
