/*
 * Every frame, this copies the object's world position into the VisualEffect's "position"
 * property. The component is fetched once in Awake.
 */
using UnityEngine;
using UnityEngine.VFX;

public class ImageEnhancementUpdater : MonoBehaviour
{
   private VisualEffect visualEffect;

   private void Awake()
   {
      visualEffect = gameObject.GetComponent<VisualEffect>();
   }
   // Update is called once per frame
   void Update()
   {
      visualEffect.SetVector3("position", transform.position);
   }
}
