using System;
using UnityEngine;

// Performs targeting of game pieces, game things and navigation points. This
// includes selecting the next/previous targets, searching for specific types
// of targets and providing information about targets.
//
// A navigation point is a place in the map with a position and radius.
//
// A game piece is a mech. It's a "target piece", because it's something that
// can be selected as a target.

public static class Targeting
{
    // Don't pick up targets out of this range.

    private const int MaxRange = 175000;

    public static int InspectResult;        //  1 new, 2 far, 3 old
    public static int InspectShown;         //  1 new, 2 far, 3 old

    // Short names of models and non-changing booleans.

    private static SceneModel World => Combat.World;
    private static bool Titanium => GameEditions.IsTitanium(GameFiles.Edition);

    // Steps through the nav points, game pieces and game things in a direction
    // (p_step), starting from the element after or before the current one,
    // until a target passes the checks in a type target function, or all
    // elements have been tried. The target categories are:
    //
    //  1   nav point
    //  2   game piece (enemy mech)
    //  4   game thing (activatable)

    public static void CycleTarget(MechPilot p_mech, int p_step,
        int p_flags)
    {
        SceneModel model = World;

        if (model == null || p_mech == null) return;

        bool found = false;

        // Clearing this makes pilots need flag bit 10 or 12 on a piece or thing again.
        if (p_mech.IsPilot) p_mech.ReticleTargeting = false;

        // Target.Id keeps the kind in bits 8 to 11 (1 nav, 2 piece, 4 thing), the index in bits 0
        // to 7 and an invalid mark in bit 12, so at most 256 elements of each kind can be
        // targeted.
        int target = p_mech.Target.Id;
        int type = target & (15 << 8);
        int ix = target & 255;

        // A step of 0 or an invalid target restarts at game piece 0, going forward.
        if (p_step == 0 || (target & (1 << 12)) != 0)
        {
            type = 2 << 8;
            ix = 0;
            p_step = 1;
        }
        else ix += p_step;

        // For example, 4 players, 2 navs and 1 thing give 10 tries: each element once, plus one
        // switch at the boundary of each kind.
        int max = model.Players.Count + model.Navs.Count +
            model.GameThings.Count + 3;         // Do a cycle back.

        int optionly = 0;

        while (optionly++ < max && !found)
        {
            int result;

            // Going forward the order is piece, thing, nav, piece; going back it is reversed, and
            // each kind is entered at its last element.
            switch (type)
            {
                case 1 << 8:
                result = TargetNavPoint(p_mech, ix, p_flags);

                if (result == -1)
                {
                    ix = model.GameThings.Count - 1;
                    type = 4 << 8;
                }
                else if (result == -2)
                {
                    ix = 0;
                    type = 2 << 8;
                }
                else if (result == 1) found = true;
                else ix += p_step;

                break;

                case 2 << 8:
                result = TargetGamePiece(p_mech, ix, p_flags);

                if (result == -1)
                {
                    ix = model.Navs.Count - 1;
                    type = 1 << 8;
                }
                else if (result == -2)
                {
                    ix = 0;
                    type = 4 << 8;
                }
                else if (result == 1) found = true;
                else ix += p_step;

                break;

                case 4 << 8:
                result = TargetGameThing(p_mech, ix, p_flags);

                if (result == -1)
                {
                    ix = model.Players.Count - 1;
                    type = 2 << 8;
                }
                else if (result == -2)
                {
                    ix = 0;
                    type = 1 << 8;
                }
                else if (result == 1) found = true;
                else ix += p_step;

                break;

                default:                        // Reset to game piece.
                ix = 0;
                type = 2 << 8;
                break;
            }
        }

        if (found)
        {
            p_mech.Target.Id = type | ix;

            // On Titanium a chosen nav point also becomes the route, stored with the nav kind bit
            // 8.
            if (Titanium && type == 1 << 8) p_mech.Route.Id = ix | (1 << 8);
        }
        else p_mech.Target.Id |= 1 << 12;               // No valid target.

        // This tests the kind the loop stopped on, even when nothing was found; on Titanium the
        // route kind decides instead.
        if ((Titanium ? (p_mech.Route.Id & (1 << 8)) == 0 :
            type != 1 << 8) && p_mech.Autopilot != 0)
                p_mech.Steering["autopilot"] = 1;
    }

