/*
 * Frames a GameObject with a camera. GetBounds merges the bounds of every renderer under the
 * object. SetCameraFrustrumToBounds then moves the camera back along its forward axis until the
 * object fits the vertical field of view, and sets the near and far planes around the object's
 * corners.
 */
using UnityEngine;

public static class CameraHelper
{
    // This will return the bounds of all renderers combined
    // of the game object including its children
    public static Bounds GetBounds(GameObject go)    
    {
        var renderers = go.GetComponentsInChildren<Renderer>();
        
        if(renderers.Length > 0)
        {
            var bounds = renderers[0].bounds;
            for (int i = 1, ni = renderers.Length; i < ni; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            
            return bounds;
        }
        
        // With no renderers, a 5-unit cube centred on the object's position is used.
        return new Bounds(go.transform.position, new Vector3(5, 5, 5));
    }

    public static void SetCameraFrustrumToBounds(GameObject go, Camera camera) 
    {
        var bounds = GetBounds(go);

        bounds.extents *= 0.5f;

        var center = bounds.center;
        var extents = bounds.extents;


        float d;
        float _minFitDistance = 2f;

        Vector3 size = bounds.max - bounds.min;
        float _maxSize = Mathf.Max(size.x, size.y, size.z);

        // This is the height the view spans one unit ahead: 2·tan(fov/2), with fov turned from
        // degrees to radians. A 60° field of view gives about 1.155.
        float frustumHeightAtUnitDistance = 2f * Mathf.Tan(0.5f * 1f * 0.01745329f * camera.fieldOfView);
        // The largest side of the halved box is fitted twice over, then half of that side is
        // added. A 4-unit side at 60° gives 8 / 1.155 ≈ 6.93, plus 2, for about 8.93.
        d = _minFitDistance * _maxSize / frustumHeightAtUnitDistance;
        d += 0.5f * _maxSize;

        camera.transform.position = bounds.center - d * camera.transform.forward;


        // The corners come from a box twice the size of the original bounds, because the extents
        // were halved earlier.
        bounds.extents *= 4;
        extents = bounds.extents;

        var camPos = camera.transform.position;
        
        Vector3[] corners = new Vector3[] { 
            new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z),
            new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z),
            new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z),
            new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z),
            new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z),
            new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z),
            new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z),
            new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z)
        };


        float[] distances = { 
            Vector3.Distance(corners[0], camPos),
            Vector3.Distance(corners[1], camPos),
            Vector3.Distance(corners[2], camPos),
            Vector3.Distance(corners[3], camPos),
            Vector3.Distance(corners[4], camPos),
            Vector3.Distance(corners[5], camPos),
            Vector3.Distance(corners[6], camPos),
            Vector3.Distance(corners[7], camPos)
        };

        distances = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(distances, x => x));

        var deltaDistance = distances[7] - distances[0];
        // Each plane sits half the spread between the nearest and farthest corners beyond that
        // corner.
        camera.nearClipPlane = distances[0] - deltaDistance * 0.5f;
        camera.farClipPlane = distances[7] + deltaDistance * 0.5f;
    }
}
