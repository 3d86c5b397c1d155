/*
 * Exercises the pieces the game builds on. These are path finding, line of sight and cell lookup
 * on PathFindingMap, pixel work on Sprite and Platform, and the frame, movement and fade behaviour
 * of the visual classes. Map tests build an all-open grid with chosen blocks through OpenMap and
 * compare paths as strings of x,y cells. Sprite tests build tiny bitmaps through Pixels and
 * compare raw ARGB ints. Most tests first create a Game they never use, so that the running
 * application and Common are set up.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jewel.Components;
using Xunit;

namespace Jewel.Tests
{
    // The jobs offered to callers: grid path finding, sprite pixels and visual motion
    public class CallerTests
    {
        private static PathFindingMap OpenMap(params int[] blocks)
        {
            PathFindingMap map = new PathFindingMap();
            // Only Empty is walkable, so every cell later set to Block is a wall for FindPath.
            map.WalkableTypes.Add(GridElement.Empty);
            for (int y = 0; y < map.Height; y++)
            {
                // Each cell gets its own empty content before any block is placed.
                for (int x = 0; x < map.Width; x++) map.Set(x, y, CellContent.Empty());
            }
            // Blocks are read as x, y pairs: OpenMap(3, 0, 3, 1) blocks (3,0) and (3,1).
            for (int i = 0; i < blocks.Length; i += 2) map.Set(blocks[i], blocks[i + 1], new CellContent(GridElement.Block, null));
            return map;
        }

        private static string Path(CellRef end)
        {
            // Gives the path from start to end as x,y cells separated by spaces, or null when
            // FindPath found none.
            return end == null ? null : string.Join(" ", end.GetPath());
        }

        [Fact]
        public void PathGoesAroundBlocksAndNotThroughWalls()
        {
            new Game();
            PathFindingMap map = OpenMap(3, 0, 3, 1, 3, 2);
            // FindPath stamps each cell it creates with Common.Ticks, which is checked on the
            // result below.
            Common.Ticks = 42;
            CellRef end = map.FindPath(2, 0, 4, 0);
            // The blocks at (3,0) to (3,2) close the straight way, so the path goes down column 2
            // to row 3, across, and back up column 4. It cannot cut from (2,2) to (3,3), because
            // the block at (3,2) closes one side of that diagonal.
            Assert.Equal("2,0 2,1 2,2 2,3 3,3 4,3 4,2 4,1 4,0", Path(end));
            Assert.All(end.GetPath(), c => Assert.Equal(42, c.TickCreated));

            // Column 3 is blocked on all nine rows, 0 to 8, which splits the map so that no path
            // crosses it.
            PathFindingMap walled = OpenMap(Enumerable.Range(0, 9).SelectMany(y => new[] { 3, y }).ToArray());
            Assert.Null(walled.FindPath(0, 0, 6, 0));
        }

        [Fact]
        public void DiagonalStepsOnlyWhereBothSidesAreOpen()
        {
            // Common reads the page address of the running application
            new Game();
            Assert.Equal("0,0 1,1", Path(OpenMap().FindPath(0, 0, 1, 1)));
            // With (1,0) blocked the diagonal is refused, and the path steps down, then across.
            // With (0,1) blocked too, no way is left.
            Assert.Equal("0,0 0,1 1,1", Path(OpenMap(1, 0).FindPath(0, 0, 1, 1)));
            Assert.Null(OpenMap(1, 0, 0, 1).FindPath(0, 0, 1, 1));
        }

        [Fact]
        public void IgnoredCellsAreAvoidedUnlessTheListIsOff()
        {
            // Common reads the page address of the running application
            new Game();
            PathFindingMap map = OpenMap();
            map.PathFindingIgnore.Add(new CellRef(null, 1, 1, 0, 0, 0));
            // With an entry for (1,1) in PathFindingIgnore, the expected path runs through (1,1).
            // Passing false as the last argument gives the straight path along row 0 instead; both
            // paths are three cells long.
            Assert.Equal("0,0 1,1 2,0", Path(map.FindPath(0, 0, 2, 0)));
            Assert.Equal("0,0 1,0 2,0", Path(map.FindPath(0, 0, 2, 0, false)));
        }

        [Fact]
        public void LineOfSightStopsAtBlocks()
        {
            PathFindingMap map = OpenMap(3, 2);
            // There is one block, at (3,2). A line along row 0 is clear and one along row 2 hits
            // it. The line from (1,0) to (5,4) crosses it at its midpoint, and the line from (0,4)
            // to (6,8) passes below it.
            Assert.True(map.TestLOS(0, 0, 6, 0));
            Assert.False(map.TestLOS(0, 2, 6, 2));
            Assert.False(map.TestLOS(1, 0, 5, 4));
            Assert.True(map.TestLOS(0, 4, 6, 8));
        }

        [Fact]
        public void CellsAreReadWrittenAndFoundAroundAPoint()
        {
            new Game();
            PathFindingMap map = OpenMap(2, 2, 3, 3);
            BoardPiece piece = new BoardPiece("images/1/1", 1, 1);
            CellContent old = map.Get(0, 0);
            map.Set(0, 0, new CellContent(GridElement.Object, piece));
            // A cell outside the map, at x = -1, is expected to be written without an exception.
            map.Set(-1, 0, new CellContent(GridElement.Object, piece));
            // Set replaces the cell's CellContent rather than changing it, so old still has null
            // content.
            Assert.Null(old.Content);
            Assert.Equal(GridElement.Empty, map.Get(8, 0).Type);

            int x, y;
            map.GetCellForContent(piece, out x, out y);
            Assert.Equal(new[] { 0, 0 }, new[] { x, y });
            // GetCellForContent matches the object itself. A second piece built with the same
            // arguments is not found and gives -1, -1.
            map.GetCellForContent(new BoardPiece("images/1/1", 1, 1), out x, out y);
            Assert.Equal(new[] { -1, -1 }, new[] { x, y });

            // GetAdjacentCells returns occupied cells only. Around (3,2) these are the blocks at
            // (2,2) and (3,3); around (0,1), only the piece at (0,0).
            Assert.Equal(2, map.GetAdjacentCells(3, 2).Count);
            Assert.Equal(new[] { piece }, map.GetAdjacentCells(0, 1).Select(c => c.Content));
            Assert.Equal(2, map.GetAdjacentCells(2, 3, 1).Count);
            // The third argument widens the square searched. With 2 around (1,1) it reaches (3,3)
            // diagonally, so the piece at (0,0) and both blocks give 3.
            Assert.Equal(3, map.GetAdjacentCells(1, 1, 2).Count);
        }

        private static Sprite Pixels(params int[] pixels)
        {
            // The bitmap is two pixels wide and filled row by row from the list: Pixels(1, 2, 3,
            // 4) is the 2 × 2 square 1 2 / 3 4.
            WriteableBitmap bitmap = new WriteableBitmap(2, pixels.Length / 2);
            pixels.CopyTo(bitmap.Pixels, 0);
            return new Sprite(bitmap);
        }

        [Fact]
        public void SpritesClearAndBlitPixels()
        {
            Sprite sprite = new Sprite(3, 3);
            sprite.Clear(Colors.Red);
            // ClearArea takes x, y, width and height. (1,1) with a size of 2 × 1 colours indices 4
            // and 5 of the 3 × 3 sprite.
            sprite.ClearArea(1, 1, 2, 1, Colors.Yellow);
            int red = unchecked((int)0xFFFF0000), yellow = unchecked((int)0xFFFFFF00);
            Assert.Equal(new[] { red, red, red, red, yellow, yellow, red, red, red }, sprite.Bitmap.Pixels);

            // Blit copies the 2 × 2 source to (1,1), which covers indices 4, 5, 7 and 8.
            sprite.Blit(1, 1, Pixels(1, 2, 3, 4));
            Assert.Equal(new[] { red, red, red, red, 1, 2, red, 3, 4 }, sprite.Bitmap.Pixels);

            int black = unchecked((int)0xFF000000), white = unchecked((int)0xFFFFFFFF);
            // With two colours, source pixels of the first colour are skipped and every other
            // pixel is drawn in the second. The black corners leave red and 1 in place, while the
            // two 5s land as white at indices 1 and 3.
            sprite.Blit(0, 0, Pixels(black, 5, 5, black), Colors.Black, Colors.White);
            Assert.Equal(new[] { red, white, red, white, 1, 2, red, 3, 4 }, sprite.Bitmap.Pixels);

            Sprite erased = Pixels(black, 5, 5, black);
            erased.PixelIndices = new List<int> { 0, 4 };
            // BlitErase writes the given colour at indices 0 and 4. Colors.Transparent reads back
            // as 0x00FFFFFF.
            sprite.BlitErase(0, 0, erased, Colors.Transparent);
            Assert.Equal(0x00FFFFFF, sprite.Bitmap.Pixels[0]);
            Assert.Equal(0x00FFFFFF, sprite.Bitmap.Pixels[4]);
            // GetDistinctColors lists each colour once, in the order first met scanning the
            // pixels. The 1 at index 4 was erased, so it is absent.
            Assert.Equal(new[] { 0x00FFFFFF, white, red, 2, 3, 4 }, sprite.GetDistinctColors());
        }

        [Fact]
        public void SpriteColoursTurnBlackAndWhiteAndOpaque()
        {
            Sprite sprite = Pixels(unchecked((int)0xFF123456), unchecked((int)0x80000000), unchecked((int)0x40102030), unchecked((int)0xFF000000));
            // ConvertToBW keeps alpha, leaves black as it is and turns any other colour white.
            // 0xFF123456 becomes 0xFFFFFFFF, that is -1, and 0x40102030 becomes 0x40FFFFFF.
            sprite.ConvertToBW();
            Assert.Equal(new[] { -1, unchecked((int)0x80000000), 0x40FFFFFF, unchecked((int)0xFF000000) }, sprite.Bitmap.Pixels);
            // RemoveAllAlphaPixels makes every pixel that is not fully opaque into opaque black;
            // the opaque white at -1 stays.
            sprite.RemoveAllAlphaPixels();
            int black = unchecked((int)0xFF000000);
            Assert.Equal(new[] { -1, black, black, black }, sprite.Bitmap.Pixels);

            // Passing true gives the same result as both steps in turn: 0x00123456 turns
            // transparent white and then black, and 0xFF123456 turns white.
            Platform platform = new Platform(Pixels(0x00123456, unchecked((int)0xFF123456)).Bitmap, 3, 4, true);
            Assert.Equal(new[] { black, -1 }, platform.Bitmap.Pixels);
            Assert.Equal(new[] { 3, 4 }, new[] { platform.X, platform.Y });
        }

        private static UIElement[] Visible(GameVisual visual)
        {
            return ((Canvas)visual.Children[0]).Children.Where(c => c.Visibility == Visibility.Visible).ToArray();
        }

        [Fact]
        public void FramesPlayForwardOrBackOnceOrLoopingAndWait()
        {
            new Game();
            GameVisual visual = new GameVisual("images/spark", 4, 1);
            UIElement[] frames = ((Canvas)visual.Children[0]).Children.ToArray();
            Assert.Equal(new[] { frames[0] }, Visible(visual));
            // Three updates step the four-frame visual from frame 0 to frame 3. The next update
            // has no frame left and stops it.
            for (int i = 0; i < 3; i++) visual.UpdateFrame();
            Assert.Equal(new[] { frames[3] }, Visible(visual));
            visual.UpdateFrame();
            Assert.Equal(PlayState.Stopped, visual.PlayState);

            visual.LoopState = LoopState.Loop;
            visual.PlayState = PlayState.Forward;
            // Looping forward wraps frame 3 to 0, and looping backward wraps frame 0 to 3.
            visual.UpdateFrame();
            Assert.Equal(0, visual.CurrentFrame);
            visual.PlayState = PlayState.Backward;
            visual.UpdateFrame();
            Assert.Equal(3, visual.CurrentFrame);
            visual.Wait = 2;
            // With Wait at 2, the frame holds for two updates and steps on the third: 3, 3, then
            // 2.
            visual.UpdateFrame();
            visual.UpdateFrame();
            Assert.Equal(3, visual.CurrentFrame);
            visual.UpdateFrame();
            Assert.Equal(2, visual.CurrentFrame);
            visual.LoopState = LoopState.PlayOnce;
            visual.CurrentFrame = 0;
            // Played once, going backward from frame 0 stops it.
            visual.UpdateFrame();
            Assert.Equal(PlayState.Stopped, visual.PlayState);

            // Recycle shows frame 0 again; PrepareForRecycling then collapses the whole visual.
            visual.Recycle();
            Assert.Equal(new[] { frames[0] }, Visible(visual));
            visual.PrepareForRecycling();
            Assert.Equal(Visibility.Collapsed, visual.Visibility);
        }

        [Fact]
        public void VisualsMoveUnlessVetoedAndRaiseRemoveOnDelete()
        {
            new Game();
            Collidable visual = new Collidable("", 0, 1) { Direction = new Point(1, 0), Speed = new Point(2, 2) };
            // With no CanElementMove handler attached, Move leaves x at 0.
            visual.Move();
            Assert.Equal(0, visual.x);
            bool veto = false;
            visual.CanElementMove += (s, e) => e.Cancel = veto;
            visual.Move();
            // A handler that does not cancel lets the visual move by Speed.X times Direction.X,
            // here 2 × 1, so x goes from 0 to 2.
            Assert.Equal(2, visual.x);
            veto = true;
            visual.Move();
            Assert.Equal(2, visual.x);
            // The veto holds back plain Move only. Move(3) still adds 3 × 2 = 6, giving 8, and
            // MoveReverse takes back one step to 6, which is also the canvas left.
            visual.Move(3);
            Assert.Equal(8, visual.x);
            visual.MoveReverse();
            Assert.Equal(6, visual.x);
            Assert.Equal(6, Canvas.GetLeft(visual));

            visual.GridX = 2;
            visual.GridY = 3;
            // Grid cells are 64 pixels, with row 1 at y 0: column 2 gives 128, and row 3 gives (3
            // - 1) × 64 = 128.
            Assert.Equal(new[] { 128.0, 128.0 }, new[] { visual.x, visual.y });
            visual.y = 150;
            // Setting y to 150 keeps row 3, since 150 lies in 128..191.
            Assert.Equal(new[] { 2, 3 }, new[] { visual.GridX, visual.GridY });

            bool removed = false;
            visual.RemoveElement += (s, e) => removed = true;
            visual.Delete();
            Assert.True(removed);
        }

        [Fact]
        public void EyesPulseTilesFadeInAndBonusesRiseAndGo()
        {
            new Game();
            FlameEye eye = new FlameEye();
            List<double> pulse = new List<double>();
            for (int i = 0; i < 90; i++)
            {
                eye.Update();
                pulse.Add(eye.Opacity);
            }
            // Over 90 updates the opacity ranges from 0.2 to 1, to three decimals, and is rising
            // between update 61 and update 81.
            Assert.Equal(0.2, pulse.Min(), 3);
            Assert.Equal(1, pulse.Max(), 3);
            Assert.True(pulse[60] < pulse[80]);

            Tile tile = new Tile(new WriteableBitmap(64, 64), "images/square", 1, 1);
            tile.Update();
            // A tile starts at half opacity after its first update, and FadeIn brings it to full
            // within 100 updates.
            Assert.Equal(0.5, tile.Opacity);
            tile.FadeIn();
            for (int i = 0; i < 100; i++) tile.Update();
            Assert.Equal(1, tile.Opacity);

            Bonus bonus = new Bonus(700, 12) { y = 50 };
            TextBlock text = (TextBlock)((Canvas)bonus.Children[0]).Children[0];
            bool removed = false;
            bonus.RemoveElement += (s, e) => removed = true;
            Assert.Equal("700 PTS", text.Text);
            bonus.Update();
            Assert.Same(Application.Current.Resources["BonusTextBlue"], text.Foreground);
            for (int i = 0; i < 10; i++) bonus.Update();
            Assert.Same(Application.Current.Resources["BonusTextPurple"], text.Foreground);
            // Eleven updates move the bonus from y 50 to 39, one pixel each, and change its brush
            // from blue after the first to purple. The twelfth update raises RemoveElement.
            Assert.Equal(39, bonus.y);
            Assert.False(removed);
            bonus.Update();
            Assert.True(removed);
        }
    }
}
