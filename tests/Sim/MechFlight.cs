using Tests.Fixtures;

namespace Tests.Sim
{
    /// <summary>
    /// A mission flown from the Player's World scene: a game folder with the fixture mission, the simulation's
    /// command line naming it (as a command-line start passes it), frames run until the local mech has powered up.
    /// A MEK written to the MEK folder stands in for the archive's Timber Wolf; mw2dif.cfg gives the rules.
    /// </summary>
    internal sealed class MechFlight : IDisposable
    {
        public readonly GameFolder Folder;
        public readonly Player.Player Player;

        public MechFlight(PrjWriter p_archive = null, byte[] p_mek = null, byte[] p_difficulty = null, bool p_powerUp = true)
        {
            Folder = new GameFolder(p_archive ?? MissionWriter.Archive());
            // Written once the Player has booted: where they go follows the game and edition the boot starts on.
            Player = AiJobTests.Boot(new[] { MissionWriter.Mission }, () =>
            {
                Player.Player booted = global::Player.Player.Parse(new[] { "--scene", "World" });
                booted.Boot();
                if (p_mek != null)
                {
                    Directory.CreateDirectory(GameFiles.MekFolder);
                    File.WriteAllBytes(Path.Combine(GameFiles.MekFolder, "TBR00STD.MEK"), p_mek);
                }
                if (p_difficulty != null)
                {
                    File.WriteAllBytes(GameFiles.SimFile("mw2dif.cfg"), p_difficulty);
                }
                booted.Frame();
                return booted;
            });
            Tests.Shell.ShellStartTests.RunUntil(Player, () => Combat.LocalMech != null && !SimLoop.Loading);
            Until(() => Combat.LocalMech != null && !SimLoop.Loading, 0);
            if (p_powerUp)
            {
                Until(() => Mech.PowerState == 2, 1200);
            }
        }

        public MechPilot Mech => Combat.LocalMech;

        /// <summary>mw2dif.cfg: unlimited ammo, invulnerable, splash damage, collision damage, heat tracking, enemy skill.</summary>
        public static byte[] Difficulty(bool p_invulnerable = false, bool p_collisionDamage = true, bool p_heat = true) =>
            new byte[] { 0, (byte)(p_invulnerable ? 1 : 0), 1, (byte)(p_collisionDamage ? 1 : 0), (byte)(p_heat ? 1 : 0), 0 };

        /// <summary>A 75-ton MEK in the classic layout: walking speed, jump jets and heat sinks, a MASC slot when asked,
        /// no weapons.</summary>
        public static byte[] Mek(int p_speed, int p_jets, int p_sinks, bool p_masc = false) =>
            GameData.Mek(new[] { 75, p_speed, p_jets, p_sinks },
                Enumerable.Range(0, 8).Select(i => (20, 10, 10, i == 1 && p_masc ? new[] { 5000 } : new int[0], 0)).ToArray(),
                new (int, int)[0], new (int, int)[0], "Test");

        /// <summary>Input lines for the next frame, then that many frames.</summary>
        public void Frames(int p_count, params string[] p_lines)
        {
            foreach (string line in p_lines)
            {
                Player.Apply(line);
            }
            for (int i = 0; i < p_count; i++)
            {
                Player.Frame();
            }
        }

        /// <summary>Runs frames until the simulation has stepped p_steps times more.</summary>
        public void Steps(int p_steps, params string[] p_lines)
        {
            int until = SimClock.Current + p_steps * 18;
            Frames(0, p_lines);
            Until(() => SimClock.Current >= until, p_steps * 8 + 20);
        }

        public void Until(Func<bool> p_done, int p_frames)
        {
            for (int i = 0; i < p_frames && !p_done(); i++)
            {
                Player.Frame();
            }
            if (!p_done())
            {
                throw new TimeoutException("not reached in " + p_frames + " frames: clock " + SimClock.Current + ", power "
                    + Mech?.PowerState + ", time scale " + UnityEngine.Time.timeScale + ", menus " + SimMenus.Paused + ", console "
                    + DevConsole.Open + ", lockstep " + Lockstep.Current + ", match " + NetMatch.Active + ", flags " + Mech?.Flags + "/" + Mech?.PlayerFlags + ", heat " + Mech?.Heat + ", mechs " + Combat.Mechs.Count + ", local " + Combat.LocalPlayerId);
            }
        }

        public void Dispose() => Folder.Dispose();
    }
}
