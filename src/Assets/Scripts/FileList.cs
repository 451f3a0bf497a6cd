using UnityEngine;

/// <summary>
/// Both Unity callbacks here are empty.
/// </summary>
public class FileList : MonoBehaviour
	{
	// Use this for initialization
	void Start()
		{
		}
	
	// Update is called once per frame
	void Update()
		{
		}
	}
