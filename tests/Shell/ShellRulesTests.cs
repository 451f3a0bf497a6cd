using Tests.Fixtures;
using UnityEngine;
using Xunit;
using static Tests.Shell.ShellStartTests;

namespace Tests.Shell
{
    /// <summary>The rules the shell's screens rest on: pictures, text, sounds, the message queue and page text.</summary>
    public class ShellRulesTests
    {
        [Fact]
        public void PcxRunsFillTheirRowOnlyAndThePaletteSmearsSixBitGuns()
        {
            // 3x2: a run of 5 (past the row's end), then a literal 0xC5 coded as a run of one and two plain bytes.
            byte[] pcx = ShellData.Pcx(3, 2, (x, y) => 0, i => ((byte)200, (byte)100, (byte)7));
            byte[] rows = { 0xC5, 9, 0xC1, 0xC5, 1, 2 };
            byte[] data = GameData.Cat(pcx.Take(128).ToArray(), rows, pcx.Skip(pcx.Length - 769).ToArray());
            VfxImage image = VfxPcx.Decode(data);
            Assert.Equal((3, 2), (image.Width, image.Height));
            Assert.Equal(new[] { 9, 9, 9, 0xC5, 1, 2 }, image.Pixels);

            var palette = new Color32[256];
            VfxPcx.Palette(data, palette);
            Assert.Equal(new Color32(203, 101, 4, 255), palette[17]);
        }

        [Fact]
        public void TextSizesToItsGlyphsAndCentresOnATilde()
        {
            using var folder = Folder();
            Boot(2);
            var font = new VfxFont(ShellData.Font(8, 6));
            Assert.Equal(6 + 6 + 3 + 6, font.TextWidth("AB C"));

            ShellImage text = ShellText.AddOverlayText(font, 100, 20, "~AB C");
            Assert.Equal((21, 8), (text.Width, text.Height));
            Assert.Equal(new Vector2(90, -20), ((RectTransform)text.transform).anchoredPosition);
            Assert.Null(ShellText.AddText(null, 0, 0, "no font", null));

            // Glyph byte 0 stays clear, 1 is drawn in palette colour 1.
            var texture = (Texture2D)text.GetComponent<UnityEngine.UI.RawImage>().texture;
            Assert.Equal(0, ((Color32)texture.GetPixel(0, 0)).a);
            Assert.Equal(ShellMain.Instance.View.Palette[1], (Color32)texture.GetPixel(2, 3));
        }

        [Fact]
        public void SampleVolumeRunsTo127AndFadesInALineBetweenItsTimes()
        {
            var host = new GameObject("Sounds");
            var sample = new ShellSample(host, ShellData.Wav(11025), "Fade");
            AudioSource source = host.GetComponent<AudioSource>();
            sample.SetVolume(300);
            Assert.Equal(1f, source.volume);
            sample.SetFade(500, 1000, 0, 30);
            Assert.Equal(0f, source.volume);
            sample.DoFade(0.4f);
            Assert.Equal(0f, source.volume);
            sample.DoFade(0.35f);
            Assert.Equal(15 / 127f, source.volume, 4);
            sample.DoFade(0.5f);
            sample.DoFade(0.5f);
            Assert.Equal(30 / 127f, source.volume, 4);

            var silent = new ShellSample(host, new byte[] { 1, 2, 3 }, "Not a WAV");
            silent.Start();
            Assert.False(silent.IsPlaying);
        }

        [Fact]
        public void MessagesGoInTheOrderPostedAndOnesWithNowhereToGoGoBack()
        {
            using var folder = Folder();
            Player.Player player = Boot(2);
            ShellMain shell = ShellMain.Instance;
            Assert.True(ShellMain.IsPorted(ShellMessage.MainMenu));
            Assert.False(ShellMain.IsPorted(ShellMessage.ReaderBack));

            shell.PostMessage(ShellMessage.ReaderBack, ShellMessage.ReaderExit);
            shell.PostMessage(ShellMessage.ScreenFrame, ShellMessage.None);
            shell.PostMessage(ShellMessage.ReaderExit, ShellMessage.ReaderBack);
            List<string> logged = Logged(() => Run(player, 1));
            Assert.Equal(new[] { "Log: ShellMain: ReaderBack isn't ported yet; back to ReaderExit", "Log: ShellMain: ReaderExit isn't ported yet; back to ReaderBack" },
                logged.Where(l => l.Contains("ShellMain")));
            // Neither comes from a screen the shell has: both go to the main menu, on the next frame.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<ShellImage>(), i => i.name == "Net lobby button");
            Run(player, 1);
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<ShellImage>().Count(i => i.name == "Net lobby button"));
        }

        [Fact]
        public void PageTextExpandsItsEscapesAndBreaksIntoPages()
        {
            using var folder = Folder();
            Boot(2);
            PilotRoster.CurrentPilot = null;
            Assert.Equal("Hail, Star Commander of 0 honor! \\X", TextPages.ExpandTextEscapes("\\Q, \\R1 of \\H honor! \\X", "Hail"));

            // \n ends a line, \s a page; a page shows its lines as typed glyphs.
            var pages = new List<ShellPage>();
            var font = new VfxFont(ShellData.Font(8, 6));
            TextPages.LayoutTextPages("ONE\\nTWO\\n\\sTHREE", pages, font, null, 10, 10, 200, 100, null);
            Assert.Equal(2, pages.Count);
            pages[0].Show();
            Assert.NotNull(GameObject.Find("ONE"));
            Assert.NotNull(GameObject.Find("TWO"));
            Assert.Null(GameObject.Find("THREE"));
            // The story's last word comes with its end.
            pages[1].Show();
            Assert.NotNull(GameObject.Find("THREE"));
        }

        [Fact]
        public void AWordTooWideForThePageStartsItsLineRatherThanBeingLost()
        {
            using var folder = Folder();
            Boot(2);
            var pages = new List<ShellPage>();
            TextPages.LayoutTextPages("TOOLONGWORD TWO", pages, new VfxFont(ShellData.Font(8, 6)), null, 10, 10, 40, 100, null);
            pages[0].Show();
            Assert.NotNull(GameObject.Find("TOOLONGWORD TWO"));
        }
    }
}
