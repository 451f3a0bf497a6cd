/*
 * When it starts, adds this object's transform and faction to the TargetManager found on the
 * object tagged "IFF Registrar".
 */
using UnityEngine;

public class EntityIFF : MonoBehaviour
{
    public MWImporter.BWD.BWDStar.Star.Faction faction;
    [HideInInspector]
    public TargetManager registrar;
    private void Start()
    {
        // This needs an active object with this tag in the scene, because the lookup returns null
        // otherwise.
        var manager = GameObject.FindGameObjectWithTag("IFF Registrar");

        registrar = manager.GetComponent<TargetManager>();

        TargetManager.Entity self = new TargetManager.Entity()
        {
            faction = faction,
            transform = transform,
        };

        registrar.entities.Add(self);
    }
}
