// Stand-in for Vectrosity's VectorLine and VectorManager, written from the game's calls (TargetCornerReticleDrawer).
// Plain: a line keeps its points and settings; Draw3D draws nothing.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous, Discrete, Points }

    public class VectorLine
    {
        public VectorLine(string name, List<Vector3> points, float width, LineType lineType = LineType.Discrete)
        {
            this.name = name;
            points3 = points;
            lineWidth = width;
            this.lineType = lineType;
        }

        public string name { get; set; }
        public List<Vector3> points3 { get; set; }
        public float lineWidth { get; set; }
        public LineType lineType { get; set; }
        public Color color { get; set; } = Color.white;
        public int layer { get; set; }

        /// <summary>A continuous line of width 1 through the points, in the colour given.</summary>
        public static VectorLine SetLine3D(Color color, params Vector3[] points)
        {
            var line = new VectorLine("Line3D", new List<Vector3>(points), 1f, LineType.Continuous) { color = color };
            line.Draw3D();
            return line;
        }

        public void Draw3D() { }
    }

    public static class VectorManager
    {
        public static bool useDraw3D { get; set; }
    }
}
