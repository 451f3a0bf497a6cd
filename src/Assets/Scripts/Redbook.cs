using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>The part of WINMM.dll's MCI we have use of: the mission's music track.</summary>
public static class Redbook
{
    [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciSendStringW")]
    private static extern int mciSendString(string command, StringBuilder returned, int returnedLength, IntPtr callback);

    /// <summary>Sends an MCI command string; the answer goes to <paramref name="returned"/>. 0 on success.</summary>
    public static int MCISendString(string command, StringBuilder returned)
    {
        return mciSendString(command, returned, returned.Capacity, IntPtr.Zero);
    }
}
