/*
 * Holds one tracked point: an id that Reset returns to -1, distance, range, an integer position,
 * heading and pitch. CopyPlace copies every field except Id.
 */
using UnityEngine;

public sealed class TargetInfo {
	public int Id = -1;
	public int Distance;
	public int Range;
	public Vector3Int Position;
	public int Heading;
	public int Pitch;

	public void Reset() {
		Id = -1;
		Distance = Range = 0;
		Position = Vector3Int.zero;
		Heading = Pitch = 0;
    }

	/// <summary>
	/// Copy all except ID.
	/// </summary>
	public void CopyPlace(TargetInfo p_info) {
		Distance = p_info.Distance;
		Range = p_info.Range;
		Position = p_info.Position;
		Heading = p_info.Heading;
		Pitch = p_info.Pitch;
    }
}
