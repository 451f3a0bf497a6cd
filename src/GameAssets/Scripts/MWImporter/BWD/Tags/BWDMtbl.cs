/*
 * Parses an MTBL mission table: a 38-byte head followed by 151-byte objective records. The head
 * holds the tag header, star id, mission time, and success and fail sounds. Each objective holds
 * an action, eight 4-byte activation records, timing and flag bytes, two sound references, a
 * target BWD and a 64-byte description. Sound ids are 1-based indexes into the SNDS directory
 * listing. Once every objective is read, each one's non-blank activation records are copied into
 * recordList. The table is then registered in MissionData.missionTables and attached to its
 * parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Debug = UnityEngine.Debug;

namespace MWImporter.BWD {
  public class BWDMtbl : BWDNode {
    public enum Actions {
      None                  = 0,
      Annihilate            = 1 << 0,
      Destroy               = 1 << 1,
      Defend                = 1 << 2,
      Recon                 = 1 << 3,
      Begin                 = 1 << 4,
      Return                = 1 << 5,
      Surrender             = 1 << 6,
      End                   = 1 << 7,
      Goto                  = 1 << 8,
      Wait                  = 1 << 9,
      Sleep                 = 1 << 10,
      Shutdown              = 1 << 11,
      Explode               = 1 << 12,
      Leave                 = 1 << 13,
      MsnSucceed            = 1 << 16,
      MsnFail               = 1 << 17,
      ObjShow               = 1 << 18,
      ObjFail               = 1 << 19,
      ObjSucceed            = 1 << 20,
      MsnReset              = 1 << 21,
      ObjReset              = 1 << 22,
      /// <summary>
      /// All sets bits 0 to 19 only, so it does not contain ObjSucceed, MsnReset or ObjReset.
      /// </summary>
      All                   = (1 << 20) - 1,
    }

    /// <summary>
    /// One 4-byte slot of an objective's activation list, with the fourth byte skipped on read; a
    /// Result of 0xFF marks an empty slot and is filtered out of recordList.
    /// </summary>
    public struct ActivationRecord {
      public byte Result;
      public byte ObjectiveNumber; // 255 EMPTY or LAST
      public byte StarId;

      public ActivationRecord(byte result, byte objectiveNumber, byte starId) {
        Result = result;
        ObjectiveNumber = objectiveNumber;
        StarId = starId;
      }
    }

    public class MissionObjective {
      public int condition;
      public int index;

      public int Action;
      public short Type;
      public int RecordOperator;
      public ActivationRecord[] Records;
      public List<ActivationRecord> recordList;


      public float Time;
      public byte Priority;
      public byte Critical;
      public byte MechsPerTarget;
      public byte DoNotDisturb;

      public short SuccessAudioId;
      public string SuccessAudioName;
      public MWSFLFile SuccessAudioReference;

      public short FailAudioId;
      public string FailAudioName;
      public MWSFLFile FailAudioReference;

      public short TargetBwdId;
      public string TargetBwdName;
      public MWBWDFile TargetBwdReference;

      public int TargetNumber;

      public string Description;

      public void Load(BinaryReader br) {
        string[] sfls = MWArchive.Instance.ListDirectory("SNDS");
        string[] bwds = MWArchive.Instance.ListDirectory("BWD");

        Action = br.ReadInt32();

        Type = br.ReadInt16();

        RecordOperator = br.ReadInt32();

        // Always eight slots, blank ones included; blanks are filtered in BWDMtbl.Load after all
        // objectives are read.
        Records = new ActivationRecord[8];
        for(int i = 0; i < 8; i++) {
          byte Result = br.ReadByte();
          byte ObjectiveNumber = br.ReadByte();
          byte StarId = br.ReadByte();
          br.ReadByte(); // Replaced by point when exiting game.

          Records[i] = new ActivationRecord(Result, ObjectiveNumber, StarId);
        }

        int time = br.ReadInt32();
        // -1 means no time limit and becomes positive infinity; any other value is kept unchanged
        // as a float.
        Time = time == -1 ? float.PositiveInfinity : time;

        Priority = br.ReadByte();
        Critical = br.ReadByte();
        MechsPerTarget = br.ReadByte();
        DoNotDisturb = br.ReadByte();

        SuccessAudioId = br.ReadInt16();
        SuccessAudioName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
        try {
          // The id is 1-based, so id 3 loads the third SNDS entry. An id of 0 or less, or above
          // the listing length, throws IndexOutOfRangeException, which is swallowed, and a failed
          // archive load is swallowed too; both leave the reference null.
          SuccessAudioReference = MWArchive.Instance.Load<MWSFLFile>("SNDS/" + sfls[SuccessAudioId - 1]);
        }
        catch(MWArchiveLoadException) {
        }
        catch(IndexOutOfRangeException) {
        }

        FailAudioId = br.ReadInt16();
        FailAudioName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
        try {
          // Same 1-based lookup and silent failure as the success sound.
          FailAudioReference = MWArchive.Instance.Load<MWSFLFile>("SNDS/" + sfls[FailAudioId - 1]);
        }
        catch(MWArchiveLoadException) {
        }
        catch(IndexOutOfRangeException) {
        }

        TargetBwdId = br.ReadInt16();
        TargetBwdName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');

        try {
          string file = "BWD/{0}.BWD";
          // Loaded by name, not id: a name of ABC gives the path BWD/ABC.BWD; if the load fails
          // the reference stays null.
          TargetBwdReference = MWArchive.Instance.Load<MWBWDFile>(string.Format(file, TargetBwdName));
        }
        catch(MWArchiveLoadException) {
        }

        // Read and discarded so the record stays 151 bytes long.
        br.ReadInt16();

        TargetNumber = br.ReadInt16();

        Description = System.Text.Encoding.UTF8.GetString(br.ReadBytes(64)).TrimEnd('\0');
        Description = StringHelper.FilterWhiteSpaces(Description);
      }
    }

    public int StarId;
    public float MissionTime;

    public short SuccessAudioId;
    public string SuccessAudioName;
    public MWSFLFile SuccessAudioReference;

    public short FailAudioId;
    public string FailAudioName;
    public MWSFLFile FailAudioReference;

    public MissionObjective[] Objectives;


    public string bwdFile;
    public string bwdRoot;



    public override void Load(BinaryReader br, BWDNode parent, BWDTree tree) {
      bwdRoot = MissionData.parentBWD;
      base.Load(br, parent, tree);
      bwdFile = tree.FileReference.FullName;



      string[] sfls = MWArchive.Instance.ListDirectory("SNDS");

      StarId = br.ReadInt32();

      int time = br.ReadInt32();
      MissionTime = time == -1 ? float.PositiveInfinity : time;

      SuccessAudioId = br.ReadInt16();
      SuccessAudioName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
      // Unlike the objective loader, the table-level ids are range-checked, so an id of 0 leaves
      // the reference null without any exception.
      if(SuccessAudioId > 0 && SuccessAudioId <= sfls.Length) {
        SuccessAudioReference = MWArchive.Instance.Load<MWSFLFile>("SNDS/" + sfls[SuccessAudioId - 1]);
      }

      FailAudioId = br.ReadInt16();
      FailAudioName = System.Text.Encoding.UTF8.GetString(br.ReadBytes(9)).TrimEnd('\0');
      if(FailAudioId > 0 && FailAudioId <= sfls.Length) {
        FailAudioReference = MWArchive.Instance.Load<MWSFLFile>("SNDS/" + sfls[FailAudioId - 1]);
      }

      List<MissionObjective> objectives = new List<MissionObjective>();

      // Steps by record size from the end of the head: Size 340 gives objectives at offsets 38 and
      // 189, two in all.
      for(int i = 38; i < Size; i += 151) {
        MissionObjective objective = new MissionObjective();
        objective.Load(br);

        objectives.Add(objective);
      }

      this.Objectives = objectives.ToArray();

      // once all mission table records have been loaded
      for(int i = 0; i < this.Objectives.Length; i++) {
        // condition and index are not read from the file; each objective starts with 255 and its
        // position in the table.
        this.Objectives[i].condition = 255; // no conditions;
        this.Objectives[i].index = i;

        this.Objectives[i].recordList = new List<ActivationRecord>();
        // Rewritten after TargetBwdReference was already loaded from the raw name, so a raw ABC is
        // stored here as abc.bwd.
        this.Objectives[i].TargetBwdName = this.Objectives[i].TargetBwdName.ToLower() + ".bwd";

        for(int j = 0; j < this.Objectives[i].Records.Length; j++) {
          // blank records have a magic number, all other values
          // appear legitimate.
          if(this.Objectives[i].Records[j].Result != (byte)0xFF) {
            this.Objectives[i].recordList.Add(this.Objectives[i].Records[j]);
          }
        }
      }

      MissionData.missionTables.Add(MissionData.missionTables.Count, this);
      Parent.Children.Add(this);
    }
  }
}
