using Unity.Entities;

/// <summary>
/// Marks a shape entity whose faces draw an animated texture: Index is the animation's resource slot in AnimatedTextures.
/// </summary>
public struct FaceAnimation : IComponentData
{
    public int Index;
}
