/*
 * Checks the board's swap, match and click rules on a level started through Game. Each test either
 * sets piece types itself or picks a swap with Game.FindSwap, then clicks the two cells and
 * advances time in 30-per-second frames. It then reads the score, the grid of types or the
 * selection marker from the board's printed view. Each test builds its own Game, so nothing passes
 * between them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jewel.Components;
using Xunit;

namespace Jewel.Tests
{
    // The board's rules, played by clicks on a live board
    public class BoardTests
    {
        private static Game LiveBoard()
        {
            Game game = new Game();
            game.StartLevel();
            return game;
        }

        private static string Marker(Game game)
        {
            // The board's Show text gives one element a line. The selection marker is the line
            // naming selected.png, with its position written as @x,y, and null means nothing is
            // selected.
            return game.Plugin.Show("Board").Split('\n').FirstOrDefault(l => l.Contains("selected.png"));
        }

        [Theory]
        [InlineData(3, 375)]
        [InlineData(4, 700)]
        [InlineData(5, 1125)]
        [InlineData(6, 1750)]
        [InlineData(7, 2375)]
        public void MatchScores125APiecePlusTheBonusForItsSize(int size, int expected)
        {
            Game game = LiveBoard();
            // A board with no row of three, then a row of `size` once (1,4) and (1,5) swap
            foreach (BoardPiece piece in game.Pieces)
            {
                // (x + 2y) % 5 + 1 gives types 1 to 5. Side-by-side cells differ by 1 and stacked
                // cells by 2, modulo 5, so no two neighbours in a row or column share a type.
                piece.Type = (piece.GridX + 2 * piece.GridY) % 5 + 1;
                // Row 4 gets type 9 across columns 0 to size-1, except column 1, which gets 8. The
                // 9 placed below it in row 5 is brought up by the swap and fills the run: for size
                // 3, 9 8 9 becomes 9 9 9.
                if (piece.GridY == 4 && piece.GridX < size) piece.Type = piece.GridX == 1 ? 8 : 9;
                if (piece.GridY == 5 && piece.GridX == 1) piece.Type = 9;
            }
            game.ClickPiece(1, 4);
            game.ClickPiece(1, 5);
            game.Frames(7);
            // Each total is 125 per piece plus a bonus for the run's size: 3 gives 375 + 0, 4
            // gives 500 + 200, 5 gives 625 + 500, 6 gives 750 + 1000, and 7 gives 875 + 1500.
            Assert.Equal(expected, game.Board.Score);
        }

        [Fact]
        public void SwapWithoutMatchGoesBack()
        {
            Game game = LiveBoard();
            int[,] types = game.Types();
            int[] swap = Game.FindSwap(types, false);
            game.ClickPiece(swap[0], swap[1]);
            game.ClickPiece(swap[2], swap[3]);
            game.Frames(6);
            // Six frames in, the two pieces have traded places. Twenty frames later they are back,
            // and the grid equals the snapshot again.
            Assert.NotEqual(types, game.Types());
            game.Frames(20);
            Assert.Equal(types, game.Types());
            Assert.Equal(0, game.Board.Score);
            Assert.Null(Marker(game));
        }

        [Fact]
        public void ClickOffTheNeighboursReselectsOrUnselects()
        {
            Game game = LiveBoard();
            game.ClickPiece(0, 1);
            game.ClickPiece(2, 3);
            // (2,3) is not next to (0,1), so the marker moves to the new piece: column 2 gives 2 ×
            // 64 = 128, and row 3 gives (3 - 1) × 64 = 128.
            Assert.Contains("@128,128 selected.png", Marker(game));
            game.ClickPiece(2, 6);
            // (2,6) is not next to (2,3) either, yet this time the marker goes away instead of
            // moving.
            Assert.Null(Marker(game));
            Assert.Equal(0, game.Board.Score);
        }

        [Fact]
        public void ClicksWhilePiecesMoveAreIgnored()
        {
            Game game = LiveBoard();
            int[] swap = Game.FindSwap(game.Types(), false);
            game.ClickPiece(swap[0], swap[1]);
            game.ClickPiece(swap[2], swap[3]);
            game.Frames(2);
            // Two frames into the swap the pieces are still moving. The click on (7,8), drawn at
            // 448,448, must not select it.
            game.ClickPiece(7, 8);
            game.Frames(1);
            Assert.DoesNotContain("@448,448", Marker(game));
        }

        [Fact]
        public void ClicksWhileMatchedPiecesShrinkAreIgnored()
        {
            Game game = LiveBoard();
            int[] swap = Game.FindSwap(game.Types(), true);
            game.ClickPiece(swap[0], swap[1]);
            game.ClickPiece(swap[2], swap[3]);
            game.Frames(7);
            // Seven frames in, some matched pieces are still on the board and none is heading for
            // a target cell; this is the shrinking phase under test.
            Assert.Contains(game.Pieces, p => p.IsMatched && !p.UseTarget);
            Assert.DoesNotContain(game.Pieces, p => p.UseTarget);
            game.ClickPiece(7, 8);
            Assert.Null(Marker(game));
            game.Frames(60);
            // 8 columns by 9 rows, counting the hidden row 0, give 72 pieces once the cleared
            // cells are refilled.
            Assert.Equal(72, game.Pieces.Count);
        }
    }
}
