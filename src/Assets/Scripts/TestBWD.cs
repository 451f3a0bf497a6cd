using UnityEngine;

/// <summary>
/// Start is empty; file is only a serialized field.
/// </summary>
public class TestBWD : MonoBehaviour
	{
	public string file;
	
	// Use this for initialization
	public void Start()
		{
		}
	}