    public static void ResetTargeting() =>
        PilotCommands.Issue(PilotCommand.ResetTargeting, 0);

    private static void SetInfo(MechPilot p_mech, Vector3Int p_at)
    {
        int heading, length, distance, pitch;

        GetBearingAndRange(p_at - p_mech.ObjectPosition, out heading, out length,
            out distance, out pitch);

        TargetInfo target = p_mech.Target;

        target.Position = p_at;
        target.Heading = heading;
        target.Range = length;
        target.Distance = distance;
        target.Pitch = pitch;
    }

    // These check a candidate and set the target info structure. They serve as
    // helpers for CycleTarget. -1 is before the first element, -2 past the
    // last one, 1 a valid target.

    public static int TargetNavPoint(MechPilot p_mech, int p_nav, int p_flags)
    {
        SceneModel model = World;

        if (p_nav < 0) return -1;
        if (p_nav >= model.Navs.Count) return -2;
        // Bits 1, 2 and 3 of p_flags exclude nav points. Bit 0, from CycleNavTarget, excludes the
        // other two kinds, which then answer -9 and are stepped over.
        if ((p_flags & ((1 << 1) | (1 << 2) | (1 << 3))) != 0) return -9;

        SceneModel.NavPoint point = model.Navs[p_nav];

        if (point.Used == 0) return -3;             // Not active.
        // Bit 16 of p_flags keeps only elements whose own flag bit 6 is set; game pieces check the
        // same.
        if ((p_flags & (1 << 16)) != 0 && (point.Flags & (1 << 6)) == 0) return -4;

        if ((point.Flags & (1 << 0)) != 0) // Only the owner's target.
        {
            // Owner holds a game piece id, the player index with the piece kind bit 9, so the
            // mech's index is put into that form before comparing.
            if (point.Owner != (p_mech.Player.Index | (1 << 9))) return -6;
        }
        else if ((p_flags & (1 << 8)) != 0) return -6; // Target only own navpoint.

        if (p_mech.Player.Team != point.Team) return -6;

        // A nav point attached to an object follows it, so its position is refreshed before use.
        if (point.Object != null) point.Position = SceneModel.NodeUnits(point.Object);

        SetInfo(p_mech, point.Position);
        if (Titanium) p_mech.Route.CopyPlace(p_mech.Target);

        return 1;
    }

    public static int TargetGamePiece(MechPilot p_mech, int p_index, int p_flags)
    {
        SceneModel model = World;

        if (p_index < 0) return -1;
        if (p_index >= model.Players.Count) return -2;
        // Bits 0, 2 and 4 exclude game pieces.
        if ((p_flags & ((1 << 0) | (1 << 2) | (1 << 4))) != 0) return -9;

        bool pilot = p_mech.IsPilot;
        SceneModel.Player player = model.Players[p_index];

        // These pilot restrictions are lifted while ReticleTargeting is set.
        if ((!p_mech.ReticleTargeting && MechPilot.HiddenShutDown(player)) & pilot)
            return -3;

        if ((player.Flags & ((1 << 1) | (1 << 2))) != 0) return -3;
        if (player.Index == p_mech.Player.Index) return -3; // Just skip yourself.

        if ((p_flags & (1 << 16)) != 0 && (player.Flags & (1 << 6)) == 0) return -4;
        // Bit 17 keeps only pieces on side 0 of the targeting mech and bit 18 only side 1;
        // CycleFriendlyTarget and CycleEnemyTarget pass these.
        if ((p_flags & (1 << 17)) != 0 && Combat.SideOf(p_mech.Player.Index, p_index) != 0) return -9;
        if ((p_flags & (1 << 18)) != 0 && Combat.SideOf(p_mech.Player.Index, p_index) != 1) return -9;

        // Actual targeting options for the pilot.

        if (!p_mech.ReticleTargeting && (player.Flags & ((1 << 10) | (1 << 12))) == 0 && pilot) return -5;
        if ((player.Flags & (1 << 11)) != 0 && pilot) return -5; // Not target pieces.

        MechPilot mech = player.Mech;

        if (mech == null || mech.RootShape == null) return -8;

        Vector3Int meters = mech.ObjectPosition;
        int length, heading, distance, pitch;

        GetBearingAndRange(meters - p_mech.ObjectPosition, out heading, out length,
            out distance, out pitch);

        // Flag bit 12 waives MaxRange, which applies to the 3D Range and only for pilots.
        if (((player.Flags & (1 << 12)) == 0 && length > MaxRange) & pilot) return -7;

        SetInfo(p_mech, meters);

        return 1;
    }

