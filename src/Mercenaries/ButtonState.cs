// The frame a button's picture shows: 0 at rest, 1 lit while pressed.
public enum ButtonState
{
    None = 0,
    Lit = 1,
}
