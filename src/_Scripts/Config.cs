/*
 * Holds a global edition string that any script can read without an instance.
 */
using UnityEngine;

public static class GameInfo
{
    public static string edition = "3dfx";
}
