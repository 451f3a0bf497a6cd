namespace MWImporter
{
    /// <summary>A WTB shape in the card layout: vertex normals, and faces that carry their own colour.</summary>
    public class MW3DFXMesh : MWDOSMesh
    {
        protected override bool CardLayout { get { return true; } }
    }
}
