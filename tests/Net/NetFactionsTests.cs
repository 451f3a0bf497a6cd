using Tests.Fixtures;
using UnityEngine;
using Xunit;

namespace Tests.Net
{
    /// <summary>Faction emblems downloaded from the emblem server the setting names (a folder of PNGs on this machine)
    /// into the cache under the persistent folder.</summary>
    public class NetFactionsTests
    {
        /// <summary>A folder of emblems of <paramref name="width"/> x 1 pixels, named in the NetMek.Emblems setting.</summary>
        internal static string EmblemServer(GameFolder folder, params (string emblem, int width)[] emblems)
        {
            string server = Directory.CreateDirectory(Path.Combine(folder.Root, "emblems")).FullName;
            foreach ((string emblem, int width) in emblems)
            {
                var texture = new Texture2D(width, 1);
                texture.SetPixels32(Enumerable.Repeat(new Color32(0, 160, 0, 255), width).ToArray());
                File.WriteAllBytes(Path.Combine(server, emblem + ".png"), ImageConversion.EncodeToPNG(texture));
            }
            PlayerPrefs.SetString("NetMek.Emblems", new Uri(server).AbsoluteUri);
            return server;
        }

        [Fact]
        public void AnEmblemIsDownloadedFromTheSettingsAddressOnFirstNeedThenReadFromTheCache()
        {
            using var folder = new GameFolder(GameFolder.Archive());
            Player.Player player = Data.ToolSceneTests.Boot("--scene", "MWOVisualizer");
            string server = EmblemServer(folder, ("wolf", 2));
            int wolf = Array.FindIndex(Factions.All, f => f.Name == "Clan Wolf");
            int downloaded = -1;
            NetFactions.Downloaded += faction => downloaded = faction;

            Assert.Null(NetFactions.Logo(wolf));
            Shell.ShellStartTests.RunUntil(player, () => downloaded == wolf);
            Assert.Equal(2, NetFactions.Logo(wolf).Width);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Factions", "wolf.png")));

            // A new session, the server gone: the cache has it.
            Directory.Delete(server, true);
            NetFactions.Use(null);
            Assert.Equal(2, NetFactions.Logo(wolf).Width);
        }
    }
}
