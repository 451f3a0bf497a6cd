/*
 * Reads a fixed-layout record of group, authority, control, skills, ranges, flags, targeting and
 * four NUL-padded text fields. It copies the placement of the last block transform if one was
 * read, then is registered in MissionData.GPSs and attached to the parent. Each read's width
 * matters because the fields follow one another with no gaps.
 */
using System;
using System.IO;
using UnityEngine;

namespace MWImporter.BWD
{
    public class BWDGPS : BWDNode
    {
        public int unk0;
        public int groupID;
        public BWDGPS.AuthorityTypes authority;
        public BWDGPS.ControlTypes control;
        public int gunnerySkill;
        public int rubberbandRange;
        public int sleepRange;
        public int targetRange;
        public int pilotSkill;
        public int unk1;
        public int unk2;
        public int actionFlags;
        public byte unk3;
        public BWDGPS.TargetingTypes targeting;
        public string chassisName;
        public string configName;
        public string targetText;
        public string contentText;
        public int unk4;
        public Vector3 blkxPos = Vector3.zero;
        public Vector3 blkxRot = Vector3.zero;
        public string bwdFile;

        public override void Load(BinaryReader br, BWDNode parent, BWDTree tree)
        {
            base.Load(br, parent, tree);
            this.bwdFile = tree.FileReference.FullName;
            this.unk0 = br.ReadInt32();
            // groupID and authority are single bytes; control through targetRange are 16-bit
            // values.
            this.groupID = br.ReadByte();
            this.authority = (BWDGPS.AuthorityTypes)br.ReadByte();
            this.control = (BWDGPS.ControlTypes)br.ReadInt16();
            this.gunnerySkill = br.ReadInt16();
            this.rubberbandRange = br.ReadInt16();
            this.sleepRange = br.ReadInt16();
            this.targetRange = br.ReadInt16();
            this.pilotSkill = br.ReadInt16();
            this.unk1 = br.ReadInt32();
            this.unk2 = br.ReadInt16();
            this.actionFlags = br.ReadInt16();
            this.unk3 = br.ReadByte();
            this.targeting = (BWDGPS.TargetingTypes)br.ReadByte();
            // Text fields are fixed width: 9 chars for chassis and config, 21 for the two texts.
            // Trim strips NULs at both ends. ReadChars goes through the reader's encoding, so
            // bytes match chars only for single-byte text.
            this.chassisName = new string(br.ReadChars(9));
            char[] chArray = new char[1] { Convert.ToChar(0) };
            this.chassisName = this.chassisName.Trim(chArray);
            this.configName = new string(br.ReadChars(9));
            this.configName = this.configName.Trim(chArray);
            this.targetText = new string(br.ReadChars(21));
            this.targetText = this.targetText.Trim(chArray);
            this.contentText = new string(br.ReadChars(21));
            this.contentText = this.contentText.Trim(chArray);
            this.unk4 = br.ReadInt16();
            // MissionData.transform keeps the last BWDBlockTransform and BWDEndB does not clear
            // it, so a record after a block still takes that transform's values. When no transform
            // was read, both vectors stay zero.
            if (MissionData.transform != null)
            {
                this.blkxPos = MissionData.transform.Position;
                this.blkxRot = MissionData.transform.Rotation;
            }
            // Keys run from zero in load order.
            MissionData.GPSs.Add(MissionData.GPSs.Count, this);
            parent.Children.Add(this);
        }

        public enum AuthorityTypes : byte
        {
            Follower = 0,
            Leader = 1,
        }

        public enum ControlTypes : short
        {
            Player = 0,
            Remote = 1,
            CPU = 2,
        }

        /// <summary>
        /// Any byte still casts, so values not named here give an unnamed TargetingTypes.
        /// </summary>
        public enum TargetingTypes : byte
        {
            NoTarget = 0,
            none = 4,
            NeverTarget = 12, // 0x0C
            AlwaysTarget = 20, // 0x14
        }
    }
}
