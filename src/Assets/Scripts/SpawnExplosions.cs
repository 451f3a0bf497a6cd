/*
 * Spawns numExplosions randomly chosen prefabs at this object's pose: one in Start, which count
 * starting at 1 accounts for, then at most one per frame once delayBetweenExplosions has built up.
 */
using UnityEngine;

public class SpawnExplosions : MonoBehaviour
{
    public float radius = 10;
    public Transform[] explosions;
    public int numExplosions = 10;
    public float delayBetweenExplosions = 0.1f;
    float time = 0;
    int count = 1;

    private void Start()
    {
        Instantiate(explosions[Mathf.RoundToInt(Random.Range(0, explosions.Length))], this.transform.position, this.transform.rotation);
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        time += deltaTime;
        if (time >= delayBetweenExplosions && count < numExplosions)
        {
            // Subtracting rather than zeroing keeps leftover time; with a delay of 0.1 and a 0.25
            // s frame, 0.15 remains and the next frame spawns again.
            time -= delayBetweenExplosions;
            count += 1;
            Instantiate(explosions[Mathf.RoundToInt(Random.Range(0, explosions.Length))], this.transform.position, this.transform.rotation);
        }
    }
}
