/*
 * Plays the game's features end to end. Each test starts one or more Games, drives them with
 * clicks and timed waits, and checks pages, the board, music and sounds through the host's printed
 * views. The server keeps every score for the whole test run, so scores posted or earned in one
 * test also show in later tables. Tests that pass a Game's Storage to a new Game check what
 * survives reopening the page. Captured collects what the host writes to the console, such as page
 * navigation and script calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Jewel.Components;
using Xunit;

namespace Jewel.Tests
{
    // One test a job of JOBS.md, played through App and MainPage on the plug-in stand-in
    public class JobTests
    {
        private static string Source(BoardPiece piece)
        {
            // The first child canvas of a piece holds its image first; the checks below expect its
            // path to start with images/<level>/<type>_.
            Image image = (Image)((Canvas)piece.Children[0]).Children[0];
            return ((BitmapImage)image.Source).UriSource.OriginalString;
        }

        private static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is swapped for the call and restored in finally, so a failing assertion
            // inside action does not leave the console redirected.
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void FrontPageShowsPlayerTableLogoCloudsAndMusic()
        {
            // Two scores for game page 487, level 1, are stored before the game loads, so its
            // first highscore list holds them. The server ignores key.
            Server.Post("RegisterHighscore", "username=alice&gamePageID=487&score=900000&key=0&level=1");
            Server.Post("RegisterHighscore", "username=bob&gamePageID=487&score=800000&key=0&level=1");
            Game game = new Game("un=alice");
            Assert.Equal("alice", game.Text("userLogin"));
            // The instance ID saved in this Game's storage is the one Common uses. The guest Game
            // on the same storage below keeps it.
            string id = (string)StorageHandler.Get(StorageHandler.InstanceIDName);
            Assert.Equal(id, Common.InstanceID);
            double cloud = Canvas.GetLeft(game.Get<Image>("cloud1"));
            // Two seconds let the clouds drift right and the front music play.
            game.Plugin.Wait(2000);

            Assert.True(Canvas.GetLeft(game.Get<Image>("cloud1")) > cloud);
            Assert.Contains("F020-ShamansBreath-Halvorsen.mp3 playing", game.Plugin.Show("ElementFrontMusic"));
            Assert.Equal(2, game.Get<StackPanel>("logoHolder").Children.OfType<BoardPiece>().Count());
            // Counts the FlameEye names in the printed logo as the number of split pieces minus
            // one.
            Assert.Equal(2, game.Plugin.Show("logoHolder").Split("FlameEye").Length - 1);
            Assert.Equal(new[] { "Rank", "Name", "Level", "Score" }, game.Find<Grid>("Header").Children.OfType<TextBlock>().Select(t => t.Text));
            string table = game.Plugin.Show("Items");
            // The logged-in player's rows are yellow (#FFFFFF00) and the others white. Scores are
            // padded to eight digits, and level 1 is named Egypt.
            Assert.Contains("TextBlock \"alice\" #FFFFFF00", table);
            Assert.Contains("TextBlock \"00900000\" #FFFFFF00", table);
            Assert.Contains("TextBlock \"bob\" #FFFFFFFF", table);
            Assert.Contains("TextBlock \"Egypt\"", table);

            // The same storage without un shows Guest at the login.
            Game guest = new Game("", game.Storage);
            Assert.Equal("Guest", guest.Text("userLogin"));
            Assert.Equal(id, Common.InstanceID);
        }

        [Fact]
        public void LevelSelectOpensWonLevelsOnly()
        {
            Game game = new Game();
            game.Click("startGame");
            game.Plugin.Wait(400);
            // 400 ms after startGame the front main panel is hidden, and level 1 is selected.
            Assert.False(game.Shows("GameFrontMain"));
            LevelSelectItem first = game.Get<LevelSelectItem>("levSelect1");
            LevelSelectItem second = game.Get<LevelSelectItem>("levSelect2");
            Assert.True(first.IsSelected);
            // Level 2 is still locked, so clicking it changes nothing and hovering it shows no
            // hover border, while level 1 shows one.
            game.Click("levSelect2");
            Assert.True(first.IsSelected);
            Assert.False(second.IsSelected);
            game.Plugin.Hover("levSelect2");
            Assert.Equal(Visibility.Collapsed, ((Border)second.FindName("hover")).Visibility);
            game.Plugin.Hover("levSelect1");
            Assert.Equal(Visibility.Visible, ((Border)first.FindName("hover")).Visibility);
            game.Click("cancelStart");
            game.Plugin.Wait(400);
            Assert.True(game.Shows("GameFrontMain"));
            Assert.False(game.Shows("GameFrontLevelSelect"));

            // Unlocks level 2 in storage. The next Game on the same storage must let level 2 be
            // selected and show its tip, but give level 3 no tip.
            Common.MakeLevelAvailable(2);
            game = new Game("", game.Storage);
            game.Click("startGame");
            game.Click("levSelect2");
            Assert.True(game.Get<LevelSelectItem>("levSelect2").IsSelected);
            Assert.Contains("tip=England", game.Plugin.Show("levSelect2"));
            Assert.DoesNotContain("tip=", game.Plugin.Show("levSelect3"));
        }

        [Fact]
        public void PlayStartsTheBoardTimerMusicAndRecordsThePlay()
        {
            Game game = new Game("un=alice");
            game.Click("startGame");
            game.Click("selectedLevelGame");
            // Right after the click the board is either not yet visible or still paused.
            Assert.True(game.Board == null || game.Board.IsPaused);
            game.Plugin.Wait(1500);

            Assert.False(game.Board.IsPaused);
            // The volume is matched as 0.1 to 0.4 by its first decimal.
            Assert.Matches("F008-TheProphetSitsInTheSun-Halvorsen.mp3 playing volume=0\\.[1-4]", game.Plugin.Show("ElementGameMusic"));
            Assert.Equal(72, game.Pieces.Count);
            // Each piece image sits under images/1/ and is named for its type, and the starting
            // board has no run of three.
            Assert.All(game.Pieces, p => Assert.StartsWith("images/1/" + p.Type + "_", Source(p)));
            Assert.False(Game.HasRun(game.Types()));
            Assert.Contains("Image #sandImage bitmap 99x205", game.Plugin.Show("sandTimer"));
            game.Plugin.Wait(500);
            Assert.Contains("stopped", game.Plugin.Show("ElementFrontMusic"));
            // The play registration reaches the server, which prints the username and the instance
            // ID.
            Assert.True(Server.Printed(line => line.Contains("username=alice") && line.Contains("instanceID=" + Common.InstanceID)));
        }

        [Fact]
        public void MatchingSwapScoresClearsAndRefills()
        {
            Game game = new Game();
            game.StartLevel();
            int[] swap = Game.FindSwap(game.Types(), true);
            game.ClickPiece(swap[0], swap[1]);
            // The marker sits at the first piece's cell, x × 64 and (y - 1) × 64.
            Assert.Contains("Image @" + swap[0] * 64 + "," + (swap[1] - 1) * 64 + " selected.png", game.Plugin.Show("Board"));
            game.ClickPiece(swap[2], swap[3]);
            game.Frames(7);

            int score = game.Board.Score;
            // The score is at least the 375 of a three-piece match. The score text pads it to six
            // digits, the board shows it as N PTS, and bonus1.mp3 plays.
            Assert.True(score >= 375);
            Assert.Equal(score.ToString().PadLeft(6, '0'), game.Text("score"));
            Assert.Contains("\"" + score + " PTS\"", game.Plugin.Show("Board"));
            Assert.Contains("bonus1.mp3", game.Plugin.Show("ElementSounds"));
            // 150 frames, 5 s, are enough to refill the board to 72 pieces and leave at least
            // three tiles on its canvas.
            game.Frames(150);
            Assert.Equal(72, game.Pieces.Count);
            Assert.True(((Canvas)game.Board.Children[0]).Children.OfType<Tile>().Count() >= 3);

            // Waits up to 1100 single frames, about 37 s, for a Spark to become visible.
            int frames = 0;
            while (game.Find<Spark>("Spark") == null && frames++ < 1100) game.Frames(1);
            Assert.NotNull(game.Find<Spark>("Spark"));
        }

        [Fact]
        public void SandRunsUntilTheLevelIsLostAndRetryPlaysAgain()
        {
            Game game = new Game();
            game.StartLevel();
            // The test text shows the sand collected: above zero after 60 s, and higher still
            // after another 60 s.
            game.Plugin.Wait(60000);
            int collected = int.Parse(game.Text("test"));
            Assert.True(collected > 0);
            game.Plugin.Wait(60000);
            Assert.True(int.Parse(game.Text("test")) > collected);
            Assert.False(game.Shows("gameoverLose"));

            // After three more minutes, 300 s in all, the level is lost with at least 6520 sand
            // collected. Retry resets the sand to 0 and resumes the board.
            game.Plugin.Wait(180000);
            Assert.True(game.Shows("gameoverLose"));
            Assert.False(game.Shows("gameoverWin"));
            Assert.True(game.Page.CollectedSand >= 6520);
            game.Click("gameoverFailedRetry");
            Assert.False(game.Shows("gameoverLose"));
            Assert.False(game.Board.IsPaused);
            Assert.Equal(0, game.Page.CollectedSand);
        }

        // Clears the whole board by making every piece one kind until it is complete
        private static void Win(Game game)
        {
            game.StartLevel();
            // Every piece is set to one kind, so the first swap matches everywhere. Setting the
            // kind again each frame keeps the refills matching until the board reports game over,
            // within 5000 frames.
            foreach (BoardPiece piece in game.Pieces) piece.Type = 9;
            game.ClickPiece(0, 1);
            game.ClickPiece(1, 1);
            for (int i = 0; i < 5000 && !game.Board.IsGameOver; i++)
            {
                foreach (BoardPiece piece in game.Pieces) piece.Type = 9;
                game.Frames(1);
            }
            Assert.True(game.Board.IsGameOver);
            // Game over alone does not yet show the end screen.
            Assert.False(game.Shows("GameEndContainer"));
            // Pieces of every kind from now on, so that nothing matches while they fall away
            int kind = 10;
            // Kinds 10 to 81 are all different, so nothing matches while the test waits up to 1000
            // frames for the end screen.
            foreach (BoardPiece piece in game.Pieces) piece.Type = kind++;
            for (int i = 0; i < 1000 && !game.Shows("GameEndContainer"); i++) game.Frames(1);
            Assert.True(game.Shows("gameoverWin"));
        }

        [Fact]
        public void WinningCountsTheTotalSavesItAndUnlocksTheNextLevel()
        {
            Game game = new Game("un=alice");
            Win(game);
            Assert.True(game.Shows("gameoverLoggedIn"));
            Assert.False(game.Shows("gameoverNotLoggedIn"));
            int score = game.Board.Score;
            // The time bonus is TimeRemaining × 10000, truncated. Score and bonus both pad to six
            // digits.
            int bonus = (int)(game.Page.TimeRemaining * 10000);
            Assert.Equal(score.ToString().PadLeft(6, '0'), game.Text("finalScore"));
            Assert.Equal(bonus.ToString().PadLeft(6, '0'), game.Text("finalTimeBonus"));
            game.Plugin.Wait(500);
            // The continue button stays disabled while the total counts up.
            Assert.False(game.Get<Button>("gameoverContinue").IsEnabled);
            // Waits 10 frames plus one per 750 points: a score of 30000 and a bonus of 45000 give
            // 10 + 100 = 110 frames.
            game.Frames(10 + (score + bonus) / 750);
            Assert.Equal((score + bonus).ToString().PadLeft(6, '0'), game.Text("finalTotal"));
            Assert.True(game.Get<Button>("gameoverContinue").IsEnabled);
            // The total, padded to eight digits, is now in the table in yellow as the logged-in
            // player's row.
            Assert.Contains("\"" + (score + bonus).ToString().PadLeft(8, '0') + "\" #FFFFFF00", game.Plugin.Show("Items"));
            Assert.True(Common.IsLevelAvailable(2));

            game.Click("gameoverContinue");
            // Continue starts level 2 at once, with its pieces drawn from images/2/.
            Assert.All(game.Pieces, p => Assert.StartsWith("images/2/", Source(p)));
            Assert.False(game.Board.IsPaused);

            // Reopening for the same player with the same storage offers level 2.
            game = new Game("un=alice", game.Storage);
            Assert.Contains("tip=England", game.Plugin.Show("levSelect2"));
        }

        [Fact]
        public void WinningAsGuestAsksToLogInAndQuitGoesToTheFrontPage()
        {
            Game game = new Game();
            Win(game);
            Assert.True(game.Shows("gameoverNotLoggedIn"));
            Assert.False(game.Shows("gameoverLoggedIn"));
            double opacity = game.Get<TextBlock>("gameoverNotLoggedIn").Opacity;
            game.Frames(3);
            // The log-in prompt changes opacity within three frames.
            Assert.NotEqual(opacity, game.Get<TextBlock>("gameoverNotLoggedIn").Opacity);

            game.Click("gameoverQuit");
            AssertFrontPage(game);
        }

        [Fact]
        public void PauseStopsBoardSandAndMusicUntilContinueOrQuit()
        {
            Game game = new Game();
            game.Click("startGame");
            game.Click("selectedLevelGame");
            game.Plugin.Wait(600);
            game.Click("pauseMenuButton");
            // 600 ms after the level is chosen the board has not started, and the pause button
            // does not open the menu; 20 s later it does.
            Assert.False(game.Shows("GamePauseMenu"));
            game.Plugin.Wait(20000);

            game.Click("pauseMenuButton");
            Assert.True(game.Shows("GamePauseMenu"));
            Assert.True(game.Board.IsPaused);
            Assert.Contains("stopped", game.Plugin.Show("ElementGameMusic"));
            // While paused, the sand count stays the same for 5 s; after continue it changes
            // within 5 s.
            string sand = game.Text("test");
            game.Plugin.Wait(5000);
            Assert.Equal(sand, game.Text("test"));

            game.Click("pauseMenuContinue");
            Assert.False(game.Shows("GamePauseMenu"));
            Assert.Contains("playing", game.Plugin.Show("ElementGameMusic"));
            game.Plugin.Wait(5000);
            Assert.NotEqual(sand, game.Text("test"));

            game.Click("pauseMenuButton");
            game.Click("pauseMenuQuit");
            AssertFrontPage(game);
        }

        // Back on the front page, with its music
        private static void AssertFrontPage(Game game)
        {
            // Allows 600 ms for the change back to the front page.
            game.Plugin.Wait(600);
            Assert.True(game.Shows("GameFrontMain"));
            Assert.False(game.Shows("GameContainer"));
            Assert.Contains("playing", game.Plugin.Show("ElementFrontMusic"));
        }

        [Fact]
        public void HelpOpensAndCloses()
        {
            Game game = new Game();
            game.StartLevel();
            game.Click("helpButton");
            Assert.True(game.Shows("HelpMenu"));
            game.Click("helpClose");
            Assert.False(game.Shows("HelpMenu"));
        }

        [Fact]
        public void MoreGamesOpensTheSitesGamesPage()
        {
            Game game = new Game();
            // The host is expected to print a page navigate line with the site's games page.
            Assert.Contains("page navigate: http://www.games-portal.example/games.aspx", Captured(() => game.Click("moreGames")));
        }

        [Fact]
        public void UnhandledErrorIsReportedToThePageAndTheGameGoesOn()
        {
            string output = Captured(() =>
            {
                // The site address points at a server that answers every request with XML cut off
                // inside an attribute, so reading the highscores fails. The failure must reach the
                // page as a thrown script error, while a level can still start and its board runs.
                Game game = new Game(website: Server.Answering("<highscores><s user="));
                game.Frames(2);
                game.StartLevel();
                Assert.False(game.Board.IsPaused);
            });
            Assert.Contains("page eval: throw new Error(\"Unhandled Error in Silverlight Application", output);
        }
    }
}
