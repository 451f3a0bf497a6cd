// Stand-in for UnityEngine.Animations' constraints, written from the game's calls: PositionConstraint,
// RotationConstraint and ConstraintSource. Plain: they keep their sources and settings; the constraint solver is
// not run, so they move nothing.
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    /// <summary>What the two constraints share: their sources, weight and whether they act.</summary>
    public abstract class Constraint : Behaviour
    {
        private readonly List<ConstraintSource> m_Sources = new List<ConstraintSource>();

        public float weight { get; set; } = 1f;
        public bool constraintActive { get; set; }
        public bool locked { get; set; }

        public void SetSources(List<ConstraintSource> sources)
        {
            m_Sources.Clear();
            m_Sources.AddRange(sources);
        }
    }

    public sealed class PositionConstraint : Constraint
    {
        public Vector3 translationAtRest { get; set; }
        public Vector3 translationOffset { get; set; }
    }

    public sealed class RotationConstraint : Constraint
    {
        public Vector3 rotationAtRest { get; set; }
        public Vector3 rotationOffset { get; set; }
    }
}