    public static int TargetGameThing(MechPilot p_mech, int p_index, int p_flags)
    {
        SceneModel model = World;

        if (p_index < 0) return -1;
        if (p_index >= model.GameThings.Count) return -2;
        // Bits 0, 1 and 5 exclude game things.
        if ((p_flags & ((1 << 0) | (1 << 1) | (1 << 5))) != 0) return -9;

        bool pilot = p_mech.IsPilot;
        SceneModel.GameThing thing = model.GameThings[p_index];

        if ((thing.Flags & (1 << 2)) != 0) return -3;
        if ((p_flags & (1 << 17)) != 0 && Combat.ThingSideOf(p_mech.Player.Index,
            p_index) != 0) return -9;

        if ((p_flags & (1 << 18)) != 0 && Combat.ThingSideOf(p_mech.Player.Index,
            p_index) != 1) return -9;

        // Actual targeting options for the pilot.

        if (!p_mech.ReticleTargeting && (thing.Flags & ((1 << 10) | (1 << 12))) == 0 && pilot) return -5;
        if ((thing.Flags & (1 << 11)) != 0 && pilot) return -5; // Not target pieces.

        if (model.ThingShape(p_index) == null) return -8;
        if (!model.ThingStanding(p_index, out Vector3Int meters)) return -8;

        int length, heading, distance, pitch;

        GetBearingAndRange(meters - p_mech.ObjectPosition, out heading, out length,
            out distance, out pitch);

        if (((thing.Flags & (1 << 12)) == 0 && length > MaxRange) & pilot) return -7;

        SetInfo(p_mech, meters);

        return 1;
    }

    // Checks that the current target is still valid, handles reaching a
    // navpoint and the inspection of a targeted mech or thing.

