/*
 * Pane holds an integer rectangle whose corner bounds are inclusive, so its width and height count
 * both edge cells.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public struct Pane
{
	public int X0, Y0, X1, Y1;

	public Pane(int p_x0, int p_y0, int p_x1, int p_y1)
	{
		X0 = p_x0; Y0 = p_y0; X1 = p_x1; Y1 = p_y1;
	}

	public int Width
	{
		// Inclusive bounds: X0=2, X1=5 gives a width of 4.
		get { return X1 - X0 + 1; }
	}

	public int Height
	{
		get { return Y1 - Y0 + 1; }
	}

	public override string ToString()
	{
		return $"({X0},{Y0})-({X1},{Y1})";
	}
}
