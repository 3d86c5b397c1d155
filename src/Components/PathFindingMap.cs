/*
 * Holds a fixed 8-by-9 grid of CellContent and answers board queries on it. It can find the cell
 * that holds a piece, collect non-empty neighbours, test a straight line of walkable cells and
 * find a route with A* search. A cell is walkable when its Type is in WalkableTypes, so callers
 * must fill the grid (through Set or Grid) and the walkable list before querying. FindPath builds
 * CellRef nodes linked by Parent and returns the node at the target, or null when no route exists.
 * PathFindingIgnore supplies cells that the search treats as already closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Jewel.Components
{
    public class PathFindingMap
    {
        public const int CellWidth = 64;
        public const int CellHeight = 64;

        public CellContent[,] Grid { get; set; }

        public int Width { get { return _width; } }
        public int Height { get { return _height; } }

        public List<GridElement> WalkableTypes { get; set; }

        /// <summary>
        /// Matched by Index against FindPath's closed list when the ignore list is used, so these
        /// cells are never entered; an ignored target can't be reached.
        /// </summary>
        public List<CellRef> PathFindingIgnore { get; set; }

        protected int _width = 0;
        protected int _height = 0;

        public PathFindingMap()
        {
            _width = 8;  // 2 more than visuall to have a -1/+1 in reoutines
            _height = 9; // 2 more than visuall to have a -1/+1 in reoutines
            // Every cell starts null, so the grid must be filled before GetAdjacentCells,
            // IsCellWalkable or FindPath read a cell's Type.
            Grid = new CellContent[_width, _height];

            WalkableTypes = new List<GridElement>();

            PathFindingIgnore = new List<CellRef>();
        }

        /// <summary>
        /// Scans rows top to bottom and each row left to right, stopping at the first cell whose
        /// Content equals the piece by ==; null cells are skipped, and x and y stay -1 when nothing
        /// matches.
        /// </summary>
        public void GetCellForContent(BoardPiece content, out int x, out int y)
        {
            x = -1; y = -1;

            int _x;
            int _y;
            bool _found = false;

            for (_y = 0; _y < this.Height && !_found; _y++)
            {
                for (_x = 0; _x < this.Width && !_found; _x++)
                {
                    if (Grid[_x, _y] != null)
                    {
                        if (Grid[_x, _y].Content == content)
                        {
                            x = _x;
                            y = _y;
                            _found = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cell itself plus its four orthogonal neighbours, in the order up, left,
        /// self, right, down. Interior cells (at least one away from every edge) are read straight
        /// from Grid and kept when their Type is not Empty. Border cells are tested through Get,
        /// which never indexes outside the grid, and are kept when Content is not null; here the
        /// filter is on Content rather than Type.
        /// </summary>
        public List<CellContent> GetAdjacentCells(int x, int y) 
        { 
            List<CellContent> contents = new List<CellContent>();
            if (x >= 1 && x < Width - 1 && y >= 1 && y < Height - 1)
            {
                if (Grid[x, y - 1].Type != GridElement.Empty) contents.Add(Grid[x, y - 1]);
                if (Grid[x - 1, y].Type != GridElement.Empty) contents.Add(Grid[x - 1, y]);
                if (Grid[x, y].Type != GridElement.Empty) contents.Add(Grid[x, y]);
                if (Grid[x + 1, y].Type != GridElement.Empty) contents.Add(Grid[x + 1, y]);
                if (Grid[x, y + 1].Type != GridElement.Empty) contents.Add(Grid[x, y + 1]);
            }
            else
            {
                if (Get(x, y - 1).Content != null) contents.Add(Grid[x, y - 1]);
                if (Get(x - 1, y).Content != null) contents.Add(Grid[x - 1, y]);
                if (Get(x, y).Content != null) contents.Add(Grid[x, y]);
                if (Get(x + 1, y).Content != null) contents.Add(Grid[x + 1, y]);
                if (Get(x, y + 1).Content != null) contents.Add(Grid[x, y + 1]);
            }

            return contents; 
        }

        /// <summary>
        /// Collects non-empty cells in the square of side 2*radius+1 centred on (x,y), centre
        /// included, row by row. Radius 1 on an interior cell uses the unrolled reads; otherwise
        /// the loop clips to the grid, e.g. radius 2 at (0,0) scans -2..2 on each axis but reads
        /// only the 3-by-3 block 0..2. Radius 0 yields just the centre if it isn't Empty.
        /// </summary>
        public List<CellContent> GetAdjacentCells(int x, int y, int radius)
        {
            List<CellContent> contents = new List<CellContent>();

            if (x >= 1 && x < Width - 1 && y >= 1 && y < Height - 1 && radius == 1)
            {
                if (Grid[x - 1, y - 1].Type != GridElement.Empty) contents.Add(Grid[x - 1, y - 1]);
                if (Grid[x, y - 1].Type != GridElement.Empty) contents.Add(Grid[x, y - 1]);
                if (Grid[x + 1, y - 1].Type != GridElement.Empty) contents.Add(Grid[x + 1, y - 1]);
                if (Grid[x - 1, y].Type != GridElement.Empty) contents.Add(Grid[x - 1, y]);
                if (Grid[x, y].Type != GridElement.Empty) contents.Add(Grid[x, y]);
                if (Grid[x + 1, y].Type != GridElement.Empty) contents.Add(Grid[x + 1, y]);
                if (Grid[x - 1, y + 1].Type != GridElement.Empty) contents.Add(Grid[x - 1, y + 1]);
                if (Grid[x, y + 1].Type != GridElement.Empty) contents.Add(Grid[x, y + 1]);
                if (Grid[x + 1, y + 1].Type != GridElement.Empty) contents.Add(Grid[x + 1, y + 1]);
            }
            else
            {
                int _sx = x - radius;
                int _sy = y - radius;
                int _ex = x + radius;
                int _ey = y + radius;

                for (int _y = _sy; _y <= _ey; _y++)
                {
                    for (int _x = _sx; _x <= _ex; _x++)
                    {
                        if (_x < 0 || _x >= _width || _y < 0 || _y >= _height) { continue; }

                        if (Grid[_x, _y].Type != GridElement.Empty) contents.Add(Grid[_x, _y]);
                    }
                }
            }
            return contents;
        }

        /// <summary>
        /// Walks a Bresenham-style line from (x1,y1) towards (x2,y2) and returns false at the first
        /// cell IsCellWalkable rejects. It steps once per unit along the longer axis and adds a
        /// step on the shorter axis whenever the accumulated dither reaches the longer length. The
        /// start cell is checked but the end cell is not, and equal points return true without
        /// checking anything.
        /// </summary>
        public bool TestLOS(int x1, int y1, int x2, int y2)
        {
            double dx = Math.Abs(x2 - x1);
            double dy = Math.Abs(y2 - y1);
            
            int _x = x1;
            int _y = y1;
            int _sx = 0;
            int _sy = 0;
            int _si = 0;
            int _sj = 0;
            
            // _sx/_sy are the step on the major axis and _si/_sj the extra step on the minor axis;
            // one of each pair is zeroed below once the major axis is known.
            if (x2 >= x1) { _si = 1; _sx = 1; } else { _si = -1; _sx = -1; }
            if (y2 >= y1) { _sj = 1; _sy = 1; } else { _sj = -1; _sy = -1; }

            double diff;
            double dither;
            double ditherStep;
            double tiles;

            // Example (1,1) to (4,2): dx 3, dy 1, so x is major with diff 3, dither 1.5, step 1.
            // Check (1,1), dither 2.5, move to (2,1); check (2,1), dither 3.5 reaches 3 so dither
            // 0.5 and y steps, giving (3,2); check (3,2), end at (4,2) unchecked. Ties take this
            // branch and step diagonally every time.
            if (dx >= dy)
            {
                _si = 0;
                _sy = 0;
                diff = dx;
                dither = dx / 2;
                ditherStep = dy;
                tiles = dx;
            }
            else
            {
                _sx = 0;
                _sj = 0;
                diff = dy;
                dither = dy / 2;
                ditherStep = dx;
                tiles = dy;
            }

            for (int t = 0; t < tiles; t++)
            {
                if (!IsCellWalkable(_x, _y)) { return false; }

                dither += ditherStep;
                if (dither >= diff)
                {
                    dither -= diff;
                    _x += _si;
                    _y += _sj;
                }
                _x += _sx;
                _y += _sy;
            }
            return true;
        }

        /// <summary>
        /// Runs the search with PathFindingIgnore applied.
        /// </summary>
        public CellRef FindPath(int x, int y, int targetX, int targetY)
        {
            return FindPath(x, y, targetX, targetY, true);
        }

        /// <summary>
        /// A* over 8-connected moves: orthogonal steps cost 10, diagonals 14, and the heuristic is
        /// Manhattan distance times 10. Each round moves the open node with the lowest FCost to the
        /// closed list and returns it if it is the target. Otherwise each neighbour admitted by the
        /// CellRef overload of Get and not yet closed is added to open, or offered to DetermineBest
        /// if already open. The result's Parent chain leads back to the start node, whose Parent is
        /// null.
        /// </summary>
        public CellRef FindPath(int x, int y, int targetX, int targetY, bool useIgnoreList)
        {
            List<CellRef> _open = new List<CellRef>();
            List<CellRef> _closed = new List<CellRef>();

            CellRef _temp;
            // Nodes are keyed by Index = y * width + x, e.g. (3,2) gives 2*8+3 = 19; every list
            // lookup compares this Index, not object identity.
            CellRef _current = new CellRef(null, (y * _width) + x, x, y, 0, 0);
            CellRef _best = null;

            int _currentLowCost;

            _open.Add(_current);


            if (useIgnoreList)
            {
                _closed.AddRange(PathFindingIgnore);
            }
            
            while (_current != null)
            {
                // Starting value for the minimum search; _current is cleared so that an empty open
                // list ends the loop with a null result.
                _currentLowCost = 999999;
                _current = null;

                // The <= comparison makes ties go to the last of the equal-cost nodes in list
                // order.
                foreach (CellRef _cell in _open)
                {
                    if (_cell.FCost <= _currentLowCost)
                    {
                        _currentLowCost = _cell.FCost;
                        _current = _cell;
                    }
                }

                if (_current == null) { break; }

                int _idx = IndexOfCell(_open, _current.Index);
                if (_idx >= 0) _open.RemoveAt(_idx);
                _closed.Add(_current);

                // The target is tested when it leaves the open list, not when it is added, so the
                // node returned carries the cheapest parent found by then.
                if (_current.X == targetX && _current.Y == targetY)
                {
                    _best = _current;
                    break;
                }

                #region X-1, Y -1
                // Diagonal moves pass the two orthogonal cells sharing the corner, here (x, y-1)
                // and (x-1, y); Get rejects the diagonal unless both are walkable, so a path never
                // cuts past a blocked corner.
                _temp = Get(_current, _current.X - 1, _current.Y - 1, 14, targetX, targetY, _current.X - 0, _current.Y - 1, _current.X - 1, _current.Y - 0);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X, Y -1
                // Orthogonal moves pass -1 as the first dependency so Get skips the corner check.
                _temp = Get(_current, _current.X - 0, _current.Y - 1, 10, targetX, targetY, -1, -1, -1, -1);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X+1, Y -1
                _temp = Get(_current, _current.X + 1, _current.Y - 1, 14, targetX, targetY, _current.X + 0, _current.Y - 1, _current.X + 1, _current.Y - 0);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X-1, Y -0
                _temp = Get(_current, _current.X - 1, _current.Y - 0, 10, targetX, targetY, -1, -1, -1, -1);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X+1, Y -0
                _temp = Get(_current, _current.X + 1, _current.Y - 0, 10, targetX, targetY, -1, -1, -1, -1);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X-1, Y +1
                _temp = Get(_current, _current.X - 1, _current.Y + 1, 14, targetX, targetY, _current.X - 1, _current.Y + 0, _current.X - 0, _current.Y + 1);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X, Y +1
                _temp = Get(_current, _current.X - 0, _current.Y + 1, 10, targetX, targetY, -1, -1, -1, -1);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
                #region X+1, Y +1
                _temp = Get(_current, _current.X + 1, _current.Y + 1, 14, targetX, targetY, _current.X + 1, _current.Y + 0, _current.X + 0, _current.Y + 1);
                if (_temp != null && !ContainsCell(_closed, _temp.Index))
                {
                    if (!ContainsCell(_open, _temp.Index))
                    {
                        _open.Add(_temp);
                    }
                    else
                    {
                        DetermineBest(GetCellAtIndex(_open, _temp.Index), _temp);
                    }
                }
                #endregion
            }
            return _best;
        }

        private CellRef GetCellAtIndex(List<CellRef> cells, int index)
        {
            int _index = IndexOfCell(cells, index);
            if (_index >= 0) { return cells[_index]; }
            return null;
        }

        private bool ContainsCell(List<CellRef> cells, int index)
        {
            return (IndexOfCell(cells, index) >= 0);
        }

        /// <summary>
        /// Linear scan returning the position of the first node with the given Index, or -1;
        /// GetCellAtIndex and ContainsCell build on it.
        /// </summary>
        private int IndexOfCell(List<CellRef> cells, int index)
        {
            int result = -1;

            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i].Index == index)
                {
                    result = i;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Off-grid coordinates give a fresh Empty CellContent built with null content instead of
        /// throwing; it is not stored, so changes to it don't reach Grid.
        /// </summary>
        public CellContent Get(int x, int y)
        {
            if (x < 0 || x >= _width || y < 0 || y >= _height) { return new CellContent(GridElement.Empty, null); }

            return Grid[x, y];
        }

        /// <summary>
        /// Off-grid writes are ignored. The previous content is disposed before replacement, so a
        /// replaced CellContent must not be used afterwards.
        /// </summary>
        public void Set(int x, int y, CellContent content)
        {
            if (x < 0 || x >= _width || y < 0 || y >= _height) { return; }

            if (Grid[x, y] != null) { Grid[x, y].Dispose(); }
            Grid[x, y] = content;
        }

        /// <summary>
        /// Off-grid cells are never walkable; otherwise the cell's Type must be in WalkableTypes.
        /// Both TestLOS and FindPath rely on this.
        /// </summary>
        public bool IsCellWalkable(int x, int y)
        {
            if (x < 0 || x >= _width || y < 0 || y >= _height) { return false; }

            return WalkableTypes.Contains(Grid[x, y].Type);
        }

        /// <summary>
        /// On a strictly lower GCost the existing open node is re-parented and takes the new cost,
        /// staying in the open list in place of the new node; an equal or higher cost changes
        /// nothing.
        /// </summary>
        private void DetermineBest(CellRef existingCell, CellRef newCell)
        {
            if (newCell.GCost < existingCell.GCost)
            {
                existingCell.Parent = newCell.Parent;
                existingCell.GCost = newCell.GCost;
            }
        }

        /// <summary>
        /// Builds a neighbour node or returns null when the cell can't be entered. The target is
        /// admitted even when its Type isn't walkable, so a path can end on an occupied cell, but a
        /// diagonal step onto it still needs both corner cells walkable. G is the step cost plus
        /// the parent's G; e.g. parent G 10, diagonal to (2,2), target (5,4) gives G 24 and H
        /// (3+2)*10 = 50.
        /// </summary>
        private CellRef Get(CellRef parent, int x, int y, int gCost, int targetX, int targetY, int dep1x, int dep1y, int dep2x, int dep2y)
        {
            bool _walkable = (x == targetX && y == targetY) || IsCellWalkable(x, y);
            
            if (_walkable)
            {
                if (dep1x >= 0)
                {
                    if (!IsCellWalkable(dep1x, dep1y) || !IsCellWalkable(dep2x, dep2y)) { return null; }
                }

                int _dx = targetX - x;
                int _dy = targetY - y;
                if (_dx < 0) { _dx = -_dx; }
                if (_dy < 0) { _dy = -_dy; }

                return new CellRef(parent, (y * _width) + x, x, y, gCost + (parent != null ? parent.GCost : 0), (_dx + _dy) * 10);
            }
                
            return null;
        }
    }
}