    public static bool UpdateTarget(MechPilot p_mech)
    {
        SceneModel model = World;

        if (model == null) return false;

        bool test = true;
        bool local = p_mech.IsLocal;
        int type = p_mech.Target.Id & (15 << 8);
        int index = p_mech.Target.Id & 255;

        // Bit 12 is ignored here, so the kind and index are checked again; an unknown kind leaves
        // test set and marks the target invalid.
        switch (type)
        {
            // Every rejection is negative, so any result of 0 or more counts as valid.
            case 2 << 8: if (TargetGamePiece(p_mech, index, 0) >= 0) test = false; break;
            case 4 << 8: if (TargetGameThing(p_mech, index, 0) >= 0) test = false; break;

            case 1 << 8:
            if (TargetNavPoint(p_mech, index, 0) >= 0)
            {
                test = false;
                SceneModel.NavPoint point = model.Navs[index];

                // The navpoint is reached inside its radius, when not on
                // autopilot. Then the next navpoint is targeted.

                if ((point.Radius > p_mech.Target.Distance &&
                    !(p_mech.Autopilot == 1)) & local)
                {
                    // Bit 5 marks the first arrival, so the sound plays once per nav point;
                    // TeamsReached records each team that arrived.
                    if ((point.Flags & (1 << 5)) == 0)
                    {
                        point.Flags |= 1 << 5;
                        point.TeamsReached |= 1 << p_mech.Player.Team;

                        CockpitSound.PlaySoundEffect(SoundIds.Of(231), 100, 64,
                            5, 80);
                    }

                    CycleNavTarget(p_mech, 1, false);
                }
            }

            break;
        }

        if (test)
        {
            p_mech.Target.Id |= 1 << 12;         // No valid target.
            return false;
        }

        // Inspection of the targeted mech or thing, once per team.

        if (local) InspectResult = 0;

        if (p_mech.Steering.Pressed("inspect_target"))
        {
            // Cleared so that one press inspects once.
            p_mech.Steering["inspect_target"] = 0;

            // One bit per team, so Team must be below 32.
            int bit = 1 << p_mech.Player.Team;

            if (type == 2 << 8)
            {
                MechPilot mech = Combat.MechOf(index);

                // The target stays valid even when there is no mech to inspect.
                if (mech == null) return true;

                if ((mech.InspectedBy & bit) == 0)
                {
                    if ((mech.Radius + 20000) > p_mech.Target.Distance)
                    {
                        if (local) InspectResult = 1;
                        mech.Player.Flags |= 1 << 5;
                        mech.InspectedBy |= bit;
                    }
                    else if (local) InspectResult = 2;
                }
                else if (local) InspectResult = 3;
            }
            else if (type == 4 << 8)
            {
                SceneModel.GameThing thing = model.GameThings[index];

                if ((thing.TeamsReached & bit) == 0)
                {
                    // Radius is compared at a scale of 65536 here: 1310720000 is 20000 << 16, the
                    // same 20000 margin used for mechs, and Distance is shifted by 16 to match.
                    if ((thing.Radius + 1310720000L) >
                        ((long) p_mech.Target.Distance << 16))
                    {
                        if (local) InspectResult = 1;
                        thing.Flags |= 1 << 5;
                        thing.TeamsReached |= bit;
                    }
                    else if (local) InspectResult = 2;
                }
                else if (local) InspectResult = 3;
            }

            // InspectShown keeps the last non-zero result, while InspectResult is cleared on every
            // update of the local mech.
            if (local && InspectResult != 0) InspectShown = InspectResult;
        }

        return true;
    }

    // Targets the mech or game thing under the reticle.

    public static void TargetAtReticle(MechPilot mech)
    {
        if (mech == null) return;

        // Set before the checks so that TargetGamePiece and TargetGameThing apply the relaxed
        // reticle rules.
        mech.ReticleTargeting = true;

        int id = -1;
        bool auto = mech.Autopilot == 1;
        int was = mech.Target.Id;

        CollisionShape aimed = mech.PilotAimedShape;

        if (aimed != null)
        {
            // Kind bit 8 marks a game piece shape and bit 9 a game thing; the ids get the matching
            // kind bits 9 and 10.
            if ((aimed.Kind & (1 << 8)) != 0)
            {
                if (TargetGamePiece(mech, aimed.Owner, 0) >= 0)
                    id = aimed.Owner | (1 << 9);
            }
            else if ((aimed.Kind & (1 << 9)) != 0)
            {
                if (TargetGameThing(mech, aimed.Owner, 0) >= 0)
                    id = aimed.Owner | (1 << 10);
            }

            if (id != -1 && mech.Target.Id != id)
            {
                mech.Target.Id = id;

                if (mech.Autopilot != 0)
                {
                    if (!Titanium || (mech.Route.Id & (1 << 8)) == 0)
                    mech.Steering["autopilot"] = 1;
                }

                // On failure the old id comes back, and autopilot mode 1 is restored with its
                // steering off.
                if (!UpdateTarget(mech))
                {
                    // Should not happen, but better not let the game set it on
                    // an empty or wrong index.

                    mech.Target.Id = was;

                    if (auto)
                    {
                        mech.Steering["autopilot"] = 0;
                        mech.Autopilot = 1;
                    }
                }
            }
        }

        mech.ReticleTargeting = true;
    }

    // Heading, pitch and ranges of a vector, in fixed point.

