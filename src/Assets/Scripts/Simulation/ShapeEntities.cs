using Unity.Entities;

/// <summary>
/// The entity world the shapes are rendered from.
/// </summary>
public static class ShapeEntities
{
    /// <summary>The entity manager of the world the shape entities live in.</summary>
    public static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
}
