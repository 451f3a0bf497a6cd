using System;
using System.Collections.Generic;
using MWImporter;

/// <summary>The maps listed in <c>NETMECH\NETMECH\NET.PRJ</c>: MISSIONT first, then the entries of MISSIONF not already
/// listed. Names come from the first line of the scenario's briefing.</summary>
public static class NetMaps
{
  public const string NetPrjName = "NET.PRJ";
  private const string NetPrj = @"NETMECH\NETMECH\NET.PRJ";

  public static string NetPrjIn(string folder, GameEdition edition) => GameFiles.LocateIn(folder, edition, NetPrj);

  /// <summary>Whether the PRJ holds the scenario for this map code.</summary>
  public static bool HasScenario(PrjFile prj, string code) => prj != null && !string.IsNullOrEmpty(code) && PrjCache.FindResourceIdByName(prj, PrjTable.Bwd, code + "SCN1") >= 0;

  public static List<Map> Load(PrjFile prj)
  {
    var maps = new List<Map>();
    if (prj == null)
      return maps;

    // MISSIONT goes first, so its entries win. MISSIONF only adds codes not yet listed, tagging
    // names that clash.
    Add(prj, "MISSIONT", maps, tagCollisions: false);
    Add(prj, "MISSIONF", maps, tagCollisions: true);
    return maps;
  }

  /// <param name="tagCollisions">Whether a map named like one already listed gets " (F)" appended.</param>
  private static void Add(PrjFile prj, string list, List<Map> maps, bool tagCollisions)
  {
    string names = Ntxt(prj, list);
    if (names == null)
      return;

    foreach (string line in names.Split('\n'))
    {
      string code = line.Trim();
      // Only the first four characters form the code: "ABCD12" gives "ABCD". Shorter lines are
      // skipped.
      if (code.Length < 4)
        continue;

      code = code.Substring(0, 4);
      if (maps.Exists(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase)))
        continue;

      string briefing = Ntxt(prj, code + "BRIE");
      // The name comes from the briefing's first line, else the NAME text, else the code itself.
      string name = FirstLine(briefing) ?? Ntxt(prj, code + "NAME")?.Trim();
      if (string.IsNullOrEmpty(name))
        name = code;
      if (tagCollisions && maps.Exists(m => m.Name == name))
        name += " (F)";
      maps.Add(new Map { Name = name, Code = code, Briefing = AfterFirstLine(briefing) });
    }
  }

  private static string AfterFirstLine(string text)
  {
    if (text == null)
      return null;

    int newline = text.IndexOf('\n');
    // A briefing with no line break has an empty body, not null.
    return newline >= 0 ? text.Substring(newline + 1) : "";
  }

  /// <summary>The body of a briefing rendered as TMP rich text: &amp;R and &amp;y open a colour, &amp;N and line ends close it,
  /// <c>\n</c> in the text is a line break, &amp;X ends the briefing, paragraph marks and other codes are dropped, and a '&lt;'
  /// cannot start markup.</summary>
  public static string BriefingRichText(string raw)
  {
    if (string.IsNullOrEmpty(raw))
      return "";

    var text = new System.Text.StringBuilder(raw.Length + 64);
    bool open = false;
    // Close appends only while a colour is open, so a new &R or &y ends the previous colour first.
    void Close() { if (open) { text.Append("</color>"); open = false; } }
    void Space() { if (text.Length > 0 && text[text.Length - 1] != ' ' && text[text.Length - 1] != '\n') text.Append(' '); }
    for (int i = 0; i < raw.Length; i++)
    {
      char c = raw[i];
      if (c == '\r' || c == '\0')
        continue;

      // The two-character text "\n" is a line break and "\t" a single space.
      if (c == '\\' && i + 1 < raw.Length && (raw[i + 1] == 'n' || raw[i + 1] == 't'))
      {
        if (raw[++i] == 'n') { Close(); text.Append('\n'); } else Space();
        continue;
      }
      if (c == '&' && i + 1 < raw.Length)
      {
        char code = raw[++i];
        if (code == 'X')
          break;
        if (code == 'D')
        {
          // Paragraph end: the code, up to two runs of blanks and digits, trailing blanks and one line end.
          for (int digits = 0; digits < 2; digits++)
          {
            while (i + 1 < raw.Length && (raw[i + 1] == ' ' || raw[i + 1] == '\t')) i++;
            while (i + 1 < raw.Length && char.IsDigit(raw[i + 1])) i++;
          }
          while (i + 1 < raw.Length && (raw[i + 1] == ' ' || raw[i + 1] == '\t' || raw[i + 1] == '\r')) i++;
          if (i + 1 < raw.Length && raw[i + 1] == '\n')
            i++;
        }
        else if (code == 'R' || code == 'y')
        {
          Close();
          text.Append("<color=").Append(code == 'R' ? LabelColor : ValueColor).Append('>');
          open = true;
          continue;
        }
        else if (code == 'N')
        {
          Close();
          continue;
        }
        else if (char.IsDigit(code))
          Space();
        continue;
      }
      if (c == '\n') { Close(); text.Append('\n'); continue; }
      if (c == '\t') { Space(); continue; }
      // Wrapping '<' in noparse keeps briefing text from opening a TMP tag.
      if (c == '<') { text.Append("<noparse><</noparse>"); continue; }
      text.Append(c);
    }
    Close();
    return text.ToString().Trim();
  }

  private static readonly string LabelColor = "#E8A060";
  private static readonly string ValueColor = "#F0E080";

  /// <summary>The first line, minus in-line codes such as '&amp;R' and '&amp;G'; null if nothing is left.</summary>
  private static string FirstLine(string briefing)
  {
    if (briefing == null)
      return null;

    int end = briefing.IndexOfAny(new[] { '\n', '\r' });
    // Two-character codes are removed before trimming: "&RTitle" gives "Title".
    string line = System.Text.RegularExpressions.Regex.Replace(end < 0 ? briefing : briefing.Substring(0, end), "&[A-Za-z0-9]", "").Trim();
    return line.Length > 0 ? line : null;
  }

  private static string Ntxt(PrjFile prj, string name)
  {
    int index = prj.FindResourceIdByName(PrjTable.Ntxt, name);
    if (index < 0)
      return null;

    byte[] bytes = prj.ReadPrjResource("NTXT", index);
    if (bytes == null)
      return null;

    // The text is read as ASCII with trailing NUL padding removed, then cut at &X.
    string text = System.Text.Encoding.ASCII.GetString(bytes).TrimEnd('\0');
    int end = text.IndexOf("&X");
    return end >= 0 ? text.Substring(0, end) : text;
  }

  public sealed class Map
  {
    public string Name;
    public string Code;
    public string Briefing;
    public string Mission => Code + "SCN1";
  }
}
