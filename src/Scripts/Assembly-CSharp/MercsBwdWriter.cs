using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes the loose BWD files the random mission generator and the instant action stars make in the sim
/// folder: Begin starts a file with the header the star files have (BWD, REV 1.22, DTBL), each call adds one
/// record in the layout its reader takes (INCL, BLKX, BLK, ENDB, NAVP, ORDR, CPGN, CTNT, GPS), and End writes
/// it out.  Records are padded to four bytes.
/// </summary>
public sealed class MercsBwdWriter
{
    /// <summary>The group the next GPS records' mechs fly in.</summary>
    public static int Group;

    private readonly List<byte> data = new List<byte>();
    private int largest;

    /// <summary>Starts a new file.</summary>
    public void Begin()
    {
        data.Clear();
        largest = 0;
        Record("BWD", new byte[4]);
        Record("REV", Encoding.ASCII.GetBytes("1.22"));
        Record("DTBL", new byte[20]);
    }

    /// <summary>Writes the file into the sim folder: 0 when written, 1 when it could not be created.</summary>
    public int End(string file)
    {
        byte[] bytes = data.ToArray();
        BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 4);
        BitConverter.GetBytes(largest).CopyTo(bytes, 8);
        try
        {
            File.WriteAllBytes(GameFiles.SimFile(file), bytes);
            return 0;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("MercsBwdWriter: could not write " + file + ": " + ex.Message);
            return 1;
        }
    }

    /// <summary>Includes another BWD by name: id -1 finds it by name among the PRJ's, -2 loose in the sim folder.</summary>
    public void Include(string name, int id)
    {
        Body body = new Body();
        body.S16(id);
        body.Text(name, name.Length + 1);
        Record("INCL", body.Bytes);
    }

    /// <summary>The transform of the block that follows: scale, rotation angles and position (in cm).</summary>
    public void BlockTransform(int scaleX, int scaleY, int scaleZ, int angleX, int angleY, int angleZ, int x, int y, int z)
    {
        Body body = new Body();
        body.S32(scaleX); body.S32(scaleY); body.S32(scaleZ);
        body.S16(angleX); body.S16(0); body.S16(angleY); body.S16(0); body.S16(angleZ); body.S16(0);
        body.S32(x); body.S32(y); body.S32(z);
        Record("BLKX", body.Bytes);
    }

    public void BlockBegin(int x, int y, int z, int sizeX, int sizeY, int sizeZ)
    {
        Body body = new Body();
        body.S32(x); body.S32(y); body.S32(z);
        body.S32(sizeX); body.S32(sizeY); body.S32(sizeZ);
        Record("BLK", body.Bytes);
    }

    public void BlockEnd()
    {
        Record("ENDB", new byte[0]);
    }

    /// <summary>A nav point at a position (in cm) facing an angle in degrees, with its target text.</summary>
    public void NavPoint(int x, int y, int z, double angle, int targetByGroup, int flags, int key, int group, int radius, int actionFlags, string text)
    {
        Body body = new Body();
        body.S32(x); body.S32(y); body.S32(z);
        body.S16(0);
        body.S16((int)Math.Round(-angle * 65.535));
        body.S16(targetByGroup); body.S16(flags); body.S16(key); body.S16(group); body.S16(radius); body.S16(actionFlags);
        body.Text(text, 20);
        body.S16(0);
        Record("NAVP", body.Bytes);
    }

    /// <summary>Briefing or debriefing text.</summary>
    public void Orders(string text)
    {
        Record("ORDR", Encoding.ASCII.GetBytes(text + "\0"));
    }

    /// <summary>A campaign: the scenario it flies and the employer whose logo the contract shows.  The record is read
    /// as 160 bytes; its size counts the contract text that follows it, contentsSize bytes.</summary>
    public void Campaign(string scenario, string employer, int contentsSize)
    {
        byte[] bytes = new byte[160];
        Encoding.ASCII.GetBytes("CPGN").CopyTo(bytes, 0);
        BitConverter.GetBytes(160 + contentsSize).CopyTo(bytes, 4);
        Encoding.ASCII.GetBytes(Head(scenario, 15)).CopyTo(bytes, 20);
        Encoding.ASCII.GetBytes(Head(employer, 15)).CopyTo(bytes, 144);
        Add(bytes);
    }

    /// <summary>The contract text.</summary>
    public void Contents(string text)
    {
        Record("CTNT", Encoding.ASCII.GetBytes(text + "\0"));
    }

    /// <summary>One mech of a star: flown by the player or the computer, leading it or not, its chassis BWD and variant,
    /// its callsign and pilot, and the five skill values the star files give a difficulty.</summary>
    public void Gps(bool player, string callsign, string pilot, string chassis, bool leader, string variant,
        int gunnery, int rubberband, int sleep, int target, int piloting, int unknown1, int unknown2)
    {
        MWImporter.PrjFile prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : null;
        Body body = new Body();
        body.S16(!MechLab.IsStandard(variant) ? -2 : prj != null ? prj.FindResourceIdByName(6, Head(variant, 8)) : -1);
        body.S16(prj != null ? prj.FindResourceIdByName(14, Head(chassis, 8)) : -1);
        body.U8(Group);
        body.U8(leader ? 1 : 0);
        body.S16(player ? 0 : 2);
        body.S16(gunnery); body.S16(rubberband); body.S16(sleep); body.S16(target); body.S16(piloting);
        body.S32(unknown1);
        body.S16(unknown2);
        body.S16(6);
        body.S16(0x400);
        body.Text(Head(chassis, 8), 9);
        body.Text(Head(variant, 8), 9);
        body.Text(Head(callsign, 20), 21);
        body.Text(Head(pilot, 20), 21);
        body.S16(0);
        Record("GPS", body.Bytes);
    }

    private static string Head(string text, int length)
    {
        text = text ?? "";
        return text.Length <= length ? text : text.Substring(0, length);
    }

    private void Record(string tag, byte[] body)
    {
        int size = (8 + body.Length + 3) & ~3;
        byte[] bytes = new byte[size];
        Encoding.ASCII.GetBytes(tag).CopyTo(bytes, 0);
        BitConverter.GetBytes(size).CopyTo(bytes, 4);
        body.CopyTo(bytes, 8);
        Add(bytes);
    }

    private void Add(byte[] bytes)
    {
        data.AddRange(bytes);
        largest = Math.Max(largest, bytes.Length);
    }

    private sealed class Body
    {
        private readonly List<byte> bytes = new List<byte>();
        public byte[] Bytes { get { return bytes.ToArray(); } }
        public void U8(int value) { bytes.Add((byte)value); }
        public void S16(int value) { bytes.AddRange(BitConverter.GetBytes((short)value)); }
        public void S32(int value) { bytes.AddRange(BitConverter.GetBytes(value)); }
        public void Text(string text, int length)
        {
            byte[] field = new byte[length];
            byte[] ascii = Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(ascii, field, Math.Min(ascii.Length, length - 1));
            bytes.AddRange(field);
        }
    }
}
