using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace MWImporter.BWD {
  /// <summary>
  /// A task an object of the world runs (TSK): its kind at 8, its period at 10, then its text,
  /// "object;parameters", the parameters comma-separated as the kind reads them:
  /// an ambient sound "range,sound,enabled", a path "loop|repeat|once,rotate,path name",
  /// a spin "x,y,z,seconds", a colour spin the palette entries it cycles through.
  /// </summary>
  public class BWDTsk : BWDNode {
    public enum TaskType {
      NONE = 0,
      SPIN = 1,
      PATH = 2,
      REELMOTION = 3,
      AMBIENTSOUND = 4,
      COLORSPIN = 5,
    }

    public TaskType taskType;
    public int cycles;
    public int objectIndex;
    public Dictionary<string, object> taskParameters = new Dictionary<string, object>();

    public string bwdFile;
    public string bwdRoot;

    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      bwdRoot = MissionData.parentBWD;
      base.Load(br, parent, tree);
      bwdFile = tree.FileReference.FullName.ToUpper();

      taskType = (TaskType)br.ReadInt16();
      cycles = br.ReadInt32();
      string text = Encoding.ASCII.GetString(br.ReadBytes((int)Size - 14)).Split('\0')[0];

      int semi = text.IndexOf(';');
      objectIndex = Number(semi < 0 ? text : text.Substring(0, semi));
      string[] values = semi < 0 ? new string[0] : text.Substring(semi + 1).Split(',');

      switch(taskType) {
        case TaskType.AMBIENTSOUND:
          taskParameters["radius"] = (float)Number(Value(values, 0));
          taskParameters["file"] = Value(values, 1).Trim();
          taskParameters["enabled"] = Number(Value(values, 2)) != 0;
          break;
        case TaskType.PATH:
          string mode = Value(values, 0).Trim().ToLower();
          string name = Value(values, 2).Trim();
          taskParameters["loop"] = mode == "loop" ? 0 : mode == "repeat" ? 1 : 2;
          taskParameters["rotate"] = Value(values, 1).Trim();
          taskParameters["name"] = name;
          foreach(BWDPtbl path in MissionData.paths.Values) {
            if(string.Equals(path.pathName, name, System.StringComparison.OrdinalIgnoreCase)) {
              taskParameters["pathTable"] = path;
            }
          }
          break;
        case TaskType.SPIN:
          taskParameters["rotation"] = new Vector3(Float(Value(values, 0)), Float(Value(values, 1)), Float(Value(values, 2)));
          taskParameters["time"] = Float(Value(values, 3));
          break;
        case TaskType.COLORSPIN:
          List<int> colors = new List<int>();
          foreach(string entry in values) {
            if(entry.Trim().Length > 0 && colors.Count < 16) {
              colors.Add(Number(entry));
            }
          }
          taskParameters["colors"] = colors.ToArray();
          break;
      }

      if(!MissionData.bwdContainer.ContainsKey(bwdFile)) {
        MissionData.bwdContainer.Add(bwdFile, new MissionData.BWDContainer());
      }
      MissionData.bwdContainer[bwdFile].tasks.Add(MissionData.bwdContainer[bwdFile].tasks.Count, this);
      MissionData.tasks.Add(MissionData.tasks.Count, this);

      Parent.Children.Add(this);
    }

    static string Value(string[] values, int index) {
      return index < values.Length ? values[index] : "";
    }

    /// <summary>The leading integer of a value, 0 when there is none.</summary>
    static int Number(string text) {
      text = text.Trim();
      int end = text.Length > 0 && (text[0] == '-' || text[0] == '+') ? 1 : 0;
      while(end < text.Length && char.IsDigit(text[end])) {
        end++;
      }
      int value;
      return int.TryParse(text.Substring(0, end), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    static float Float(string text) {
      float value;
      return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }
  }
}
