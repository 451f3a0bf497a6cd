// Stand-in for UnityEngine.VFX's VisualEffect, written from the game's calls. Plain: it keeps the exposed
// properties set on it and simulates no particles.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, Vector3> m_Vector3s = new Dictionary<string, Vector3>();

        public void SetVector3(string name, Vector3 v) => m_Vector3s[name] = v;
    }
}