    public static void GetBearingAndRange(Vector3Int p_d, out int p_heading,
        out int p_length, out int p_distance, out int p_pitch)
    {
        p_heading = Fixed.Heading(p_d.x, p_d.z);
        long angle;
        int cos;
        long l;

        // Dividing the larger of x and z by its matching sine or cosine keeps the divisor away
        // from zero; angle then holds the horizontal length scaled by 65536.
        if (Math.Abs((long) p_d.x) > Math.Abs((long) p_d.z))
        {
            int sin = Fixed.Sin(p_heading);

            angle = (sin != 0L) ? (((long) p_d.x) << 32) / sin : 0L;
        }
        else
        {
            int cosh = Fixed.Cos(p_heading);

            angle = (cosh != 0L) ? (((long) p_d.z) << 32) / cosh : 0L;
        }

        p_pitch = Fixed.Heading(((long) p_d.y) << 16, angle);
        cos = Fixed.Cos(p_pitch);
        l = (cos != 0L) ? Fixed.Div16L(angle, cos) : 0L;

        // Range is the full 3D length and Distance the horizontal one. MaxRange checks use Range,
        // while nav reach and inspection use Distance.
        p_length = (int) (l / 65536);
        p_distance = (int) (angle / 65536);
    }

    public static void CycleNavTarget(MechPilot p_mech,
        int p_step, bool p_ownOnly) => CycleTarget(p_mech, p_step,
            (1 << 0) | (p_ownOnly ? (1 << 8) : 0));

    public static void CycleGameThingTarget(MechPilot p_mech, int p_step) =>
        CycleTarget(p_mech, p_step, 1 << 2);

    public static void CycleGamePieceTarget(MechPilot p_mech, int p_step) =>
        CycleTarget(p_mech, p_step, 1 << 1);

    public static void CycleFriendlyTarget(MechPilot p_mech, int p_step) =>
        CycleTarget(p_mech, p_step, (1 << 17) | (1 << 3));

    public static void CycleEnemyTarget(MechPilot p_mech, int p_step) =>
        CycleTarget(p_mech, p_step, (1 << 18) | (1 << 3));

    // Targets the nearest enemy within the max range.

    public static void TargetNearestEnemy(MechPilot mech)
    {
        if (mech == null) return;

        int first = 0;
        int choice = -1;
        int distance = Int32.MaxValue;
        bool auto = mech.Autopilot == 1;
        int was = mech.Target.Id;

        // Step 0 starts at game piece 0; bits 3 and 18 limit the cycle to enemy pieces.
        CycleEnemyTarget(mech, 0);                      // Current is first.

        // Stops when the cycle comes back to the nearest target so far, so every enemy has been
        // visited once. first is zeroed after a new choice so the loop does not stop on it at
        // once.
        while (choice != first)
        {
            first = mech.Target.Id;

            if ((first & (1 << 12)) != 0) break;        // Invalid.

            int range = mech.Target.Range;

            if (range < distance)
            {
                choice = first;
                distance = range;
                first = 0;
            }

            CycleEnemyTarget(mech, 1);
        }

        // MaxRange applies here even to pieces with flag bit 12.
        if (choice == -1 || distance > MaxRange)
        {
            mech.Target.Id = was;

            if (auto) mech.Steering["autopilot"] = 0;
        }
        else
        {
            mech.Target.Id = choice;

            if (!UpdateTarget(mech))
            {
                // Same, should not happen.

                mech.Target.Id = was;

                if (auto) mech.Steering["autopilot"] = 0;
            }
        }
    }

    // Index of the local mech's targeted game piece or thing, or -1.

    public static int LocalTargetGamePiece()
    {
        MechPilot mech = Combat.LocalMech;

        if (mech == null || (mech.Target.Id & (15 << 8)) != 2 << 8) return -1;

        return mech.Target.Id & 255;
    }

    public static int LocalTargetGameThing()
    {
        MechPilot mech = Combat.LocalMech;

        if (mech == null || (mech.Target.Id & (15 << 8)) != 4 << 8) return -1;

        return mech.Target.Id & 255;
    }
}
