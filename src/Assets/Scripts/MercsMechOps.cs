/*
 * Runs the mech bay menu: five buttons open the armory, mech factory, customize, repair and weapon
 * group screens, and a sixth leaves to screen 49179. Tick tracks which of the five the pointer is
 * over through lit, moving frame 1 of the pictures from the old button to the new one only when
 * that changes. A click plays a sound and then goes to the matching screen. A MercsChatter built
 * from the Chatter table is ticked every frame and disposed on close, along with the funds
 * display.
 */
using System.Collections.Generic;
using UnityEngine;

// The mech bay: armory, mech factory, customize, repair, and weapon groups.  Pointing at a
// button lights its picture; clicking opens its page.
public sealed class MercsMechOps : MercsScreen
{
    private static readonly MenuButton[] Buttons =
    {
        new MenuButton(13, 7, 238, 97), // Armory
        new MenuButton(13, 98, 238, 191), // Mech factory
        new MenuButton(13, 192, 238, 286), // Customize
        new MenuButton(13, 287, 238, 378), // Repair
        new MenuButton(13, 379, 238, 469), // Weapon groups
        new MenuButton(512, 426, 618, 471), // Exit
    };
    private const int Background = 18;
    /// <summary>
    /// Same order as the first five buttons; 49181 is the mech factory screen.
    /// </summary>
    private static readonly int[] Targets = {49182, 49181, 49199, 49192, 49200};
    private static readonly int[] Chatter =
    {
        105, 106, 107, 108, 109, 110, 111, 112, 113, 114, 96, 97, 98, 117,
        118, 118, 118, 118, 118, 118, 118, 118, 118, 118, 118, 118, 118, 118, 118,
    };

    private int exit;
    private readonly int[] pictures = new int[5];
    /// <summary>
    /// Index of the picture showing frame 1, or -1 for none.
    /// </summary>
    private int lit = -1;
    private ShellSample click, exitSound;
    private readonly List<ShellImage> funds = new List<ShellImage>();
    private MercsChatter chatter;

    private MercsMechOps(ShellMain shell) : base(shell, 49202) {}

    public static void Open(ShellMain shell, int from)
    {
        MercsMechOps screen = new MercsMechOps(shell);
        screen.Background(Background);
        screen.Video("mbay", 352, 113, 8);
        screen.exit = screen.Video("bmexit", 525, 437);
        screen.pictures[0] = screen.Video("bmarms", 19, 11);
        screen.pictures[1] = screen.Video("bmmech", 19, 104);
        screen.pictures[2] = screen.Video("bmcust", 19, 198);
        screen.pictures[3] = screen.Video("bmrepr", 19, 292);
        screen.pictures[4] = screen.Video("bmwgrp", 19, 385);
        MercsFunds.Show(screen, shell, 15, screen.funds);
        screen.Buttons(Buttons, -1, 7);
        screen.click = screen.Sample(52, 50);
        screen.exitSound = screen.Sample(56, 50);
        screen.Sample(57, 10, true, true);
        screen.chatter = new MercsChatter(screen, Chatter);
        screen.Register();
    }

    protected override void Tick(float deltaTime)
    {
        chatter.Tick();

        int hit = Hit();
        // Hits 0 to 4 are the page buttons; Exit and misses give -1, so only those five light up.
        int row = hit >= 0 && hit < 5 ? hit : -1;
        if (row != lit)
        {
            if (lit >= 0) ShellVideo.SetFrame(pictures[lit], 0);
            lit = row;
            if (lit >= 0) ShellVideo.SetFrame(pictures[lit], 1);
        }
        if (!Clicked) return;
        if (row >= 0)
        {
            PlayThenGo(click, Targets[row]);
        }
        else if (hit == 5)
        {
            ShellVideo.SetFrame(exit, 1);
            PlayThenGo(exitSound, 49179);
        }
    }

    protected override void OnClose()
    {
        chatter?.Dispose();
        MercsFunds.Clear(funds);
    }
}
