/*
 * Runs the Star configuration screen. Draw builds the screen for a campaign: background, button
 * set, looping videos, per-position mech videos and text. Frame is then called each frame to turn
 * mouse input into edits of the shared selected Star. Cycling the formation or adding and removing
 * starmates redraws the three positions and the summary lines, while the change-mech buttons,
 * double-clicks, and the exit and mech lab buttons end the screen. Much of the state is static, so
 * the campaign-specific tables chosen by Draw are what all later lookups use, and Done tears
 * everything down once before posting the resulting message back to the shell.
 */
using System;
using UnityEngine;

public sealed class StarConfigScreen : IShellScreen
{
    /// <summary>
    /// Database item ids for the two sound samples that Draw loads.
    /// </summary>
    private const int StarSoundItem = 101;
    private const int MechLabSoundItem = 102;
    private readonly ShellMain shell;
    private ButtonMenu menu;
    /// <summary>
    /// Summary text lines drawn by DrawStarInfo; each one is destroyed and rebuilt on every redraw.
    /// </summary>
    private static ShellImage formationLine;
    private static ShellImage missionLine;
    private static ShellImage starSizeLine;
    private static ShellImage tonnageLine;
    private static ShellImage starMassLine;
    private bool done;
    /// <summary>
    /// Whether the quick-tips dialog has been shown during this visit; Done resets it, so the tip
    /// appears again each time the screen opens while QuickTips is on.
    /// </summary>
    private static bool starTipShown;
    /// <summary>
    /// Six formations by three positions. Each slot gives the Star.Mechs index drawn there, the
    /// screen point for its mech video, and the label index. The label index picks the slot's text
    /// position, its panel video channel (label + 1) and its change-mech button (label + 6). In
    /// every layout the labels 0, 1, 2 and the mech indexes 0, 1, 2 each appear exactly once.
    /// </summary>
    private static readonly StarConfigScreen.FormationSlot[][] FormationLayouts = new StarConfigScreen.FormationSlot[][]
    {
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 430, 346, 2),
            StarConfigScreen.S(1, 333, 353, 1),
            StarConfigScreen.S(0, 204, 359, 0)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 295, 330, 0),
            StarConfigScreen.S(1, 332, 352, 1),
            StarConfigScreen.S(0, 385, 395, 2)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 245, 341, 0),
            StarConfigScreen.S(0, 343, 355, 1),
            StarConfigScreen.S(1, 418, 363, 2)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 390, 332, 2),
            StarConfigScreen.S(1, 350, 355, 1),
            StarConfigScreen.S(0, 277, 374, 0)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(0, 390, 332, 1),
            StarConfigScreen.S(2, 204, 358, 0),
            StarConfigScreen.S(1, 385, 395, 2)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 295, 330, 0),
            StarConfigScreen.S(1, 430, 346, 2),
            StarConfigScreen.S(0, 288, 376, 1)
        }
    };
    /// <summary>
    /// Same shape as FormationLayouts with different screen points; Draw selects it for campaign 1
    /// only.
    /// </summary>
    private static readonly StarConfigScreen.FormationSlot[][] JadeFalconFormationLayouts = new StarConfigScreen.FormationSlot[][]
    {
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 425, 345, 2),
            StarConfigScreen.S(1, 325, 354, 1),
            StarConfigScreen.S(0, 181, 362, 0)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 297, 329, 0),
            StarConfigScreen.S(1, 325, 354, 1),
            StarConfigScreen.S(0, 377, 408, 2)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 251, 341, 0),
            StarConfigScreen.S(0, 330, 350, 1),
            StarConfigScreen.S(1, 410, 366, 2)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 373, 338, 2),
            StarConfigScreen.S(1, 338, 357, 1),
            StarConfigScreen.S(0, 258, 385, 0)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(0, 373, 338, 1),
            StarConfigScreen.S(2, 181, 362, 0),
            StarConfigScreen.S(1, 377, 408, 2)
        },
        new StarConfigScreen.FormationSlot[]
        {
            StarConfigScreen.S(2, 297, 329, 0),
            StarConfigScreen.S(1, 425, 345, 2),
            StarConfigScreen.S(0, 258, 385, 1)
        }
    };
    /// <summary>
    /// Left and top pixel positions of the three pilot, chassis and tonnage text blocks, indexed by
    /// a slot's Label.
    /// </summary>
    private static readonly int[] StarLabelLefts = new int[]
    {
        81,
        313,
        508,
        0
    };
    private static readonly int[] StarLabelTops = new int[]
    {
        166,
        133,
        189,
        0
    };
    /// <summary>
    /// Label positions used instead of StarLabelLefts and StarLabelTops when the campaign is 1.
    /// </summary>
    private static readonly int[] JadeFalconLabelLefts = new int[]
    {
        47,
        280,
        495,
        0
    };
    private static readonly int[] JadeFalconLabelTops = new int[]
    {
        172,
        127,
        217
    };
    /// <summary>
    /// Background id per campaign, indexed directly by the campaign value in Draw.
    /// </summary>
    private static readonly int[] Backgrounds = new int[]
    {
        15,
        22,
        10
    };
    /// <summary>
    /// Active layout, label positions and mech video name format. Draw overwrites them for the
    /// campaign, and every later lookup reads these rather than the tables above.
    /// </summary>
    private static StarConfigScreen.FormationSlot[][] formationLayout = FormationLayouts;
    private static int[] labelLefts = StarLabelLefts;
    private static int[] labelTops = StarLabelTops;
    private static string starVideoFormat = "awosc{0}";
    /// <summary>
    /// Per position, the three overlay text glyphs: 0 is the pilot, 1 the chassis name, 2 the
    /// tonnage.
    /// </summary>
    private static readonly ShellImage[,] positionGlyphs = new ShellImage[3, 3];
    /// <summary>
    /// Tonnage of each mech, indexed by Star.Mechs index rather than by position; ShowFormationMech
    /// fills it and DrawStarInfo sums it.
    /// </summary>
    private static readonly int[] mechMasses = new int[3];
    /// <summary>
    /// Two button sets, the second used only for campaign 1. A button's index in its set is the hit
    /// value Frame switches on, and 6 to 8 are the change-mech buttons for labels 0 to 2.
    /// </summary>
    private static readonly MenuButton[][] Buttons = new MenuButton[][]
    {
        new MenuButton[]
        {
            new MenuButton(50, 445, 149, 469, 100, 450, "<~EXIT CONFIG"),
            new MenuButton(404, 414, 474, 474, 440, 460, "~MECH LAB"),
            new MenuButton(263, 425, 302, 469, 280, 465, "NEXT FORMATION"),
            new MenuButton(237, 425, 262, 469, 260, 465, "PREV FORMATION"),
            new MenuButton(303, 425, 330, 469, 300, 465, "ADD STARMATE"),
            new MenuButton(200, 425, 236, 469, 240, 465, "DELETE STARMATE"),
            new MenuButton(159, 195, 187, 229, 73, 234, "CHANGE MECH"),
            new MenuButton(391, 162, 419, 196, 305, 201, "CHANGE MECH"),
            new MenuButton(586, 218, 614, 252, 500, 257, "CHANGE MECH")
        },
        new MenuButton[]
        {
            new MenuButton(50, 445, 149, 469, 100, 450, "<~EXIT CONFIG"),
            new MenuButton(404, 414, 474, 474, 440, 460, "~MECH LAB"),
            new MenuButton(263, 425, 302, 469, 280, 465, "NEXT FORMATION"),
            new MenuButton(237, 425, 262, 469, 260, 465, "PREV FORMATION"),
            new MenuButton(303, 425, 330, 469, 300, 465, "ADD STARMATE"),
            new MenuButton(200, 425, 236, 469, 240, 465, "DELETE STARMATE"),
            new MenuButton(125, 201, 153, 235, 39, 240, "CHANGE MECH"),
            new MenuButton(358, 156, 386, 190, 272, 195, "CHANGE MECH"),
            new MenuButton(573, 246, 601, 280, 487, 285, "CHANGE MECH")
        }
    };
    private static ShellSample mechLabSound;
    private static ShellSample starSound;

    /// <summary>
    /// Short factory that keeps the layout tables compact.
    /// </summary>
    private static StarConfigScreen.FormationSlot S(int mech, int left, int top, int label)
    {
        return new StarConfigScreen.FormationSlot(mech, left, top, label);
    }
    private StarConfigScreen(ShellMain shell)
    {
        this.shell = shell;
    }
    /// <summary>
    /// Unity calls this at subsystem registration, so the static fields start from their defaults
    /// in each play session even when domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        starMassLine = null;
        tonnageLine = null;
        starSizeLine = null;
        missionLine = null;
        formationLine = null;
        Array.Clear(positionGlyphs, 0, positionGlyphs.Length);
        Array.Clear(mechMasses, 0, mechMasses.Length);
        starTipShown = false;
        formationLayout = FormationLayouts;
        labelLefts = StarLabelLefts;
        labelTops = StarLabelTops;
        starVideoFormat = "awosc{0}";
        starSound = null;
        mechLabSound = null;
    }
    /// <summary>
    /// Every read goes back to StarState.Selected, so all edits on this screen change that shared
    /// Star object in place.
    /// </summary>
    private static CustomStar Star
    {
        get
        {
            return StarState.Selected;
        }
    }
    /// <summary>
    /// Throws if formation is outside 0..5 or position is outside 0..2.
    /// </summary>
    private static StarConfigScreen.FormationSlot Layout(int formation, int position)
    {
        return formationLayout[formation][position];
    }
    /// <summary>
    /// Builds the screen for campaign 0, 1 or 2; the returned instance is then driven by Frame
    /// until Done runs.
    /// </summary>
    public static StarConfigScreen Draw(ShellMain shell, int campaign)
    {
        StarConfigScreen result = new StarConfigScreen(shell);

        shell.View.LoadBackground(shell.Database, Backgrounds[campaign]);

        // The menu must exist before the per-position loop below, because ShowFormationMech
        // enables and disables its change-mech buttons.
        result.menu = new ButtonMenu(
            shell.BodyFont,
            Buttons[((campaign == 1) ? 1 : 0)],
            9
        );

        // Channels 1 to 3 are the label panels that ShowFormationMech shows or flags per label,
        // and 6 to 9 are the art Frame shows while buttons 2 to 5 are held. Channels from 10 up
        // are left for the mech videos. The last lines of each branch select the tables used from
        // here on.
        if (campaign == 0)
        {
            ShellVideo.Play(0, "awogrid", 140, 310, 74);
            ShellVideo.Play(1, "awostr1", 73, 158, 68);
            ShellVideo.Play(2, "awostr2", 305, 125, 68);
            ShellVideo.Play(3, "awostr3", 500, 181, 68);
            ShellVideo.Play(4, "wwobkg", 219, 429, 2);
            ShellVideo.Play(5, "wwodsgn", 407, 410, 74);
            ShellVideo.Play(6, "wwocn", 290, 433, 100);
            ShellVideo.Play(7, "wwocp", 240, 435, 100);
            ShellVideo.Play(8, "wwovn", 300, 429, 100);
            ShellVideo.Play(9, "wwovp", 220, 432, 100);
            formationLayout = FormationLayouts;
            starVideoFormat = "awosc{0}";
            labelLefts = StarLabelLefts;
            labelTops = StarLabelTops;
        }
        else if (campaign == 1)
        {
            ShellVideo.Play(0, "ajfgrid", 108, 306, 74);
            ShellVideo.Play(1, "ajfstr1", 39, 164, 68);
            ShellVideo.Play(2, "ajfstr2", 272, 119, 68);
            ShellVideo.Play(3, "ajfstr3", 487, 209, 68);
            ShellVideo.Play(4, "wjfbkg", 216, 434, 2);
            ShellVideo.Play(5, "wjfdsgn", 369, 416, 72);
            ShellVideo.Play(6, "wjfcn", 286, 438, 100);
            ShellVideo.Play(7, "wjfcp", 242, 438, 100);
            ShellVideo.Play(8, "wjfvn", 296, 434, 100);
            ShellVideo.Play(9, "wjfvp", 220, 437, 100);
            formationLayout = JadeFalconFormationLayouts;
            starVideoFormat = "ajfsc{0}";
            labelLefts = JadeFalconLabelLefts;
            labelTops = JadeFalconLabelTops;
        }
        else if (campaign == 2)
        {
            ShellVideo.Play(0, "aiagrid", 108, 306, 74);
            ShellVideo.Play(1, "aiastr1", 73, 158, 68);
            ShellVideo.Play(2, "aiastr1", 305, 125, 68);
            ShellVideo.Play(3, "aiastr1", 500, 181, 68);
            ShellVideo.Play(4, "wiabkg2", 219, 414, 4);
            ShellVideo.Play(5, "wiadsgn", 415, 417, 36);
            ShellVideo.Play(6, "wiacn", 265, 430, 36);
            ShellVideo.Play(7, "wiacp", 238, 437, 36);
            ShellVideo.Play(8, "wiavn", 302, 431, 36);
            ShellVideo.Play(9, "wiavp", 223, 437, 36);
            formationLayout = FormationLayouts;
            starVideoFormat = "aiasc{0}";
            labelLefts = StarLabelLefts;
            labelTops = StarLabelTops;
        }

        // Done destroys these glyphs without clearing the array, so the entries are nulled first;
        // otherwise ShowFormationMech would pass objects from an earlier visit to Destroy again.
        for (int position = 0; position < 3; position++)
        {
            positionGlyphs[position, 2] = null;
            positionGlyphs[position, 1] = null;
            positionGlyphs[position, 0] = null;
            ShowFormationMech(Star.Formation, position, result.menu);
        }

        // The summary lines are dropped here rather than destroyed, and DrawStarInfo creates them
        // afresh at the end of Draw.
        starMassLine = null;
        tonnageLine = null;
        starSizeLine = null;
        missionLine = null;
        formationLine = null;
        // Both samples are created on every visit and are disposed and nulled in Done.
        starSound = new ShellSample(
            shell.gameObject,
            shell.Database.GetItem(StarSoundItem),
            "Star"
        );
        (starSound).SetVolume(50);
        mechLabSound = new ShellSample(
            shell.gameObject,
            shell.Database.GetItem(MechLabSoundItem),
            "Mech lab"
        );
        (mechLabSound).SetVolume(50);
        // Runs after the position loop, because the total mass it prints comes from mechMasses,
        // which that loop fills.
        DrawStarInfo(campaign);
        return result;
    }
    /// <summary>
    /// Destroys the glyph's game object if there is one and nulls the passed reference; callers
    /// that pass a local copy of an array slot clear the slot themselves.
    /// </summary>
    private static void Destroy(ref ShellImage glyph)
    {
        if (glyph != null)
        {
            UnityEngine.Object.Destroy(glyph.gameObject);
        }
        glyph = null;
    }
    /// <summary>
    /// Returns the Star.Mechs index whose art lies under (x, y), or -1. The box spans 50 pixels
    /// either side of the slot's Left and 100 pixels up from its Top, so slot (333, 353) covers x
    /// 283..383 and y 253..353. Positions are tested from 2 down to 0, so where boxes overlap the
    /// higher position wins, and mechs with a negative chassis are skipped.
    /// </summary>
    private static int FindMechAt(int x, int y)
    {
        for (int position = 2; position >= 0; position--)
        {
            StarConfigScreen.FormationSlot slot =
                StarConfigScreen.Layout(Star.Formation, position);

            if (
                slot.Left - 50 <= x
                && slot.Left + 50 >= x
                && slot.Top - 100 <= y
                && slot.Top >= y
                && Star.Mechs[slot.Mech].Chassis >= 0)
            {
                return slot.Mech;
            }
        }

        return -1;
    }
    /// <summary>
    /// Cuts text to the longest prefix whose summed character widths stay within width; null gives
    /// null. With 10-pixel characters and width 92, nine characters fit (90 pixels) and the tenth
    /// would reach 100, so nine are kept.
    /// </summary>
    private static string FitText(string text, VfxFont font, int width)
    {
        if (text == null)
        {
            return null;
        }

        int sum = 0;
        int i = 0;
        while (i < text.Length && (sum += font.CharacterWidth(text[i])) <= width)
        {
            i++;
        }

        return text.Substring(0, i);
    }
    /// <summary>
    /// On a click inside a pilot label (100 by 10 pixels from the label's top-left), opens an
    /// in-place editor for that mech's pilot name. Only mechs below Count can be edited, and mech
    /// index 0 only in campaign 2. The old pilot glyph is removed first so it isn't left under the
    /// editor. The callback stores the new name and redraws the glyph, and the loop stops at the
    /// first match.
    /// </summary>
    private void EditPilotName(int x, int y, int campaign)
    {
        for (int position = 0; position < 3; position++)
        {
            StarConfigScreen.FormationSlot slot =
                StarConfigScreen.Layout(Star.Formation, position);

            int mech = slot.Mech;
            if (mech < Star.Count && (mech != 0 || campaign == 2))
            {
                int label = StarConfigScreen.Layout(Star.Formation, position).Label;
                int left = labelLefts[label];
                int top = labelTops[label];

                if (
                    left <= x
                    && left + 100 > x
                    && top <= y
                    && top + 10 > y)
                {
                    // The for-loop variable is one variable shared by every iteration, so the
                    // lambda gets its own copy and keeps writing to this position's slot.
                    int capturedPosition = position;
                    ShellImage old = positionGlyphs[capturedPosition, 0];
                    Destroy(ref old);
                    positionGlyphs[capturedPosition, 0] = null;
                    StarMech starMech = Star.Mechs[mech];

                    ShellTextEdit.Begin(
                        shell,
                        shell.BodyFont,
                        left,
                        top,
                        starMech.Pilot,
                        null,
                        15,
                        100,
                        (int _, string text) =>
                        {
                            starMech.Pilot = text;
                            positionGlyphs[capturedPosition, 0] = ShellText.AddOverlayText(
                                shell.BodyFont,
                                left,
                                top,
                                starMech.Pilot,
                                null
                            );
                        }
                    );
                    break;
                }
            }
        }
    }
    private static void ShowFormationMech(int formation, int position, ButtonMenu menu)
    {
        for (int i = 0; i < 3; i++)
        {
            ShellImage glyph = positionGlyphs[position, i];
            Destroy(ref glyph);
            positionGlyphs[position, i] = null;
        }

        // Label comes from the current Star.Formation and mech from the passed formation; both
        // callers pass Star.Formation, so both values come from the same slot.
        int label = StarConfigScreen.Layout(Star.Formation, position).Label;
        int mech = StarConfigScreen.Layout(formation, position).Mech;

        menu.DisableButton(label + 6);

        if (mech >= Star.Count)
        {
            ShellVideo.SetFlags(position + 10, 1073741824, 1073741824);
            ShellVideo.SetFlags(label + 1, 32, 32);
            return;
        }

        ShellVideo.Show(label + 1);
        menu.EnableButton(label + 6);

        int chassis = Star.Mechs[mech].Chassis;
        if (chassis < 0 || chassis >= StarState.MechChassis.Length)
        {
            return;
        }

        StarState.Chassis chassisInfo = StarState.MechChassis[chassis];
        StarConfigScreen.FormationSlot slot = StarConfigScreen.Layout(Star.Formation, position);

        // Channel 10 plus position puts the three mech videos on channels 10 to 12, clear of the
        // fixed channels 0 to 9 set up in Draw.
        ShellVideo.Play(
            position + 10,
            string.Format(starVideoFormat, chassisInfo.Code),
            slot.Left,
            slot.Top,
            136
        );

        VfxFont font = ShellMain.Instance.BodyFont;
        int baseLeft = labelLefts[label];
        int baseTop = labelTops[label];

        // The trimmed name is written back into the Star, so a name wider than 92 pixels stays
        // shortened after this screen.
        Star.Mechs[mech].Pilot = FitText(Star.Mechs[mech].Pilot, font, 92);

        positionGlyphs[position, 0] = ShellText.AddOverlayText(
            font,
            baseLeft,
            baseTop,
            Star.Mechs[mech].Pilot,
            null
        );

        positionGlyphs[position, 1] = ShellText.AddOverlayText(
            font,
            baseLeft,
            baseTop + 12,
            chassisInfo.Name,
            null
        );

        // Stored by mech index, not position, because DrawStarInfo sums the first Count mech
        // indexes.
        mechMasses[mech] = chassisInfo.Tonnage;

        positionGlyphs[position, 2] = ShellText.AddOverlayText(
            font,
            baseLeft,
            baseTop + 24,
            string.Format("{0}.00 T", chassisInfo.Tonnage),
            null
        );
    }
    /// <summary>
    /// Rebuilds the five summary lines at x 320. Each line is destroyed before it is recreated, so
    /// repeated calls don't stack text.
    /// </summary>
    private static void DrawStarInfo(int campaign)
    {
        ShellMain shell = ShellMain.Instance;

        Destroy(ref formationLine);
        formationLine = ShellText.AddText(
            shell.TitleFont, 320, 4,
            StarState.FormationOptions[Star.Formation].Item1,
            null
        );

        Destroy(ref missionLine);
        // Campaign 2 always shows a fixed mission title; other campaigns look up the current
        // pilot's mission in that campaign's mission list.
        string missionText = (campaign == 2)
            ? "~Mission: Trial of Grievance"
            : ("~Mission: " + PilotRoster.CampaignMissions[campaign][PilotRoster.CurrentPilot.Mission].Title);
        missionLine = ShellText.AddText(
            shell.BodyFont, 320, 35,
            missionText,
            null
        );

        Destroy(ref starSizeLine);
        starSizeLine = ShellText.AddText(
            shell.BodyFont, 320, 50,
            string.Format("~Maximum 'Mechs in current Star: {0}", Star.Size),
            null
        );

        Destroy(ref tonnageLine);
        tonnageLine = ShellText.AddText(
            shell.BodyFont, 320, 65,
            string.Format("~Keshik Defined Maximum Tonnage (KDMT) per 'Mech: {0}.00 T", Star.Tonnage),
            null
        );

        Destroy(ref starMassLine);
        // Sums the first Count entries; for example, masses 35, 50 and 75 with Count 2 give 85.
        int totalMass = 0;
        for (int i = 0; i < Star.Count; i++)
        {
            totalMass += mechMasses[i];
        }

        starMassLine = ShellText.AddText(
            shell.BodyFont, 320, 80,
            string.Format("~Current Total Mass of the Star: {0}.00 T", totalMass),
            null
        );
    }
    /// <summary>
    /// Redraws all three positions and then the summary; it is called after every change to
    /// Formation or Count.
    /// </summary>
    private void ShowFormation(int campaign)
    {
        for (int position = 0; position < 3; position++)
        {
            ShowFormationMech(Star.Formation, position, menu);
        }

        DrawStarInfo(campaign);
    }
    /// <summary>
    /// Per-frame input handler. Flags on channels 5 to 9 are set again at the start of each frame,
    /// and the cases below show a channel only while its button is hovered or held. The menu hit
    /// index selects an action. After that, a left press may start a pilot-name edit and a
    /// double-click on a mech opens the mech bay. Later steps overwrite message, so a double-click
    /// wins, and any message other than ScreenFrame ends the screen.
    /// </summary>
    public void Frame(float deltaTime)
    {
        ShellMouse mouse = shell.Mouse;
        int campaign = shell.SelectedCampaign;
        ShellMessage message = ShellMessage.ScreenFrame;

        // Shown at most once per visit when quick tips are on.
        if (shell.QuickTips && !starTipShown)
        {
            ShellDialog.ShowOk(ShellDialog.StarConfigTips(), null);
            starTipShown = true;
        }

        int hit = menu.HitTest(mouse.X, mouse.Y);

        if (campaign == 2)
        {
            ShellVideo.SetFlags(5, 32, 32);
        }
        else
        {
            ShellVideo.SetFlags(5, 1, 1);
        }

        for (int i = 6; i <= 9; i++)
        {
            ShellVideo.SetFlags(i, 32, 32);
        }
        switch (hit)
        {
            case 0:
                if (mouse.LeftPressed == true)
                {
                    message = ShellMessage.ReadyRoom;
                }
                break;
            case 1:
                // Hovering MECH LAB shows channel 5 in campaign 2; other campaigns call SetFlags
                // with value 0 for the mask set to 1 above.
                if (campaign == 2)
                {
                    ShellVideo.Show(5);
                }
                else
                {
                    ShellVideo.SetFlags(5, 1, 0);
                }

                if (mouse.LeftPressed == true)
                {
                    mechLabSound.Start();
                    // PickStarMech false opens the mech bay without a Star slot to fill, unlike
                    // the change-mech and double-click paths, which set it true.
                    MechBayScreen.PickStarMech = false;
                    message = ShellMessage.MechBay;
                }
                break;
            case 2:
                if (mouse.LeftDown == true)
                {
                    ShellVideo.Show(6);
                }

                if (mouse.LeftPressed == true)
                {
                    starSound.Start();
                    // Formation wraps around the six layouts: next from 5 goes to 0, and previous
                    // from 0 goes to 5.
                    Star.Formation = Star.Formation + 1;
                    if (Star.Formation >= 6)
                    {
                        Star.Formation = 0;
                    }
                    ShowFormation(campaign);
                }
                break;
            case 3:
                if (mouse.LeftDown == true)
                {
                    ShellVideo.Show(7);
                }

                if (mouse.LeftPressed == true)
                {
                    starSound.Start();
                    Star.Formation = Star.Formation - 1;
                    if (Star.Formation < 0)
                    {
                        Star.Formation = 5;
                    }
                    ShowFormation(campaign);
                }
                break;
            case 4:
                if (mouse.LeftDown == true)
                {
                    ShellVideo.Show(8);
                }

                if (mouse.LeftPressed == true)
                {
                    starSound.Start();
                    // Count stays between 1 and Size; a press at either limit still plays the
                    // sound and redraws.
                    if (Star.Count < Star.Size)
                    {
                        Star.Count = Star.Count + 1;
                    }
                    ShowFormation(campaign);
                }
                break;
            case 5:
                if (mouse.LeftDown == true)
                {
                    ShellVideo.Show(9);
                }

                if (mouse.LeftPressed == true)
                {
                    starSound.Start();
                    if (Star.Count > 1)
                    {
                        Star.Count = Star.Count - 1;
                    }
                    ShowFormation(campaign);
                }
                break;
            case 6:
            case 7:
            case 8:
                if (mouse.LeftPressed == true)
                {
                    starSound.Start();

                    // hit - 6 is the label of the pressed button. Each label appears once per
                    // layout, so exactly one position matches, and its mech index becomes
                    // Selected.
                    for (int position = 0; position < 3; position++)
                    {
                        if (
                            StarConfigScreen.Layout(Star.Formation, position).Label
                            == hit - 6)
                        {
                            Star.Selected =
                                StarConfigScreen.Layout(Star.Formation, position).Mech;
                            MechBayScreen.PickStarMech = true;
                            message = ShellMessage.MechBay;
                        }
                    }
                }
                break;
        }

        // Runs on every left press, even one that also hit a button; it only acts when the click
        // lands inside a pilot label.
        if (mouse.LeftPressed)
        {
            EditPilotName(mouse.X, mouse.Y, campaign);
        }

        // FindMechAt returns -1 over empty space, so only a double-click on a drawn mech selects
        // it.
        if (mouse.DoubleClicked && FindMechAt(mouse.X, mouse.Y) is int doubleClickedMech && doubleClickedMech >= 0)
        {
            Star.Selected = doubleClickedMech;
            MechBayScreen.PickStarMech = true;
            message = ShellMessage.MechBay;
        }

        if (message != ShellMessage.ScreenFrame)
        {
            Done(message);
        }
    }
    /// <summary>
    /// Lets the shell end the screen from outside Frame with the given message.
    /// </summary>
    public void Interrupt(ShellMessage message)
    {
        Done(message);
    }
    /// <summary>
    /// Tears the screen down once; any later call returns at the guard. It releases the menu, both
    /// sounds, all videos and the position glyphs, and resets starTipShown. It then unregisters
    /// from the shell and posts the message with StarConfig passed alongside it.
    /// </summary>
    private void Done(ShellMessage message)
    {
        if (done)
        {
            return;
        }

        done = true;
        menu.Dispose();
        mechLabSound?.Dispose();
        starSound?.Dispose();
        starSound = null;
        mechLabSound = null;
        ShellVideo.CloseAll();
        foreach (ShellImage glyph in positionGlyphs)
        {
            if (glyph != null)
            {
                UnityEngine.Object.Destroy(glyph.gameObject);
            }
        }
        shell.View.ClearGlyphs();
        starTipShown = false;
        shell.Unregister(this);
        shell.PostMessage(message, ShellMessage.StarConfig);
    }

    /// <summary>
    /// One position in a formation layout; FormationLayouts describes how each field is used.
    /// </summary>
    private readonly struct FormationSlot
    {
        public readonly int Mech;
        public readonly int Left;
        public readonly int Top;
        public readonly int Label;

        public FormationSlot(int mech, int left, int top, int label)
        {
            Mech = mech;
            Left = left;
            Top = top;
            Label = label;
        }
    }
}
