using UnityEngine;

/// <summary>
/// The mission's loading screen: the barrier named on the command line, with its button, up while the
/// world loads. It counts as shown once a frame has passed with it up; the loading steps report their
/// stage to it, and the scene stops it when the mission starts.
/// </summary>
public sealed class SupAnim : MonoBehaviour
{
    public string Barrier { get; private set; }
    public string Button { get; private set; }
    public string Status { get; private set; }
    public bool Shown { get; private set; }

    private bool keep;

    /// <summary>Puts up the loading screen; p_keep keeps it through a scene change.</summary>
    public static SupAnim Begin(string p_barrier, string p_button, bool p_keep)
    {
        SupAnim screen = new GameObject("SupAnim").AddComponent<SupAnim>();
        screen.Barrier = p_barrier;
        screen.Button = p_button;
        screen.keep = p_keep;
        if (p_keep)
        {
            DontDestroyOnLoad(screen.gameObject);
        }
        return screen;
    }

    private void Update()
    {
        Shown = true;
    }

    public void SetStatus(string p_text)
    {
        Status = p_text;
    }

    public void Stop()
    {
        Destroy(gameObject);
    }
}
