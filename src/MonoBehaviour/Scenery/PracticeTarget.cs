using UnityEngine;

public class PracticeTarget : MonoBehaviour
{
    [SerializeField]
    private float bobHeight = 8;
    [SerializeField]
    private float bobSpeed = 1;
    [SerializeField]
    private float spinSpeed = 90;
    private Vector3 pos;
    private float time;
    // Start is called before the first frame update
    void Start()
    {
        pos = transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        float delta = Time.deltaTime;
        time += delta * bobSpeed;
        // Cos starts at 1, so the target begins bobHeight above its start and swings to bobHeight
        // below. A bobSpeed of 1 gives one cycle about every 6.28 s.
        transform.position = pos + new Vector3(0, Mathf.Cos(time) * bobHeight, 0);
        // spinSpeed is in degrees per second.
        transform.Rotate(new Vector3(0f, delta * spinSpeed, 0f));
    }
}
