/// <summary>TextureViewer's debugging state for the cel it shows; TextureViewer declares a field of
/// it and reads nothing from it.</summary>
public class CELDebug
{
}
