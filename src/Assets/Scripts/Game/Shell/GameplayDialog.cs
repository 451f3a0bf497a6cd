// The gameplay dialog: a check for each of the game's switches (GameplayOptions).
// OK sets and saves them, Cancel leaves them as they were.
public static class GameplayDialog
{
    private const int IdOk = 1;
    private const int IdCancel = 2;
    private const int MoonBunny = 100, WeaponGroups = 101, PhysicsHits = 102, Determinism = 103, Movies = 104;

    public static void Open()
    {
        ShellDialog.Template template = new ShellDialog.Template
        {
            caption = "GAMEPLAY", x = 103f, y = 60f, width = 220f, height = 112f
        };
        template.Check(MoonBunny, "&Moon Bunny edition", 10f, 8f, 200f, 12f)
            .Tip("The Moon Bunny edition's rules: the mech lab offers the SLDF field damper.")
            .Check(WeaponGroups, "Auto &weapon groups", 10f, 23f, 200f, 12f)
            .Tip("Your weapons start grouped by family when none is grouped.")
            .Check(PhysicsHits, "&Physics hit detection", 10f, 38f, 200f, 12f)
            .Tip("Shots test their hits through the physics scene.")
            .Check(Determinism, "&Verify determinism", 10f, 53f, 200f, 12f)
            .Tip("Each mission is replayed twice at its end to check that it comes out the same.")
            .Check(Movies, "&Record movies", 10f, 68f, 200f, 12f)
            .Tip("Each mission is kept as a movie under GameRecordings.")
            .Button(IdOk, "OK", 52f, 92f, 50f, 14f, true)
            .Button(IdCancel, "&Cancel", 118f, 92f, 50f, 14f);

        ShellDialog.Open(template,
            d =>
            {
                d.SetChecked(MoonBunny, GameplayOptions.MoonBunnyEdition);
                d.SetChecked(WeaponGroups, GameplayOptions.AutoWeaponGroups);
                d.SetChecked(PhysicsHits, GameplayOptions.UnityPhysicsHitDetection);
                d.SetChecked(Determinism, GameplayOptions.VerifyDeterminism);
                d.SetChecked(Movies, GameplayOptions.RecordMovies);
            },
            (d, id) =>
            {
                if (id == IdOk)
                {
                    GameplayOptions.MoonBunnyEdition = d.IsChecked(MoonBunny);
                    GameplayOptions.AutoWeaponGroups = d.IsChecked(WeaponGroups);
                    GameplayOptions.UnityPhysicsHitDetection = d.IsChecked(PhysicsHits);
                    GameplayOptions.VerifyDeterminism = d.IsChecked(Determinism);
                    GameplayOptions.RecordMovies = d.IsChecked(Movies);
                    GameplayOptions.Save();
                    d.End(0);
                }
                else if (id == IdCancel)
                {
                    d.End(1);
                }
                return true;
            },
            null);
    }
}
