using UnityEngine;

/// The in-mission system switches of the Systems Status menu: light
/// amplification (the infrared view), image enhancement (the wireframe view),
/// the HUD and auto eject, by their menu slots. They last one mission.
public static class SystemSettings
{
    /// Menu slots.
    public const int SlotHud = 19;
    public const int SlotAutoEject = 60;
    public const int SlotLightAmplification = 166;
    public const int SlotImageEnhancement = 167;

    /// Wireframe colours: enemy mechs, friendly mechs, everything else.
    private const int EnemyColor = 12;
    private const int FriendColor = 10;
    private const int ThingColor = 15;

    private static readonly int EnhancedTonemapId = Shader.PropertyToID("_EnhancedTonemap");

    /// The light-amplification view is on.
    public static bool InfraredOn { get; private set; }

    /// The image-enhancement view: 0 off, 1 filled faces with their
    /// outlines, 2 outlines only.
    public static int Wireframe { get; private set; }

    public static bool EnhancedVisionOn => Wireframe != 0;

    /// The HUD is drawn.
    public static bool HudOn { get; private set; } = true;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => Reset(false);

    /// A new mission (or its end): the views go back to normal and the HUD
    /// shows; with p_keepViews the vision modes stay as they are.
    public static void Reset(bool p_keepViews)
    {
        HudOn = true;
        if (p_keepViews)
            return;
        SetInfrared(false);
        SetWireframe(0);
    }

    /// A menu slot's value, 0 or 1.
    public static int Get(int p_slot)
    {
        switch (p_slot)
        {
            case SlotHud: return HudOn ? 1 : 0;
            case SlotAutoEject: return Combat.AutoEject ? 1 : 0;
            case SlotLightAmplification: return InfraredOn ? 1 : 0;
            case SlotImageEnhancement: return Wireframe != 0 ? 1 : 0;
            default: return 0;
        }
    }

    public static void Set(int p_slot, int p_value)
    {
        switch (p_slot)
        {
            case SlotHud: HudOn = p_value != 0; break;
            case SlotAutoEject: PilotCommands.SetAutoEject(p_value != 0); break;
            case SlotLightAmplification: SetInfrared(p_value != 0); break;
            case SlotImageEnhancement: SetWireframe(p_value); break;
        }
    }

    public static void SetInfrared(bool p_on)
    {
        InfraredOn = p_on;
    }

    /// Switches the wireframe view; turning it on takes every collision
    /// shape there is into EnhancedVision's list, turning it off empties it.
    public static void SetWireframe(int p_mode)
    {
        Wireframe = p_mode;
        EnhancedVision.Shapes.Clear();
        if (p_mode == 0)
            return;
        foreach (CollisionShape shape in ShapeCollision.AllShapes)
            EnhancedVision.Shapes.Add(new EnhancedVision.Entry { Shape = shape, Sources = ShapeRenderers(shape.Mesh) });
    }

    /// Under SDR output the enhanced views tonemap themselves.
    public static void EnhancedTonemap(bool p_on)
    {
        Shader.SetGlobalFloat(EnhancedTonemapId, p_on ? 1f : 0f);
    }

    /// The renderers that show a shape's mesh: the wireframe follows them.
    public static Renderer[] ShapeRenderers(Transform p_mesh)
    {
        return p_mesh != null ? p_mesh.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
    }

    /// A mech's body by its side to the local player, anything else in the
    /// thing colour.
    public static int WireframeColor(CollisionShape p_shape)
    {
        if ((p_shape.Kind & CollisionShape.KindBit256) == 0 || p_shape.Owner < 0)
            return ThingColor;
        return Combat.SideOf(Combat.LocalPlayerId, p_shape.Owner) == 1 ? EnemyColor : FriendColor;
    }
}
