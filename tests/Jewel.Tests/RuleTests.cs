/*
 * Each test builds a fresh Game first, because the static Common helpers depend on it. The tests
 * then check sand settling over a drawn mask, level unlocking and naming, grid distance, angle
 * normalization, and the highscore table built from a server answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jewel.Components;
using Xunit;

namespace Jewel.Tests
{
    // The rules the jobs rest on: the sand, Common, the highscore answer
    public class RuleTests
    {
        [Fact]
        public void SandFallsAndOnlyRestingGrainsOverTheFillAreCounted()
        {
            new Game();
            // A channel two wide: walls at columns 4 and 7 and row 10, the fill colour over rows 5..9, four grains on top
            int wall = unchecked((int)0xFFFFFFFF), fill = unchecked((int)0xFF808080), grain = unchecked((int)0xFFDEB887);
            // A 12 by 12 mask starts all black, then gets walls, the fill colour and grains
            // painted in.
            WriteableBitmap mask = new WriteableBitmap(12, 12);
            for (int i = 0; i < mask.Pixels.Length; i++)
            {
                // Each index maps to a position in row-major order, so index 125 gives x = 5 and y
                // = 10.
                int x = i % 12, y = i / 12;
                mask.Pixels[i] = unchecked((int)0xFF000000);
                // The wall test runs first, so row 10 and columns 4 and 7 stay wall even where the
                // fill or grain tests would also match.
                if (y == 10 || ((x == 4 || x == 7) && y <= 10)) mask.Pixels[i] = wall;
                else if ((x == 5 || x == 6) && y >= 5 && y <= 9) mask.Pixels[i] = fill;
                else if ((x == 5 || x == 6) && (y == 1 || y == 2)) mask.Pixels[i] = grain;
            }
            SandSprite sand = new SandSprite(12, 12);
            sand.Setup(Colors.Green);
            // The platform is placed at the origin and applied to the sand once, before the twenty
            // sand steps run.
            Platform platform = new Platform(mask, 0, 0, false);
            platform.Update(sand);
            for (int i = 0; i < 20; i++) sand.Update(sand);

            // Grain-coloured pixels are counted row by row, which gives a 12-entry histogram.
            int[] rows = Enumerable.Range(0, 12).Select(y => Enumerable.Range(0, 12).Count(x => sand.Bitmap.Pixels[y * 12 + x] == grain)).ToArray();
            // After the steps, the four grains that started at rows 1 and 2 are expected two to a
            // row in rows 8 and 9.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 2, 2, 0, 0 }, rows);
            // All four grains are counted as particles, and index 1 holds one of them.
            Assert.Equal(4, sand.FullParticles.Sum());
            Assert.Equal(1, sand.FullParticles[1]);
        }

        [Fact]
        public void LevelsOpenOnceMadeAvailableAndAreNamedThen()
        {
            new Game();
            Assert.True(Common.IsLevelAvailable(1));
            Assert.False(Common.IsLevelAvailable(3));
            Assert.Equal("Egypt", Common.GetLevelName(1));
            Assert.Equal("Locked", Common.GetLevelName(3));
            Common.MakeLevelAvailable(3);
            Assert.True(Common.IsLevelAvailable(3));
            Assert.Equal("Japan", Common.GetLevelName(3));
            Assert.Equal("Locked", Common.GetLevelName(6));
        }

        [Fact]
        public void DistanceCountsTenAStraightAndFourteenADiagonalStep()
        {
            // Common reads the page address of the running application
            new Game();
            // Three columns and one row make one diagonal step (14) plus two straight steps (20),
            // which gives 34.
            Assert.Equal(34, Common.GetDistanceValue(0, 0, 3, 1));
            // Swapping the endpoints or the axes gives the same value.
            Assert.Equal(34, Common.GetDistanceValue(3, 1, 0, 0));
            Assert.Equal(34, Common.GetDistanceValue(0, 0, 1, 3));
        }

        [Fact]
        public void AnglesNormalizeIntoZeroTo360()
        {
            // Common reads the page address of the running application
            new Game();
            // -90 plus 360 gives 270, 370 minus 360 gives 10, and NaN falls back to 0.
            Assert.Equal(270, Common.NormalizeAngle(-90));
            Assert.Equal(10, Common.NormalizeAngle(370));
            Assert.Equal(45, Common.NormalizeAngle(45));
            Assert.Equal(0, Common.NormalizeAngle(double.NaN));
        }

        [Fact]
        public void HighscoreAnswerBuildsRowsInItsOrderOrJustTheHeader()
        {
            Game game = new Game(website: Server.Answering(
                "<highscores><s user=\"carol\" date=\"2026-01-02T03:04:05\" score=\"300\" level=\"1\"/>"
                + "<s user=\"dave\" date=\"2026-01-02T03:04:05\" score=\"200\" level=\"2\"/>"
                + "<s user=\"erin\" date=\"2026-01-02T03:04:05\" score=\"100\" level=\"1\"/></highscores>"));
            // One frame lets the game read the answer and fill the table.
            game.Frames(1);
            List<string> cells = game.Find<Grid>("Items").Children.OfType<TextBlock>().Select(t => t.Text).ToList();
            // Each row reads rank, user, level name and an eight-digit zero-padded score; level 2
            // shows Locked because it was never made available here.
            Assert.Equal(new[] { "1", "carol", "Egypt", "00000300", "2", "dave", "Locked", "00000200", "3", "erin", "Egypt", "00000100" }, cells);
            List<Brush> rows = game.Find<Grid>("Items").Children.OfType<Border>().Select(b => b.Background).ToList();
            // There are four borders per row, so the first and third rows share one background
            // instance and the second row uses a different one.
            Assert.Same(rows[0], rows[8]);
            Assert.NotSame(rows[0], rows[4]);
            // Built again, the table keeps one header row, four columns and a row a score
            Highscores table = game.Find<Highscores>("Highscores");
            // Rebuilding with a single score must not add to the existing row or column
            // definitions.
            table.Build(new List<Highscore> { new Highscore() { Username = "carol", Score = 300, Level = 1 } });
            Assert.Equal(new[] { 1, 4, 1, 4 }, new[] { game.Find<Grid>("Header").RowDefinitions.Count, game.Find<Grid>("Header").ColumnDefinitions.Count,
                game.Find<Grid>("Items").RowDefinitions.Count, game.Find<Grid>("Items").ColumnDefinitions.Count });

            game = new Game(website: Server.Answering("<highscores></highscores>"));
            game.Frames(1);
            // An empty answer leaves no item cells, but the header still keeps its eight children.
            Assert.Empty(game.Find<Grid>("Items").Children);
            Assert.Equal(8, game.Find<Grid>("Header").Children.Count);
        }
    }
}
