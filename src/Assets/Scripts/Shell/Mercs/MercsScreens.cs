/*
 * Maps screen message ids to the static Open methods that build those screens, so
 * MercsShell.Dispatch can open screens it has no case for. The table is filled on the first Open
 * call. Open returns false for an id with no entry, letting the caller fall back.
 */
using System;
using System.Collections.Generic;

public static class MercsScreens
{
    static readonly Dictionary<int, Action<ShellMain, int>> openers = new();
    static bool registered;

    /// <summary>
    /// A later registration for the same id replaces the earlier one; because RegisterAll runs on
    /// the first Open, it overrides any earlier Register call for its ids.
    /// </summary>
    public static void Register(int message, Action<ShellMain, int> open) => openers[message] = open;

    public static bool Open(ShellMain shell, int message, int from)
    {
        EnsureRegistered();
        if (!openers.TryGetValue(message, out var open)) return false;
        // from is passed through so the opened screen knows which screen opened it.
        open(shell, from);
        return true;
    }

    static void EnsureRegistered()
    {
        if (registered) return;
        registered = true;
        RegisterAll();
    }

    static void RegisterAll()
    {
        Register(MercsShell.ContractOffer, MercsRegistration.Open);
        Register(MercsShell.Contracts, MercsContracts.Open);
        Register(MercsShell.News, MercsNews.Open);
        Register(MercsShell.Dropship, MercsDropship.Open);
        Register(MercsShell.DutyRoster, MercsDutyRoster.Open);
        Register(MercsShell.MissionCommand, MercsMissionCommand.Open);
        Register(MercsShell.Dock, MercsDock.Open);
        Register(MercsShell.Debrief, MercsDebrief.Open);
        Register(MercsShell.Salvage, MercsSalvageScreen.Open);
        Register(MercsShell.MechOps, MercsMechOps.Open);
        Register(MercsShell.MechBayHotspot, MercsTeamPhoto.Open);
        Register(MercsShell.Credits, MercsBio.Open);
        Register(MercsShell.ArmsDealer, MercsArmsDealer.Open);
        Register(MercsShell.MechFactory, MercsMechFactory.Open);
        Register(MercsShell.Inventory, MercsInventory.Open);
        Register(MercsShell.Personnel, MercsPersonnel.Open);
        Register(MercsShell.Finances, MercsFinances.Open);
        Register(MercsShell.WeaponGroups, MercsWeaponGroups.Open);
        Register(MercsShell.Repair, MercsRepair.Open);
        Register(MercsShell.SaveLoad, MercsSaveScreen.Open);
        Register(MercsShell.Customize, MercsCustomize.Open);
        Register(MercsShell.NoviceMissions, MercsNoviceMissions.Open);
        Register(MercsShell.InstantAction, MercsInstantAction.Open);
        // The mech lab opener sets MechBayScreen's static flags, including the message to return
        // to, before drawing that screen and registering it directly.
        Register(MercsShell.NoviceMechLab, static (shell, from) => { MechBayScreen.MercsLab = true; MechBayScreen.MercsFrom = MercsShell.Message(from); shell.Register(MechBayScreen.Draw(shell, 0, MercsShell.Message(from))); });
    }
}
