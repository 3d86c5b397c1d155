/*
 * Runs one level of a tile-matching puzzle on an 8-column grid held in _map, whose row 0 is a
 * hidden refill row above the visible board. A first click selects a piece, and a click on an
 * orthogonal neighbour swaps the two. Each piece animates itself and raises events back into the
 * Board, which finds runs of three or more, scores them and deletes them. It then drops the pieces
 * above one row per pass and refills row 0 until no new runs form. Each cleared cell reveals a
 * slice of the level's completion picture, and once every cell below row 0 is revealed a countdown
 * drops the pieces, fades the picture in and raises Completed. Update advances all of this by one
 * tick and has to be called repeatedly from outside.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Liquid;
using System.Windows.Browser;
using Liquid.Components;

namespace Jewel.Components
{
    /// <summary>
    /// Pieces, revealed tiles and score popups live in the child canvas _pieces, while the
    /// selection marker and the spark effect sit beside it as direct children.
    /// </summary>
    public class Board : Canvas
    {
        /// <summary>
        /// Invoked directly without a null test once the win countdown reaches zero, so a handler
        /// must be attached before a level can be finished.
        /// </summary>
        public event EventHandler Completed;
        /// <summary>
        /// Invoked the same way once the FinishedTimeUp delay runs out, so it also needs a handler
        /// attached.
        /// </summary>
        public event EventHandler TimeUp;

        /// <summary>
        /// Marks which cells below row 0 already show their slice of the completion picture; it is
        /// only ever set, so each cell is counted once.
        /// </summary>
        private PathFindingMap _mapCompleted = null;
        /// <summary>
        /// Game grid indexed [x, y]; row 0 is the hidden refill row, and visible board row r is map
        /// row r + 1.
        /// </summary>
        private PathFindingMap _map = null;
        /// <summary>
        /// Full completion picture, which LoadComplete cuts into _completePieces with one bitmap
        /// per visible cell.
        /// </summary>
        private WriteableBitmap _complete = null;

        public int Score { get; set; }
        public bool IsPaused { get; set; }
        public bool IsGameOver { get; set; }
        public bool IsGameOverLost { get; set; }
        public int LevelNumber { get; set; }

        public bool UpdateTime
        {
            get
            {
                // True only while play is live: not paused, no end state set and neither end
                // countdown running.
                return !IsGameOver && !IsGameOverLost && _finishedTimer == 0 && _finishedTimeUpTimer == 0 && !IsPaused;
            }
        }

        public bool HasWon
        {
            // Reads true whenever no win countdown is running, which includes normal play as well
            // as the time after the countdown has ended.
            get { return _finishedTimer == 0; }
        }

        /// <summary>
        /// Points per matched piece; UpdateMatches adds a size bonus on top.
        /// </summary>
        private int _matchValue = 125;
        /// <summary>
        /// Length of the win countdown in Update ticks; matches and falls during it restart it at
        /// this value, so a cascade ends before the pieces are dropped.
        /// </summary>
        private int _defaultTimeout = 250;
        private Image _selectedMarker = null;
        private BoardPiece _selected = null;
        private int _selectedX = 0;
        private int _selectedY = 0;
        /// <summary>
        /// Number of pieces still moving toward a MoveTo target, recounted on every Update; any
        /// non-zero value makes IsBusy block clicks.
        /// </summary>
        private int _activeCount = 0;

        /// <summary>
        /// The two pieces of the swap in progress and the ones whose swap motion has finished;
        /// matches are checked only once both lists are the same length.
        /// </summary>
        private List<BoardPiece> _switching = new List<BoardPiece>();
        private List<BoardPiece> _switchingComplete = new List<BoardPiece>();
        /// <summary>
        /// Matched pieces that are still shrinking; when the last one is removed, the falling pass
        /// starts.
        /// </summary>
        private List<BoardPiece> _toDelete = new List<BoardPiece>();
        /// <summary>
        /// Pieces moving down in the current one-row pass, and every piece that landed during the
        /// whole cascade, which is checked for new runs once nothing is falling.
        /// </summary>
        private List<BoardPiece> _currentFalling = new List<BoardPiece>();
        private List<BoardPiece> _lastFallList = new List<BoardPiece>();
        private string _levelPath = "images/4/";
        /// <summary>
        /// Count of revealed tiles; the win countdown starts when it equals the number of cells
        /// below row 0.
        /// </summary>
        private int _tilesMatched = 0;
        private Canvas _pieces = new Canvas();
        /// <summary>
        /// Completion picture sliced per visible cell, indexed [column, visible row].
        /// </summary>
        private WriteableBitmap[,] _completePieces = new WriteableBitmap[8, 8];
        private Spark _spark = null;
        /// <summary>
        /// Win and time-up countdowns in Update ticks; zero means not running.
        /// </summary>
        private int _finishedTimer = 0;
        private int _finishedTimeUpTimer = 0;

        /// <summary>
        /// blocks is read eight characters per row, starting at map row 0; the board starts paused,
        /// and the level number picks both the piece image folder and the embedded completion
        /// image.
        /// </summary>
        public Board(string blocks, int level)
        {
            LevelNumber = level;
            _levelPath = "images/" + level.ToString() + "/";
            _map = new PathFindingMap();
            _mapCompleted = new PathFindingMap();

            Background = new SolidColorBrush(Colors.Transparent);

            // Clips piece drawing to an 8 by 8 cell area, so anything outside it, such as pieces
            // leaving during the finish, is not drawn.
            _pieces.Clip = new RectangleGeometry() { Rect = new Rect(0, 0, 8 * PathFindingMap.CellWidth, 8 * PathFindingMap.CellHeight) };
            _selectedMarker = new Image { Source = new BitmapImage(new Uri("images/selected.png", UriKind.Relative)), Stretch = Stretch.None, Visibility = System.Windows.Visibility.Collapsed, IsHitTestVisible = false };

            // Keeps the marker above the pieces canvas.
            Canvas.SetZIndex(_selectedMarker, 2);
            _pieces.Width = this.Width;
            _pieces.Height = this.Height;

            Children.Add(_pieces);
            Children.Add(_selectedMarker);

            // Populate needs _map and _levelPath set first, because it creates and stores pieces.
            Populate(blocks);

            this.MouseMove += new MouseEventHandler(Board_MouseMove);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(Board_MouseLeftButtonDown);

            Score = 0;
            IsPaused = true;
            IsGameOver = false;
            IsGameOverLost = false;

            // Loaded before play because CreateTile reads _completePieces whenever a piece is
            // removed.
            LoadComplete("Jewel;component/images/complete" + level.ToString() + ".jpg");

            _spark = new Spark();
            _spark.BeginPlay += new GameVisualEventHandler(_spark_BeginPlay);
            Children.Add(_spark);
        }

        /// <summary>
        /// Places the spark on a random cell holding a piece of Type below 4, which for pieces from
        /// CreateRandomPiece means types 1 to 3, retrying random cells until one qualifies.
        /// </summary>
        void _spark_BeginPlay(object sender, GameVisualEventArgs e)
        {
            bool found = true;
            while (found)
            {
                CellContent c = _map.Get(Common.Random.Next(_map.Width), Common.Random.Next(_map.Height));
                if ((c != null) && (c.Content != null) && (c.Content.Type < 4))
                {
                    found = false;
                    _spark.Play(c.Content.x, c.Content.y);
                }
            }
        }

        /// <summary>
        /// Reads the image from the application's resources, keeps it as a WriteableBitmap and cuts
        /// an 8 by 8 grid of cell-sized bitmaps from its top-left corner; an empty url leaves
        /// _completePieces unset.
        /// </summary>
        private void LoadComplete(string url)
        {
            BitmapImage bmp = new BitmapImage();
            // None makes the bitmap decode as soon as its source is set, so the WriteableBitmap
            // built from it has pixels to copy.
            bmp.CreateOptions = BitmapCreateOptions.None;

            if (url.Length > 0)
            {
                var stream = Application.GetResourceStream(new Uri(url, UriKind.Relative)).Stream;
                bmp.SetSource(stream);
                stream.Close();
                _complete = new WriteableBitmap(bmp);

                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        _completePieces[x, y] = GetBitmapChunk(new Rect(x * PathFindingMap.CellWidth, y * PathFindingMap.CellHeight, PathFindingMap.CellWidth, PathFindingMap.CellHeight));
                    }
                }
            }
        }

        /// <summary>
        /// Copies the rectangle's pixels row by row into a new cell-sized bitmap at source index y
        /// * PixelWidth + x; with 64-pixel cells on a 512-pixel-wide image, cell (1, 2) starts at
        /// 128 * 512 + 64 = 65600. The rectangle must lie inside the image.
        /// </summary>
        private WriteableBitmap GetBitmapChunk(Rect r)
        {
            int i = 0;
            WriteableBitmap outputTile = new WriteableBitmap(PathFindingMap.CellWidth, PathFindingMap.CellHeight); // since were cropping 64x64 tiles
            for (int y = (int)r.Top; y < r.Bottom; ++y)
            {
                for (int x = (int)r.Left; x < r.Right; ++x)
                {
                    int index = (y * _complete.PixelWidth + x);
                    outputTile.Pixels[i] = _complete.Pixels[index];
                    i++;
                }
            }
            return outputTile;
        }

        /// <summary>
        /// Advances one tick: runs the end countdowns, then, unless the level has ended, updates
        /// every piece and popup and keeps the selection marker on the selected piece.
        /// </summary>
        public void Update()
        {
            _spark.Update();

            // Win sequence: at 200 ticks left the pieces start sliding down, at 150 they are
            // removed and the tiles fade in, and at 0 Completed is raised; a running cascade
            // pushes the count back to 250.
            if (_finishedTimer > 0)
            {
                _finishedTimer--;
                if (_finishedTimer == 200)
                {
                    foreach (var child in _pieces.Children.ToList()){
                        var v = (GameVisual)child;
                        if (v is BoardPiece)
                        {
                            // Pieces that are not moving to a target follow Direction and Speed in
                            // BoardPiece.Update, so these drop 16 times SpeedMod pixels per tick.
                            v.Direction = new Point(0, 1);
                            v.Speed = new Point(16, 16);
                            
                            
                        }
                    }
                }
                else if (_finishedTimer == 150)
                {
                    // Walks backwards so RemoveAt does not shift children that are still to be
                    // visited.
                    for (int i = _pieces.Children.Count - 1; i >= 0; i--)
                    {
                        if (_pieces.Children[i] is BoardPiece)
                        {
                            ((GameVisual)_pieces.Children[i]).Dispose();
                            _pieces.Children.RemoveAt(i);
                        }
                        else if (_pieces.Children[i] is Tile)
                        {
                            ((Tile)_pieces.Children[i]).FadeIn();
                        }
                    }
                }
                else if (_finishedTimer == 0)
                {
                    Completed(this, new EventArgs());
                }
            }

            if (_finishedTimeUpTimer > 0)
            {
                _finishedTimeUpTimer--;
                if (_finishedTimeUpTimer == 0)
                {
                    TimeUp(this, new EventArgs());
                }
            }

            // Once a win countdown has finished, or after time-up, pieces stop updating and
            // freeze; during the win countdown they keep updating so they can slide away.
            if (((_finishedTimer == 0) && (IsGameOver)) || (IsGameOverLost))
            {
                return;
            }

            _activeCount = 0;

            // Iterating backwards means children appended during the loop, such as refill pieces
            // added when a fall completes, are not visited this tick.
            for (int i = _pieces.Children.Count - 1; i >= 0; i--)
            {
                if (_pieces.Children[i] is BoardPiece)
                {
                    var piece = (BoardPiece)_pieces.Children[i];
                    piece.Update();

                    if (piece.UseTarget)
                    {
                        _activeCount++;
                    }
                }
                else if (_pieces.Children[i] is GameVisual)
                {
                    ((GameVisual)_pieces.Children[i]).Update();
                }
            }

            // Keeps the marker over the selected piece while it moves during a swap.
            if (_selected != null)
            {
                if (_selected != null)
                {
                    Canvas.SetLeft(_selectedMarker, _selected.x);
                    Canvas.SetTop(_selectedMarker, _selected.y);
                }
            }
        }

        /// <summary>
        /// Marks 'X' cells as blocks, with every other character just advancing the cursor, then
        /// fills the remaining cells with random pieces, rejecting any that would complete a run of
        /// three so the board starts without matches.
        /// </summary>
        private void Populate(string blocks)
        {
            bool matched = true;

            int gridX = 0;
            int gridY = 0;

            //generate normal stuff
            foreach (char c in blocks)
            {
                switch (c)
                {
                    case 'O':
                        break;
                    case 'X':
                        _map.Set(gridX, gridY, new CellContent(GridElement.Block, null));
                        break;
                }

                gridX++;
                if (gridX >= 8)
                {
                    gridY++;
                    gridX = 0;
                }
            }

            // Cells are filled top to bottom, left to right, so only cells above and to the left
            // hold pieces when a candidate is tested; lowY 0 lets the test include the hidden row.
            for (gridY = 0; gridY < _map.Height; gridY++)
            {
                for (gridX = 0; gridX < _map.Width; gridX++)
                {
                    CellContent cc = _map.Get(gridX, gridY);
                    if ((cc != null) && (cc.Type == GridElement.Block))
                    {
                    }
                    else
                    {
                        matched = true;

                        while (matched)
                        {
                            // CreateRandomPiece writes the candidate into _map before the test, so
                            // a rejected candidate is overwritten by the next attempt.
                            BoardPiece b = CreateRandomPiece(gridX, gridY);

                            if (GetMatches(b, 0).Count == 0)
                            {
                                _pieces.Children.Add(b);
                                matched = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a piece of random type 1 to 5 with the board's handlers attached and stores it
        /// in _map at (x, y); callers add it to _pieces only after it passes the match test.
        /// </summary>
        private BoardPiece CreateRandomPiece(int x, int y)
        {
            int type = Common.Random.Next(5) + 1;
            
            BoardPiece b = new BoardPiece(_levelPath + type.ToString(), 1, 1);
            b.Type = type;
            b.GridX = x;
            b.GridY = y;
            b.SwapCompleteCheckMatches += new GameVisualEventHandler(piece_SwapCompleteCheckMatches);
            b.SwapResetComplete += new GameVisualEventHandler(piece_SwapResetComplete);
            b.RemoveElement += new GameVisualEventHandler(piece_RemoveElement);
            b.FallComplete += new GameVisualEventHandler(piece_FallComplete);

            switch (b.Type)
            {
                case 1:
                case 2:
                case 3:
                    break;
                // Only on level 5 do type 5 pieces get the eye decoration.
                case 5:
                    if (LevelNumber == 5)
                    {
                        //special
                        b.SetEyes();
                    }
                    break;
            }

            _map.Set(x, y, new CellContent(GridElement.Object, b));
            return b;
        }

        /// <summary>
        /// A piece finished its one-row drop: its map cell is restored at its grid position, and
        /// once every piece of this pass has landed the next pass starts.
        /// </summary>
        void piece_FallComplete(object sender, GameVisualEventArgs e)
        {
            BoardPiece p = (BoardPiece)sender;
            if (_currentFalling.Contains(p))
            {
                _map.Set(p.GridX, p.GridY, new CellContent(GridElement.Object, p));
                _currentFalling.Remove(p);
                _lastFallList.Add(p);

                if (_currentFalling.Count == 0)
                {
                    UpdateFallingPieces();
                }
            }
        }

        /// <summary>
        /// Handles a matched piece that has finished shrinking: it detaches the board's handlers,
        /// empties the cell and reveals the picture slice there, and when it was the last matched
        /// piece it starts the falls.
        /// </summary>
        void piece_RemoveElement(object sender, GameVisualEventArgs e)
        {
            BoardPiece p = (BoardPiece)sender;
            p.SwapCompleteCheckMatches -= new GameVisualEventHandler(piece_SwapCompleteCheckMatches);
            p.SwapResetComplete -= new GameVisualEventHandler(piece_SwapResetComplete);
            p.RemoveElement -= new GameVisualEventHandler(piece_RemoveElement);
            p.FallComplete -= new GameVisualEventHandler(piece_FallComplete);
            _map.Set(p.GridX, p.GridY, new CellContent(GridElement.Empty, null));
            _pieces.Children.Remove(p);

            CreateTile(p.GridX, p.GridY);

            if (_toDelete.Contains(p))
            {
                _toDelete.Remove(p);
                if (_toDelete.Count == 0)
                {
                    UpdateFallingPieces();
                }
            }

            p.Dispose();
        }

        /// <summary>
        /// Reveals the picture slice for a cell once: map row r shows slice row r - 1, row 0 never
        /// gets a tile, and _mapCompleted stops a cell from counting twice when it is cleared
        /// again.
        /// </summary>
        private void CreateTile(int gridX, int gridY)
        {
            if (gridY <= 0)
            {
                return;
            }

            //check xy from map to see if empty
            CellContent c = _mapCompleted.Get(gridX, gridY);
            if ((c == null) || (c.Type == GridElement.Empty))
            {
                Tile t = new Tile(_completePieces[gridX, gridY-1], "images/square",1,1);
                t.GridX = gridX;
                t.GridY = gridY;

                _mapCompleted.Set(gridX, gridY, new CellContent(GridElement.Object, null));

                // Inserted at index 0 so tiles draw beneath the pieces.
                _pieces.Children.Insert(0, t);
                _tilesMatched++;
                // Every cell below row 0 is revealed; a map 8 wide and 9 high, for example, needs
                // 8 * 8 = 64 tiles.
                if (_tilesMatched == _mapCompleted.Width * (_mapCompleted.Height-1))
                {
                    FinishedFlipBoard();
                }
            }
        }

        /// <summary>
        /// Starts the win countdown that Update plays out; IsGameOver blocks further clicks.
        /// </summary>
        private void FinishedFlipBoard()
        {
            _finishedTimer = _defaultTimeout;
            IsGameOver = true;
        }

        /// <summary>
        /// Called from outside when time runs out: it stops play at once and raises TimeUp after 50
        /// Update ticks.
        /// </summary>
        public void FinishedTimeUp()
        {
            //set for delay
            _finishedTimeUpTimer = 50;
            IsGameOverLost = true;
        }

        /// <summary>
        /// Runs one fall pass: each piece with an empty cell directly below moves down one row, and
        /// blocks are not Empty, so pieces resting on them stay. Row 0 is then refilled, and when
        /// nothing moved, the pieces that landed during the cascade are checked for new runs.
        /// </summary>
        private void UpdateFallingPieces()
        {
            _currentFalling.Clear();

            // Scanning upward from the second-lowest row lets a whole column above a gap fall in
            // the same pass.
            for (int y = _map.Height - 2; y >= 0; y--)
            {
                for (int x = 0; x < _map.Width; x++)
                {
                    if (_map.Grid[x, y + 1].Type == GridElement.Empty)
                    {
                        var cell = _map.Grid[x, y];
                        if (cell.Content != null)
                        {
                            _currentFalling.Add(cell.Content);
                            cell.Content.Fall();
                            // The cell is cleared in place, so the piece above sees it as empty
                            // later in this scan; FallComplete writes the piece back at its new
                            // position.
                            cell.Type = GridElement.Empty;
                            cell.Content = null;
                        }
                    }
                }
            }

            UpdateHiddenRow();

            // Nothing is falling: the cascade ends unless the landed pieces form new runs, which
            // start another remove and fall round.
            if (_currentFalling.Count == 0)
            {
                UpdateMatches(_lastFallList, false);
                _lastFallList.Clear();
            }
            else
            {
                // Keeps the win countdown from reaching its drop stage while pieces are still
                // falling.
                if (_finishedTimer > 0)
                {
                    _finishedTimer = _defaultTimeout;
                }
            }
        }

        /// <summary>
        /// Fills each empty hidden-row cell with a piece that completes no run, using lowY 0 so the
        /// hidden row itself is part of the test.
        /// </summary>
        private void UpdateHiddenRow()
        {   
            for (int i = 0; i < _map.Width; i++)
            {
                if (_map.Grid[i, 0].Type == GridElement.Empty)
                {
                    bool matched = true;

                    while (matched)
                    {
                        BoardPiece b = CreateRandomPiece(i, 0);

                        if (GetMatches(b, 0).Count == 0)
                        {
                            _pieces.Children.Add(b);
                            matched = false;
                        }
                        else
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds runs of three or more through the changed pieces, leaving out row 0; matched
        /// pieces start shrinking and join _toDelete, and the score and a popup are added. With no
        /// match after a swap, both pieces go back. Returns whether anything matched.
        /// </summary>
        private bool UpdateMatches(List<BoardPiece> changes, bool swapping)
        {
            List<BoardPiece> matches = GetMatches(changes, 1);

            if (matches.Count > 0)
            {
                if (_finishedTimer > 0)
                {
                    _finishedTimer = _defaultTimeout;
                }

                // Bounds track the centres of the matched pieces, 32 pixels in from each piece's
                // position, so the popup can be centred on them.
                double minX = matches[0].x + 32;
                double maxX = matches[0].x + 32;
                double minY = matches[0].y + 32;
                double maxY = matches[0].y + 32;
                ClearSelected();

                foreach (var item in matches)
                {
                    item.Matched();

                    _toDelete.Add(item);

                    ///////////////////////////////////////////
                    //BOUNS XY             
                    if (item.x + 32 < minX)
                    {
                        minX = item.x + 32;
                    }
                    if (item.x + 32 > maxX)
                    {
                        maxX = item.x + 32;
                    }
                    if (item.y + 32 < minY)
                    {
                        minY = item.y + 32;
                    }
                    if (item.y + 32 > maxY)
                    {
                        maxY = item.y + 32;
                    }
                }

                // For example, 3 pieces score 375, 4 score 500 + 200 = 700, 5 score 1125, 6 score
                // 1750 and 7 score 875 + 1500 = 2375; runs that cross can push the count above 5.
                int s = _matchValue * matches.Count;
                switch (matches.Count)
                {
                    case 3: break;
                    case 4:
                        s += 200; break;
                    case 5:
                        s += 500; break;
                    case 6:
                        s += 1000; break;
                    default:
                        s += 1500 ; break;
                }

                Common.PlaySound("bonus1.mp3");
                Score += s;

                var b = new Bonus(s,20);
                // Centres the popup text on the middle of the bounds.
                b.x = minX + ((maxX - minX) * 0.5) - (b.TextWidth * 0.5);
                b.y = minY + ((maxY - minY) * 0.5) - (b.TextHeight * 0.5);
                b.RemoveElement += new GameVisualEventHandler(bonus_RemoveElement);
                _pieces.Children.Add(b);
            }
            else
            {
                // Failed swap: each piece returns to its stored start cell, and its arrival raises
                // SwapResetComplete.
                if (swapping)
                {
                    foreach (var piece in changes)
                    {
                        piece.CancelSwapBegin(piece.SwapStartGridX, piece.SwapStartGridY);

                    }
                }
            }
            return matches.Count > 0;
        }

        /// <summary>
        /// Detaches and removes a finished score popup.
        /// </summary>
        private void bonus_RemoveElement(object sender, GameVisualEventArgs e)
        {
            Bonus b = (Bonus)sender;
            b.Dispose();
            b.RemoveElement -= new GameVisualEventHandler(bonus_RemoveElement);
            _pieces.Children.Remove(b);
        }

        /// <summary>
        /// Checks a single piece; Populate and UpdateHiddenRow use this to reject new pieces.
        /// </summary>
        private List<BoardPiece> GetMatches(BoardPiece piece, int lowY)
        {
            List<BoardPiece> temp = new List<BoardPiece>();
            temp.Add(piece);
            return GetMatches(temp, lowY);
        }

        /// <summary>
        /// Collects, without duplicates, every piece in a horizontal or vertical run of three or
        /// more that passes through any of the changes.
        /// </summary>
        private List<BoardPiece> GetMatches(List<BoardPiece> changes, int lowY)
        {
            List<BoardPiece> matches = new List<BoardPiece>();

            foreach (var item in changes)
            {
                GetMatches(matches, item.GridX, item.GridY, lowY);
            }

            return matches;
        }

        /// <summary>
        /// Checks both axes through one cell; each direction scan walks both ways, so right and
        /// down are enough.
        /// </summary>
        private void GetMatches(List<BoardPiece> matches, int gridX, int gridY, int lowY)
        {
            MatchInDirection(matches, gridX, gridY, 1, 0, lowY);//right
            MatchInDirection(matches, gridX, gridY, 0, 1, lowY);//down
        }

        /// <summary>
        /// Walks against the direction while the type matches to find the run's first cell, then
        /// forwards collecting each same-type piece until it meets another type, an empty cell or
        /// the edge. Runs of three or more are added to matches, and lowY limits how far up the
        /// backward walk goes.
        /// </summary>
        private void MatchInDirection(List<BoardPiece> matches, int startX, int startY, int dirX, int dirY, int lowY)
        {
            List<BoardPiece> temp = new List<BoardPiece>();

            int x = startX;
            int y = startY;
            bool foundMatch = true;
            CellContent start = _map.Get(startX, startY);
            // An empty or block start cell has no run.
            if (start.Content == null)
            {
                return;
            }
            
            CellContent cell;
            int dx = -dirX;
            int dy = -dirY;
            int lastX = x;
            int lastY = y;

            while (foundMatch)
            {
                cell = _map.Get(x, y);
                if (cell.Content != null)
                {
                    if (start.Content.Type != cell.Content.Type)
                    {
                        break;
                    }

                    lastX = x;
                    lastY = y;
                    x += dx;
                    y += dy;
                    // The step went above lowY, so the walk stops with lastY still on the last
                    // cell at or below it; with lowY 1 a vertical run never reaches into row 0.
                    if (y < lowY)
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            // The forward walk starts from the far end just found.
            x = lastX;
            y = lastY;

            while (foundMatch)
            {
                cell = _map.Get(x, y);
                if ((cell != null) && (cell.Content != null))
                {
                    if (start.Content.Type == cell.Content.Type)
                    {
                        if (!temp.Contains(cell.Content))
                        {
                            temp.Add(cell.Content);
                        }
                    }
                    else
                    {
                        //end of block, break...
                        foundMatch = false;
                    }
                }
                else
                {
                    foundMatch = false;
                }

                x += dirX;
                y += dirY;

                // Stopping at row 0 also means a horizontal scan along row 0 collects one piece at
                // most, so the hidden row never matches sideways.
                if (y <= 0)
                {
                    foundMatch = false;
                }
            }

            // Three same-type pieces in a line give temp.Count 3 and are added, while two are
            // ignored.
            if (temp.Count > 2)
            {
                foreach (var item in temp)
                {
                    if (!matches.Contains(item))
                    {
                        matches.Add(item);
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        //EVENTS
        
        private void piece_SwapResetComplete(object sender, GameVisualEventArgs e)
        {
            // The piece has returned after a failed swap: it goes back into the map, is drawn at
            // normal depth and the selection is cleared.
            BoardPiece p = (BoardPiece)sender;
            _map.Set(p.GridX, p.GridY, new CellContent(GridElement.Object, p));

            p.z = 0;

            if (_selected == p)
            {
                ClearSelected();
            }
        }

        private void piece_SwapCompleteCheckMatches(object sender, GameVisualEventArgs e)
        {
            BoardPiece p = (BoardPiece)sender;
            // Each piece is counted once, and the match test waits until both pieces of the swap
            // have finished moving.
            if (!_switchingComplete.Contains(p))
            {
                _map.Set(p.GridX, p.GridY, new CellContent(GridElement.Object, p));
                _switchingComplete.Add(p);
                if (_switchingComplete.Count == _switching.Count)
                {
                    UpdateMatches(_switchingComplete, true);
                }
            }
        }

        private void Board_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void ClearSelected()
        {
            _selected = null;
            _selectedMarker.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// True while any piece is moving, falling, waiting for its cascade to settle or still
        /// shrinking after a match; clicks are ignored then.
        /// </summary>
        private bool IsBusy()
        {
            return ((_activeCount > 0) || (_currentFalling.Count > 0) || (_lastFallList.Count > 0) || (_toDelete.Count > 0));
        }
        /// <summary>
        /// Handles selection and swapping: a first click selects a piece, a click on an orthogonal
        /// neighbour starts a swap, and a click elsewhere either selects a new piece or deselects.
        /// </summary>
        private void Board_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsBusy())
            {
                return;
            }

            if ((_finishedTimeUpTimer > 0) || (_finishedTimer > 0) || (IsGameOver) || (IsGameOverLost))
            {
                return;
            }

            Point p = e.GetPosition(this);
            int gridX = (int)(p.X / PathFindingMap.CellWidth);
            // Adds 1 because visible row r is map row r + 1, so the hidden row 0 cannot be
            // clicked.
            int gridY = (int)(p.Y / PathFindingMap.CellHeight)+1;
            CellContent sel = _map.Get(gridX, gridY);
            if ((sel != null) && (sel.Type == GridElement.Block))
            {
                //clicked block
                return;
            }
            if ((sel == null) || (sel.Type == GridElement.Empty))
            {
                return;
            }

            if (_selected == null)
            {
                _selected = _map.Get(gridX, gridY).Content;
                _selectedMarker.Visibility = System.Windows.Visibility.Visible;
                _selectedX = gridX; 
                _selectedY = gridY;

                Canvas.SetLeft(_selectedMarker, gridX * PathFindingMap.CellWidth);
                // The marker is drawn at the visible row, one above the map row.
                Canvas.SetTop(_selectedMarker, (gridY-1) * PathFindingMap.CellHeight);

            }
            else

            {
                //test swap full
                if ((gridY == _selectedY - 1 || gridY == _selectedY + 1) && (gridX == _selectedX) ||
                    (gridX == _selectedX - 1 || gridX == _selectedX + 1) && (gridY == _selectedY))
                {
                    //swap!
                    _switchingComplete.Clear();
                    // && binds tighter than ||, so the test above accepts exactly the four
                    // orthogonal neighbours of the selected cell; both pieces are recorded so the
                    // match check waits for both to arrive.
                    _switching.Clear();
                    _switching.Add(_selected);
                    _switching.Add(sel.Content);

                    //assuming its not empty as per above check
                    _selected.z = 1;

                    // Each piece moves to the other's cell, and the selected piece has z 1 so it
                    // draws on top while they cross.
                    _selected.SwapBegin(gridX, gridY);
                    sel.Content.SwapBegin(_selected.GridX, _selected.GridY);
                }
                else
                {
                    // A cell in another row and column: the selection is cleared and the handler
                    // reruns so this click selects the new piece.
                    if (gridX != _selectedX && gridY != _selectedY)
                    {
                        _selected = null;
                        Board_MouseLeftButtonDown(sender, e);//rerun again; unselect and select next
                    }
                    else
                    {
                        // The same row or column but not adjacent, including the selected cell
                        // itself, just deselects.
                        _selected = null;
                        _selectedMarker.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            }
        }
    }
}
