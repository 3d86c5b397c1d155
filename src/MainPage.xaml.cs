/*
 * Drives the game's main page. A Storyboard restarted every 25 ms acts as the frame loop, and each
 * tick moves the clouds, steps the music fades, updates the Board and the SandSprite timer, counts
 * up the end score and animates the logo pieces. Menu clicks move between the front screen, level
 * select, game, pause and game-end panels by toggling Visibility and Opacity and starting XAML
 * storyboards, whose Completed handlers finish each transition. SetupNewGame replaces the Board
 * and sand timer, fades the game music in and the front music out, and reports the play to the
 * server. When the board raises Completed or TimeUp, the end panel rotates in and the total (board
 * score plus a time bonus from the remaining sand) is posted as a highscore and counted up on
 * screen, while highscore replies are parsed as XML into _highscores and redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Jewel.Components;
using System.Xml;
using System.IO;
using System.Windows.Browser;

namespace Jewel
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Storyboard with a 25 ms duration used as a repeating timer: OnTick runs when it
        /// completes and calls Begin again, so the next tick is scheduled only after the current
        /// tick's work has finished.
        /// </summary>
        private Storyboard _timer;
        private Board _board;
        /// <summary>
        /// Sand pixel total that counts as a fully drained timer; CollectedSand reaching it ends
        /// the round, and TimeRemaining is measured against it.
        /// </summary>
        private int _startSandPixels = 6520;

        /// <summary>
        /// Total score the end screen counts up to; -1 means no count-up is running, and OnTick
        /// sets it back to -1 once the target is reached.
        /// </summary>
        private int _targetTotalScore = -1;
        /// <summary>
        /// Value currently shown in finalTotal while the count-up runs.
        /// </summary>
        private int _currentTotalScore = 0;
        /// <summary>
        /// Per-tick opacity step for the flashing game-over login text; its sign flips when the
        /// opacity reaches 1 or 0.2.
        /// </summary>
        private double _textFlashDir = 0.06;
        private LevelSelectItem _selected = null;
        /// <summary>
        /// Level being played; set from the level select and advanced by continue, capped at 5.
        /// </summary>
        private int _currentLevel = 1;
        private SandSprite _sand;
        /// <summary>
        /// Ticks left in the game music fade-out; each tick lowers the volume by 0.01.
        /// </summary>
        private int _fadeoutTimer = 0;
        /// <summary>
        /// Ticks left in the game music fade-in; each tick raises the volume by 0.01.
        /// </summary>
        private int _gameMusicFadeinTimer = 0;
        /// <summary>
        /// Ticks left in the front music fade-out.
        /// </summary>
        private int _frontMusicFadeoutTimer = 0;
        private MusicState _gameMusicState = MusicState.Stopped;
        private MusicState _frontMusicState = MusicState.Playing;
        /// <summary>
        /// Volume read from the game music element at startup; it is the fade-in ceiling and is
        /// restored on the front music when returning to the menu.
        /// </summary>
        private double _defaultVolume = 0;

        public int CollectedSand
        {
            get
            {
                int res = 0;

                try
                {
                    // Sums the particle buckets between the first and last entries; with 5
                    // buckets, indices 1, 2 and 3 are added. Before the first game _sand is null,
                    // the exception is caught and 0 is returned.
                    for (int i = 1; i < _sand.FullParticles.Length - 1; i++) res += _sand.FullParticles[i];
                }catch(Exception)
                {
                }

                return res;
            }
        }

        public double TimeRemaining
        {
            get
            {
                // Fraction of sand not yet collected: with 1630 of 6520 collected this gives 1 -
                // 0.25 = 0.75, which becomes a 7500 time bonus. It goes below 0 if more than
                // _startSandPixels are collected.
                return 1 - ((double)CollectedSand / _startSandPixels);
            }
        }

        public int UncollectedSand
        {
            get
            {
                // Reads bucket 0 directly, so unlike CollectedSand it throws if no game has
                // created _sand yet.
                return _sand.FullParticles[0];
            }
        }

        /// <summary>
        /// Filled by EndGetHighscores from each server reply.
        /// </summary>
        private List<Highscore> _highscores = new List<Highscore>();

        private Highscores highscoresTable = null;
        /// <summary>
        /// Extra animated visuals updated every tick; the constructor adds the two logo pieces.
        /// </summary>
        private List<GameVisual> _miscVisuals = new List<GameVisual>();

        public MainPage()
        {
            InitializeComponent();

            // A non-empty "un" application resource sets the username; otherwise Common.Username
            // keeps its value, and an empty name shows "Guest".
            if (App.Current.Resources.Contains("un"))
            {
                if (App.Current.Resources["un"].ToString().Length > 0) Common.Username = App.Current.Resources["un"].ToString();
            }

            if (Common.Username.Length > 0) userLogin.Text = Common.Username;
            else userLogin.Text = "Guest";

            // Creates the instance ID only when none is stored, then reads it back, so
            // Common.InstanceID holds the stored value on later runs too.
            if (StorageHandler.Get(StorageHandler.InstanceIDName) == null) StorageHandler.Set(StorageHandler.InstanceIDName, Guid.NewGuid().ToString());
            if (StorageHandler.Get(StorageHandler.InstanceIDName) != null) Common.InstanceID = StorageHandler.Get(StorageHandler.InstanceIDName).ToString();

            // Highscores load asynchronously; the table is drawn when EndGetHighscores runs.
            LoadHighscores();

            _timer = new Storyboard();
            _timer.Duration = TimeSpan.FromMilliseconds(25);
            _timer.Completed += OnTick;
            // Starts the frame loop; OnTick restarts the storyboard at its end.
            _timer.Begin();

            // These Completed handlers finish each screen transition, such as hiding the panel
            // that was faded over or unpausing the board.
            RotateGameEndContainerIn.Completed += RotateGameEndContainerIn_Completed;
            RotateGameEndContainerOut.Completed += RotateGameEndContainerOut_Completed;
            RotateGameIn.Completed += RotateGameIn_Completed;
            RotateFrontOut.Completed += RotateFrontOut_Completed;

            FadeLevelSelectIn.Completed += FadeLevelSelectIn_Completed;
            FadeLevelSelectOutToMain.Completed += FadeLevelSelectOutToMain_Completed;
            FadeGameOutToMain.Completed += FadeGameOutToMain_Completed;

            ElementGameMusic.Source = new Uri(Common.MusicWebsiteURL + "music/F008-TheProphetSitsInTheSun-Halvorsen.mp3", UriKind.Absolute);
            ElementGameMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);

            ElementFrontMusic.Source = new Uri(Common.MusicWebsiteURL + "music/F020-ShamansBreath-Halvorsen.mp3", UriKind.Absolute);
            // Both tracks share one MediaEnded handler, which restarts whichever element raised
            // it, so each track loops.
            ElementFrontMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            // Front music starts as soon as its media has opened.
            ElementFrontMusic.MediaOpened += new RoutedEventHandler(ElementFrontMusic_MediaOpened);

            // Common hosts sound effects on this canvas.
            Common.SoundsCanvas = ElementSounds;
            _defaultVolume = ElementGameMusic.Volume;

            SetupLevelSelect();

            // Two eyed board pieces flank the logo: one is inserted before the holder's existing
            // children and one is appended after them, and both are animated through _miscVisuals.
            BoardPiece bpleft = new BoardPiece("images/5/5", 1, 1);
            bpleft.SetEyes();
            logoHolder.Children.Insert(0, bpleft);
            _miscVisuals.Add(bpleft);

            BoardPiece bpright = new BoardPiece("images/5/5", 1, 1);
            bpright.SetEyes();
            logoHolder.Children.Add(bpright);
            _miscVisuals.Add(bpright);

        }

        private void SetDefaultSelectedLevel()
        {
            // Disabling first and then selecting level 1 still leaves the start button enabled,
            // because levSelect_Selected re-enables it; level 1 is preselected each time the level
            // select opens.
            selectedLevelGame.IsEnabled = false;
            levSelect_Selected(levSelect1, EventArgs.Empty);
        }

        private void SetupLevelSelect()
        {
            // Level 1 is always enabled, and levels 2 to 5 follow the availability that Common
            // tracks and _board_Completed extends. This runs again after each win so newly
            // unlocked levels appear.
            levSelect1.LevelNo = 1;
            levSelect1.SetEnabledState(true);
            levSelect1.SetName(Common.GetLevelName(1));

            levSelect2.LevelNo = 2;
            levSelect2.SetEnabledState(Common.IsLevelAvailable(2));
            levSelect2.SetName(Common.GetLevelName(2));

            levSelect3.LevelNo = 3;
            levSelect3.SetEnabledState(Common.IsLevelAvailable(3));
            levSelect3.SetName(Common.GetLevelName(3));

            levSelect4.LevelNo = 4;
            levSelect4.SetEnabledState(Common.IsLevelAvailable(4));
            levSelect4.SetName(Common.GetLevelName(4));

            levSelect5.LevelNo = 5;
            levSelect5.SetEnabledState(Common.IsLevelAvailable(5));
            levSelect5.SetName(Common.GetLevelName(5));
        }

        private void SetupSandTimer()
        {
            // Disposes the previous SandSprite before replacing it, so each new game starts with a
            // fresh timer.
            if (_sand != null) _sand.Dispose();

            _sand = new SandSprite(99, 205);
            _sand.Setup(Colors.Green);
            // sandImage displays the sprite's bitmap directly.
            sandImage.Source = _sand.Bitmap;

            // The timer image platform is reset and applied to the new sprite through Add, which
            // needs _sand to exist already.
            Add(new Platform("Jewel;component/images/timer_1.png", "", "", 0, 0));
        }

        private void UpdateMusic()
        {
            // With music disabled no fade advances, so states and counters stay as they were last
            // set.
            if (Common.IsMusicEnabled == false) return;

            // With _fadeoutTimer at 100, the volume drops by 0.01 on 99 ticks and playback stops
            // on the 100th.
            if (_gameMusicState == MusicState.FadingOut)
            {
                _fadeoutTimer--;
                if (_fadeoutTimer <= 0)
                {
                    _fadeoutTimer = 0;
                    _gameMusicState = MusicState.Stopped;
                    ElementGameMusic.Stop();
                }
                else
                {
                    ElementGameMusic.Volume = ElementGameMusic.Volume - 0.01;
                }
            }
            else if (_gameMusicState == MusicState.FadingIn)
            {
                // Fade-in raises the volume 0.01 per tick, clamped to _defaultVolume, and switches
                // to Playing when the counter runs out; SetupNewGame starts it at volume 0 with
                // 100 ticks.
                _gameMusicFadeinTimer--;
                if (_gameMusicFadeinTimer <= 0)
                {
                    _gameMusicFadeinTimer = 0;
                    _gameMusicState = MusicState.Playing;
                }
                else
                {
                    ElementGameMusic.Volume = ElementGameMusic.Volume + 0.01;
                    if(ElementGameMusic.Volume >= _defaultVolume)
                    {
                        ElementGameMusic.Volume = _defaultVolume;
                    }
                }
            }

            // Front music only ever fades out: 50 ticks lower it by 0.49 before it stops.
            if (_frontMusicState == MusicState.FadingOut)
            {
                _frontMusicFadeoutTimer--;
                if (_frontMusicFadeoutTimer <= 0)
                {
                    _frontMusicFadeoutTimer = 0;
                    _frontMusicState = MusicState.Stopped;
                    ElementFrontMusic.Stop();
                }
                else
                {
                    ElementFrontMusic.Volume = ElementFrontMusic.Volume - 0.01;
                }
            }
        }

        void ElementGameMusic_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Restarting the sender lets this one handler loop either track.
            Common.PlayMusic((MediaElement)sender);
        }

        void ElementFrontMusic_MediaOpened(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic(ElementFrontMusic);
        }

        public void Add(Platform p)
        {
            // Resets the platform before applying it to the current sand sprite.
            p.Reset();
            p.Update(_sand);
        }

        private void SetupNewGame(int levelNo)
        {
            // Removes the previous board from the visual tree before a new one replaces it.
            if (_board != null)
            {
                if (GameRoot.Children.Contains(_board)) GameRoot.Children.Remove(_board);
                _board = null;
            }

            // The board's Completed and TimeUp events bring up the end-of-game panel.
            _board = new Board(this.GetLevel(levelNo), levelNo);
            _board.Completed += new EventHandler(_board_Completed);
            _board.TimeUp += new EventHandler(_board_TimeUp);
            GameRoot.Children.Add(_board);
            
            this.SetupSandTimer();

            // Continue is capped at level 5, so after the last level the button replays it and is
            // labelled RETRY.
            if (levelNo == 5) gameoverContinueButtonText.Text = "RETRY";
            else gameoverContinueButtonText.Text = "CONTINUE";

            // Game music starts silent and fades in over 100 ticks while the front music fades out
            // over 50.
            ElementGameMusic.Volume = 0;
            _gameMusicState = MusicState.FadingIn;
            _gameMusicFadeinTimer = 100;
            Common.PlayMusic(ElementGameMusic);

            _frontMusicFadeoutTimer = 50;
            _frontMusicState = MusicState.FadingOut;

            // Every new game, including retries and continues, is reported to the server.
            RecordGamePlay();
        }

        private string GetLevel(int levelNo)
        {
            return "OOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOOO";
        }

        private void _board_Completed(object sender, EventArgs e)
        {
            if (_board != null)
            {
                // Game music fades out over 100 ticks once the level is won.
                _gameMusicState = MusicState.FadingOut;
                _fadeoutTimer = 100;

                GameEndContainer.Visibility = Visibility.Visible;
                gameoverWin.Visibility = Visibility.Visible;
                gameoverLose.Visibility = Visibility.Collapsed;

                // The panel starts transparent for the rotate-in;
                // RotateGameEndContainerIn_Completed then sets the count-up target and posts the
                // highscore.
                GameEndContainer.Opacity = 0;

                // Preliminary figures shown while the panel animates in; finalTotal starts at zero
                // and OnTick counts it up later.
                int timeBonus = (int)(this.TimeRemaining * 10000);
                finalScore.Text = _board.Score.ToString().PadLeft(6, '0');
                finalTimeBonus.Text = timeBonus.ToString().PadLeft(6, '0');
                finalTotal.Text = "0000000";

                // Logged-in players see one message and guests another; OnTick flashes both while
                // the game is over.
                if (Common.Username.Length > 0)
                {
                    gameoverLoggedIn.Visibility = Visibility.Visible;
                    gameoverNotLoggedIn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    gameoverLoggedIn.Visibility = Visibility.Collapsed;
                    gameoverNotLoggedIn.Visibility = Visibility.Visible;
                }

                this.RotateGameEndContainerIn.Begin();

                //make the next level available //
                int nextLev = _currentLevel + 1;
                // Unlocks the level after the one just played, capped at 5, so winning level 5
                // yields 6, which is clamped back to 5. The level select buttons are then
                // refreshed.
                if (nextLev > 5) nextLev = 5;
                Common.MakeLevelAvailable(nextLev);
                this.SetupLevelSelect();
            }
        }

        private void _board_TimeUp(object sender, EventArgs e)
        {
            // Uses the same panel as a win but shows the lose view; the total and the highscore
            // post still run when the rotate-in completes.
            if (_board != null)
            {
                _gameMusicState = MusicState.FadingOut;
                _fadeoutTimer = 100;

                GameEndContainer.Visibility = Visibility.Visible;
                gameoverWin.Visibility = Visibility.Collapsed;
                gameoverLose.Visibility = Visibility.Visible;

                GameEndContainer.Opacity = 0;

                this.RotateGameEndContainerIn.Begin();
            }
        }

        private void UpdateClouds()
        {
            // Each cloud drifts right 0.25 px per tick and wraps from 670 back to -250.
            double left = Canvas.GetLeft(cloud1);
            left += 0.25;
            if (left >= 670) left = -250;
            Canvas.SetLeft(this.cloud1, left);

            left = Canvas.GetLeft(cloud2);
            left += 0.25;
            if (left >= 670) left = -250;
            Canvas.SetLeft(this.cloud2, left);
        }

        private void OnTick(object sender, EventArgs e)
        {
            // One frame runs in this order: clouds, music fades, board, sand timer, end-score
            // count-up, misc visuals, then the tick counter and the timer restart.
            this.UpdateClouds();

            this.UpdateMusic();

            if (_board != null)
            {
                _board.Update();

                if(_board != null)
                {
                    // Sand moves only while the board is running, so a paused or finished game
                    // freezes the timer.
                    if (_sand != null && _board.IsPaused == false && _board.IsGameOver == false)
                    {
                        _sand.Update(_sand);

                        // Once the collected sand reaches the start total in a game not already
                        // lost, the board is told that time is up.
                        if (_board.IsGameOverLost == false)
                        {
                            if (this.CollectedSand >= _startSandPixels)
                            {
                                _board.FinishedTimeUp();
                            }
                        }
                    }

                    // test shows the raw collected sand count.
                    test.Text = this.CollectedSand.ToString();
                    score.Text = _board.Score.ToString().PadLeft(6, '0');

                    // While the game is over, the login message's opacity bounces between 0.2 and
                    // 1 in steps of 0.06, and the logged-in text copies it.
                    if (_board.IsGameOver)
                    {
                        gameoverNotLoggedIn.Opacity = gameoverNotLoggedIn.Opacity + _textFlashDir;
                        if (gameoverNotLoggedIn.Opacity >= 1)
                        {
                            gameoverNotLoggedIn.Opacity = 1;
                            _textFlashDir = -_textFlashDir;
                        }
                        else if (gameoverNotLoggedIn.Opacity <= 0.2)
                        {
                            gameoverNotLoggedIn.Opacity = 0.2;
                            _textFlashDir = -_textFlashDir;
                        }

                        gameoverLoggedIn.Opacity = gameoverNotLoggedIn.Opacity;
                    }
                }
            }

            // Counts the displayed total up by 750 per tick, so a target of 12000 takes 16 ticks.
            // The last step clamps to the target, ends the count-up with -1 and enables continue.
            if(_targetTotalScore >= 0)
            {
                if (_currentTotalScore < _targetTotalScore)
                {
                    _currentTotalScore += 750;
                    if (_currentTotalScore >= _targetTotalScore)
                    {
                        _currentTotalScore = _targetTotalScore;
                        _targetTotalScore = -1;

                        gameoverContinue.IsEnabled = true;
                    }

                    finalTotal.Text = _currentTotalScore.ToString().PadLeft(6, '0');
                }
            }

            foreach(GameVisual v in _miscVisuals)
            {
                v.Update();
            }

            // Restarting the storyboard here schedules the next tick.
            Common.Ticks++;
            _timer.Begin();
        }

        private void BeginRotateGameIn()
        {
            // Shows the game view transparent; RotateGameIn animates it in, and its Completed
            // handler unpauses the board.
            GameFront.Visibility = Visibility.Collapsed;
            GameEndContainer.Visibility = Visibility.Collapsed;
            GameContainer.Visibility = Visibility.Visible;
            sandTimer.Visibility = Visibility.Visible;

            GameContainer.Opacity = 0;

            RotateGameIn.Begin();
        }

        private void RotateGameEndContainerIn_Completed(object sender, EventArgs e)
        {
            // Once the end panel has rotated in, score 5000 with TimeRemaining 0.75 gives a target
            // of 5000 + 7500 = 12500, which is posted as a highscore and counted up by OnTick.
            int timeBonus = (int)(this.TimeRemaining * 10000);

            _currentTotalScore = 0;
            finalScore.Text = _board.Score.ToString().PadLeft(6, '0');
            finalTimeBonus.Text = timeBonus.ToString().PadLeft(6, '0');
            _targetTotalScore = _board.Score + timeBonus;

            SaveHighscore(_targetTotalScore);

            // Continue stays disabled until the count-up reaches the target.
            gameoverContinue.IsEnabled = false;
        }

        private void gameoverContinue_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();

            gameoverLose.Visibility = Visibility.Collapsed;
            GameEndContainer.Visibility = Visibility.Collapsed;
            GameContainer.Visibility = Visibility.Visible;
            GameContainer.Opacity = 1;

            // Advances to the next level, capped at 5, and starts it at once without the rotate-in
            // animation, unpausing right away.
            _currentLevel++;
            if (_currentLevel > 5) _currentLevel = 5;
            this.SetupNewGame(_currentLevel);
            _board.IsPaused = false;
        }

        /// <summary>
        /// The front screen and the end panel both lead into the same game rotate-in.
        /// </summary>
        private void RotateGameEndContainerOut_Completed(object sender, EventArgs e)
        {
            this.BeginRotateGameIn();
        }

        private void RotateFrontOut_Completed(object sender, EventArgs e)
        {
            this.BeginRotateGameIn();
        }

        private void RotateGameIn_Completed(object sender, EventArgs e)
        {
            // Play starts only once the rotate-in animation has finished.
            _board.IsPaused = false;
        }

        private void moreGames_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            // Opens the external games page in the browser window.
            HtmlPage.Window.Navigate(new Uri("http://www.games-portal.example/games.aspx", UriKind.Absolute));
        }

        private void startGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            // The level select fades in over the front screen with level 1 preselected;
            // FadeLevelSelectIn_Completed then hides the main front panel.
            GameFrontLevelSelect.Visibility = Visibility.Visible;
            GameFrontLevelSelect.Opacity = 0;
            this.SetDefaultSelectedLevel();
            this.FadeLevelSelectIn.Begin();
        }

        private void levSelect_Selected(object sender, EventArgs e)
        {
            // SetDefaultSelectedLevel also calls this directly with levSelect1, so the sender must
            // always be a LevelSelectItem.
            LevelSelectItem item = (LevelSelectItem)sender;

            // Only one item is marked selected at a time, so the previous one is cleared first.
            if (_selected != null) _selected.IsSelected = false;
            _selected = item;
            _selected.IsSelected = true;

            selectedLevelGame.IsEnabled = true;
        }

        private void selectedLevelGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            // Builds the game behind the front screen; RotateFrontOut then leads into
            // BeginRotateGameIn.
            _currentLevel = _selected.LevelNo;
            this.SetupNewGame(_currentLevel);

            RotateFrontOut.Begin();
        }

        private void cancelStart_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            // The main panel fades back in over the level select, which is hidden when the fade
            // completes.
            GameFrontMain.Visibility = Visibility.Visible;
            GameFrontMain.Opacity = 0;
            FadeLevelSelectOutToMain.Begin();
        }

        private void FadeLevelSelectOutToMain_Completed(object sender, EventArgs e)
        {
            GameFrontLevelSelect.Visibility = Visibility.Collapsed;
        }

        private void FadeLevelSelectIn_Completed(object sender, EventArgs e)
        {
            GameFrontMain.Visibility = Visibility.Collapsed;
        }

        private void gameoverQuit_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            // Returns to the main front panel and restarts the front music at default volume while
            // FadeGameOutToMain runs; its Completed handler hides the game and end panels.
            GameFront.Visibility = Visibility.Visible;
            GameFront.Opacity = 0;
            GameFrontLevelSelect.Visibility = Visibility.Collapsed;
            GameFrontMain.Opacity = 1;
            GameFrontMain.Visibility = Visibility.Visible;
            sandTimer.Visibility = Visibility.Collapsed;

            ElementFrontMusic.Volume = _defaultVolume;
            Common.PlayMusic(this.ElementFrontMusic);
            FadeGameOutToMain.Begin();
        }

        private void FadeGameOutToMain_Completed(object sender, EventArgs e)
        {
            GameContainer.Visibility = Visibility.Collapsed;
            GameEndContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Replays the same level from scratch.
        /// </summary>
        private void gameoverFailedRetry_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();

            gameoverLose.Visibility = Visibility.Collapsed;
            GameEndContainer.Visibility = Visibility.Collapsed;
            GameContainer.Visibility = Visibility.Visible;
            GameContainer.Opacity = 1;

            this.SetupNewGame(_currentLevel);
            _board.IsPaused = false;
        }

        private void pauseMenuButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_board != null)
            {
                // Pausing is allowed only while the board reports UpdateTime; the game music stops
                // while paused and restarts on continue.
                if (_board.UpdateTime)
                {
                    Common.PlayClickSound();
                    _board.IsPaused = true;
                    GamePauseMenu.Visibility = Visibility.Visible;
                    Common.StopMusic(ElementGameMusic);
                }
            }
        }

        private void pauseMenuContinue_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            GamePauseMenu.Visibility = Visibility.Collapsed;
            _board.IsPaused = false;
            Common.PlayMusic(this.ElementGameMusic);
        }

        private void pauseMenuQuit_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            GamePauseMenu.Visibility = Visibility.Collapsed;
            GameFront.Visibility = Visibility.Visible;
            GameFront.Opacity = 0;
            GameFrontLevelSelect.Visibility = Visibility.Collapsed;
            GameFrontMain.Opacity = 1;
            GameFrontMain.Visibility = Visibility.Visible;
            sandTimer.Visibility = Visibility.Collapsed;

            // Game music is restarted and set to fade out over 100 ticks, so it ramps down while
            // the front music returns at default volume.
            Common.PlayMusic(this.ElementGameMusic);

            _gameMusicState = MusicState.FadingOut;
            _fadeoutTimer = 100;

            ElementFrontMusic.Volume = _defaultVolume;
            Common.PlayMusic(this.ElementFrontMusic);
            FadeGameOutToMain.Begin();
        }

        private void DrawHighscoreTable()
        {
            // A fresh table control is built from _highscores and replaces whatever the container
            // held.
            highscoresTable = new Highscores();
            highscoresTable.Build(_highscores);

            highscoresTableContainer.Children.Clear();
            highscoresTableContainer.Children.Add(highscoresTable);
        }

        private void LoadHighscores()
        {
            // Requests highscores for level -1; the reply is handled by EndGetHighscores.
            Liquid.Components.Comms comms = new Liquid.Components.Comms(new Uri(Common.WebsiteURL + "game-actions/GetHighscores"), "POST", false,
            new KeyValuePair<string, string>("gamePageID", "487"),
            new KeyValuePair<string, string>("level", "-1"));

            comms.ResponseComplete += new Liquid.Components.HttpResponseCompleteEventHandler(EndGetHighscores);
            comms.Execute(null);
        }

        private void SaveHighscore(int score)
        {
            // Derived from the score and the username length: score 1000 with a 4-letter name
            // gives (1000 * 20) >> 3 = 2500.
            int key = (score * (Common.Username.Length * 5)) >> 3;

            // Only positive totals from a named user are posted. The reply goes to
            // EndGetHighscores, so the table is rebuilt from the server's response.
            if (score > 0 && Common.Username.Length > 0)
            {
                Liquid.Components.Comms comms = new Liquid.Components.Comms(new Uri(Common.WebsiteURL + "game-actions/RegisterHighscore"), "POST", false,
                new KeyValuePair<string, string>("username", Common.Username),
                new KeyValuePair<string, string>("gamePageID", "487"),
                new KeyValuePair<string, string>("score", score.ToString()),
                new KeyValuePair<string, string>("key", key.ToString()),
                new KeyValuePair<string, string>("level", _board.LevelNumber.ToString()));

                comms.ResponseComplete += new Liquid.Components.HttpResponseCompleteEventHandler(EndGetHighscores);
                comms.Execute(null);
            }
        }

        private void RecordGamePlay()
        {
            // Reports each game start with the username, which may be empty, and the stored
            // instance ID; EndRecordGamePlay does nothing with the reply.
            Liquid.Components.Comms comms = new Liquid.Components.Comms(new Uri(Common.WebsiteURL + "game-actions/RegisterGamePlay"), "POST", false,
            new KeyValuePair<string, string>("username", Common.Username),
            new KeyValuePair<string, string>("gamePageID", "487"),
            new KeyValuePair<string, string>("instanceID", Common.InstanceID.ToString()));

            comms.ResponseComplete += new Liquid.Components.HttpResponseCompleteEventHandler(EndRecordGamePlay);
            comms.Execute(null);
        }

        private void EndRecordGamePlay(Liquid.Components.HttpResponseCompleteEventArgs e)
        {
        }

        private void EndGetHighscores(Liquid.Components.HttpResponseCompleteEventArgs e)
        {
            // Each element named "s" becomes a Highscore built from its user, date, score and
            // level attributes, and other elements are skipped. A missing or malformed date or
            // number makes Parse throw.
            XmlReader reader = XmlReader.Create(new StringReader(e.Response));

            // Clearing first makes the list mirror only the latest reply.
            _highscores.Clear();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "s":
                            Highscore item = new Highscore()
                            {
                                Username = reader.GetAttribute("user"),
                                Date = DateTime.Parse(reader.GetAttribute("date")),
                                Score = int.Parse(reader.GetAttribute("score")),
                                Level = int.Parse(reader.GetAttribute("level"))
                            };

                            _highscores.Add(item);
                            break;
                    }
                }
            }

            reader.Close();

            // Redraws the table from the new list.
            this.DrawHighscoreTable();
        }

        private void helpClose_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            HelpMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The help panel is shown here and hidden by helpClose_Click, both by toggling its
        /// visibility.
        /// </summary>
        private void helpButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Common.PlayClickSound();
            HelpMenu.Visibility = Visibility.Visible;
        }
    }
}
