using System;

public static class ArrayHelper
{
    /// <summary>A copy of <paramref name="p_array"/> without the element at <paramref name="p_index"/>.</summary>
    public static T[] RemoveAt<T>(T[] p_array, int p_index)
    {
        T[] result = new T[p_array.Length - 1];
        Array.Copy(p_array, 0, result, 0, p_index);
        Array.Copy(p_array, p_index + 1, result, p_index, p_array.Length - p_index - 1);
        return result;
    }
}
