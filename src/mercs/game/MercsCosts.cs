/// <summary>Salaries and running costs of the mercenary unit.</summary>
public static class MercsCosts
{
    /// <summary>Sum of the aerospace pilots' salaries.</summary>
    public static int AeroSalaries(MercsGame game)
    {
        int due = 0;
        foreach (MercsAeroPilot a in game.AeroPilots) due += a.Salary;
        return due;
    }

    /// <summary>Sum of the pilots' salaries, the player's own pilot excluded.</summary>
    public static int PilotSalaries(MercsGame game)
    {
        int due = 0;
        foreach (MercsPilot p in game.Pilots)
            if (!p.IsPlayer) due += p.Salary;
        return due;
    }

    /// <summary>Total running costs; deducted from the funds when pay is set.</summary>
    public static int Expenses(MercsGame game, bool pay)
    {
        // Upkeep scales every term, including the fixed 1. Only maintenance plus technician cost
        // is per mech. Example: Upkeep 2, costs 10+5, 3 mechs, pilots 100, rest 0 gives
        // 2*(45+1+100)=292.
        int total = game.Upkeep * (AeroSalaries(game) + (game.MaintenanceCost + game.TechnicianCost)
            * game.Mechs.Count + game.BrokerFee + game.GuildDues + game.TravelCost + 1 + PilotSalaries(game));
        // With pay false the same total is only quoted, and funds are untouched.
        if (pay) game.Funds -= total;
        return total;
    }
}
