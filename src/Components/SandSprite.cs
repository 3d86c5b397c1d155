/*
 * Simulates falling sand on a pixel bitmap and tallies the grains that come to rest over marked
 * regions. BlitAndStore stamps a sprite into the bitmap: wall-colored pixels become walls,
 * fill-colored pixels only write a region code into PlatformSprite, and every other unmasked pixel
 * becomes a grain added to its row's list in _particles. Setup sets the transparent background
 * that the simulation treats as empty space. Each Update walks the row lists from the bottom up
 * and lets each grain drop one row, straight down or diagonally, into a background pixel. Grains
 * that cannot move are counted in FullParticles under the PlatformSprite code of the last
 * down-right cell they tested.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;


namespace Jewel.Components
{
    /// <summary>
    /// A grain is known only by its linear pixel index (row * PixelWidth + column) into
    /// Bitmap.Pixels, and its color lives in the bitmap itself. Moving a grain therefore means
    /// copying that pixel to the new index and writing background over the old one. Bitmap and
    /// PlatformSprite have the same size, so one index addresses the same cell in both.
    /// </summary>
    public class SandSprite : Sprite
    {
        /// <summary>
        /// Row-indexed lists of grain pixel indices: _particles[r] holds the grains whose pixel
        /// lies in row r. A grain that falls is removed from its row's list and inserted into the
        /// next row's list in the same step.
        /// </summary>
        private List<int>[] _particles = null;
        /// <summary>
        /// _pixelLeftN is the step from a pixel to the one a row lower and N columns left
        /// (PixelWidth - N). With PixelWidth 320 and p = 1000 (row 3, column 40), p + _pixelLeft2 =
        /// 1318, which is row 4, column 38.
        /// </summary>
        private int _pixelLeft6;
        private int _pixelLeft5;
        private int _pixelLeft4;
        private int _pixelLeft3;
        private int _pixelLeft2;
        private int _pixelLeft1;
        /// <summary>
        /// _pixelRightN is the step to the pixel a row lower and N columns right (PixelWidth + N).
        /// With the same numbers, p + _pixelRight3 = 1323, which is row 4, column 43.
        /// </summary>
        private int _pixelRight6;
        private int _pixelRight5;
        private int _pixelRight4;
        private int _pixelRight3;
        private int _pixelRight2;
        private int _pixelRight1;

        /// <summary>
        /// Setup replaces this with fully transparent. This default is only seen if Background is
        /// read before Setup runs.
        /// </summary>
        private Color _background = Colors.White;
        private Color _color = Colors.Green;
        private int _height = 0;
        private int _width = 0;
        /// <summary>
        /// Length of FullParticles. Every nonnegative code that BlitAndStore writes into
        /// PlatformSprite is used directly as an index into FullParticles, so those codes must stay
        /// below this value.
        /// </summary>
        private int _maxSandTypes = 10;
        private int _slowTimer = 0;
        /// <summary>
        /// Creates the sand bitmap and an equally sized PlatformSprite, so pixel indices computed
        /// against Bitmap are also valid in PlatformSprite.Bitmap.
        /// </summary>
        public SandSprite(int width, int height)
        {
            _particles = new List<int>[height];
            Bitmap = new WriteableBitmap(width, height);
            PlatformSprite = new Sprite(width, height);
            _height = height - 1;
            _width = width;
            for (int index = 0; index < height; index++)
            {
                // This is only an initial capacity; a row's list grows as grains are blitted into
                // it or fall into it.
                _particles[index] = new List<int>(40);
            }
            Count = 0;
            // The neighbor offsets depend only on the bitmap width, so they are fixed once at
            // construction.
            _pixelLeft1 = Bitmap.PixelWidth - 1;
            _pixelLeft2 = Bitmap.PixelWidth - 2;
            _pixelLeft3 = Bitmap.PixelWidth - 3;
            _pixelLeft4 = Bitmap.PixelWidth - 4;
            _pixelLeft5 = Bitmap.PixelWidth - 5;
            _pixelLeft6 = Bitmap.PixelWidth - 6;
            _pixelRight1 = Bitmap.PixelWidth + 1;
            _pixelRight2 = Bitmap.PixelWidth + 2;
            _pixelRight3 = Bitmap.PixelWidth + 3;
            _pixelRight4 = Bitmap.PixelWidth + 4;
            _pixelRight5 = Bitmap.PixelWidth + 5;
            _pixelRight6 = Bitmap.PixelWidth + 6;
        }
        



        /// <summary>
        /// Drops the row lists and FullParticles and disposes PlatformSprite. Update and
        /// BlitAndStore dereference _particles, so neither may run after this.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _particles = null;
            PlatformSprite.Dispose();
            FullParticles = null;
        }

        /// <summary>
        /// Per-pixel region map parallel to Bitmap. BlitAndStore writes 0 for wall pixels and a
        /// Sprite.Platform*Code for fill pixels. The UpdateLine methods read it to pick which
        /// FullParticles slot a resting grain increments, and negative entries are never counted.
        /// </summary>
        public Sprite PlatformSprite { get; set; }
        
        /// <summary>
        /// Each UpdateLine call adds the number of grains still on its row after the pass. Update
        /// does not reset it, so it accumulates across Update calls unless it is set through the
        /// public setter.
        /// </summary>
        public int Count { get; set; }

        public Color Background
        {
            get { return _background; }
        }

        /// <summary>
        /// Sets the color the simulation treats as empty space to fully transparent, passes it to
        /// Clear, creates FullParticles and fills PlatformSprite with Sprite.MaskColor. Grains only
        /// move into pixels exactly equal to this background, so this must run before sand is
        /// blitted and updated.
        /// </summary>
        public void Setup(Color color)
        {
            _background = Color.FromArgb(0, 0, 0, 0);
            _color = color;
            Clear(_background);
            FullParticles = new int[_maxSandTypes];
            // Cells that BlitAndStore never marks keep this value. Only cells holding a
            // nonnegative value feed FullParticles.
            PlatformSprite.Clear(Sprite.MaskColor);


        }
        /// <summary>
        /// Advances the simulation one step. It packs the colors it compares against, recreates
        /// FullParticles, runs one UpdateLine variant on every row from row Length-3 up to row 0,
        /// and finally invalidates the bitmap.
        /// </summary>
        public override void Update(SandSprite source)
        {
            // Colors are packed as A<<24 | R<<16 | G<<8 | B, the same layout as the ints in
            // Bitmap.Pixels, so each neighbor test is a single int comparison.
            int background = (_background.A << 24) | (_background.R << 16) | (_background.G << 8) | _background.B;
            int maskColor = (MaskColor.A << 24) | (MaskColor.R << 16) | (MaskColor.G << 8) | MaskColor.B;
            // Pixels of this color stop the sideways search in the UpdateLine methods.
            int platformColor = (WallColor.A << 24) | (WallColor.R << 16) | (WallColor.G << 8) | WallColor.B;
            if (_slowTimer > 0)
            {
                _slowTimer--;
            }
            else
            {
                _slowTimer = 10;
            }
            // A fresh array is created each step, so after Update FullParticles holds only this
            // step's resting-grain counts.
            FullParticles = new int[_maxSandTypes];
            NonFullParticles = 0;
            // Rows are visited bottom-up, so a grain moved into row r+1 is not moved again in the
            // same step; it falls at most one row per Update. Starting at Length-3 keeps every
            // read, up to one row plus five columns past p, inside the bitmap, and grains in the
            // last two rows never move. With 100 rows the groups start at 97, 89, ..., 1; the last
            // group handles rows 1 and 0, and its six negative rows return at once.
            for (int index = _particles.Length - 3; index >= 0; index -= 8)
            {
                // The variants repeat every four rows as 1, 3, 2, 4, so neighboring rows spread
                // sand sideways by different maximum distances: five columns for UpdateLine1, four
                // for UpdateLine2, three for UpdateLine3 and one for UpdateLine4.
                UpdateLine1(index - 0, background, maskColor, platformColor);
                UpdateLine3(index - 1, background, maskColor, platformColor);
                UpdateLine2(index - 2, background, maskColor, platformColor);
                UpdateLine4(index - 3, background, maskColor, platformColor);
                UpdateLine1(index - 4, background, maskColor, platformColor);
                UpdateLine3(index - 5, background, maskColor, platformColor);
                UpdateLine2(index - 6, background, maskColor, platformColor);
                UpdateLine4(index - 7, background, maskColor, platformColor);

            }
            // Marks the bitmap for redraw once all pixel writes of this step are done.
            Bitmap.Invalidate();
        }

        /// <summary>
        /// Indexed by PlatformSprite code. Each slot holds the number of grains that could not move
        /// in the latest Update and whose last tested down-right cell carries that code.
        /// </summary>
        public int[] FullParticles { get; set; }

        public int NonFullParticles { get; set; }






        /// <summary>
        /// Tries to move each grain of row lineNo one row down: straight down first, then down-left
        /// and down-right alternately at distances 1 to 5. It goes to a farther distance only while
        /// neither cell at the current distance is a wall, and the first background cell wins. A
        /// grain that finds no cell stays put and is counted under the code of the last down-right
        /// cell it tested.
        /// </summary>
        private void UpdateLine1(int lineNo, int background, int maskColor, int platformColor)
        {
            // Update's last group of eight rows can reach below row 0; those calls do nothing.
            if (lineNo < 0) { return; }
            int p;
            int newP;
            int pOriginal;
            int newPlatformValue;

            // Always a real row, since Update never passes a row beyond Length-3.
            int nextLineNo = lineNo + 1;
            List<int> particles = _particles[lineNo];
            List<int> newParticles;
            newParticles = _particles[nextLineNo];
            // Row-dependent insertion mask, from 0 to 3. Count & lineAndAdd never exceeds Count,
            // so Insert always gets a valid index. For example, row 6 gives 2: with 5 grains in
            // the next row, 5 & 2 = 0 puts the grain first, and with 7 grains, 7 & 2 = 2.
            int lineAndAdd = lineNo & 3;
            // Used for left moves, while straight-down and right moves use lineAndAdd. Below 256
            // grains, Count & 255 equals Count and appends. Above that it wraps, e.g. 300 & 255 =
            // 44, which is still never past Count.
            int limit = 255;
            // Walks backwards so that RemoveAt only shifts entries already visited.
            for (int index = particles.Count - 1; index >= 0; index--)
            {
                p = particles[index];
                newP = p + Bitmap.PixelWidth;
                // Saved before the old pixel is overwritten with background, then written at the
                // destination.
                pOriginal = Bitmap.Pixels[p];
                // Falling straight down has priority over any diagonal move.
                if (Bitmap.Pixels[newP] == background)
                {
                    Bitmap.Pixels[p] = background;
                    particles.RemoveAt(index);
                    // Only the order of the next row's list changes here. That row was already
                    // processed, so the order takes effect next step, where list order decides
                    // which grain claims a shared empty cell first.
                    newParticles.Insert(newParticles.Count & lineAndAdd, newP);
                    Bitmap.Pixels[newP] = pOriginal;
                } else
                {
                    // Down-left at distance 1. newP is reused for the left candidate at each
                    // distance.
                    newP = p + _pixelLeft1;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        // newPlatformValue holds the down-right candidate. When no move succeeds,
                        // it is also the cell whose PlatformSprite code gets counted.
                        newPlatformValue = p + _pixelRight1;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else if (Bitmap.Pixels[newP] != platformColor && Bitmap.Pixels[newPlatformValue] != platformColor)
                        {
                            // Reached only when both distance-1 cells are occupied and neither is
                            // a wall. The same wall test gates every farther distance, so a wall
                            // on either side ends the search in both directions.
                            newP = p + _pixelLeft2;
                            if (Bitmap.Pixels[newP] == background)
                            {
                                Bitmap.Pixels[p] = background;
                                particles.RemoveAt(index);
                                newParticles.Insert(newParticles.Count & limit, newP);
                                Bitmap.Pixels[newP] = pOriginal;
                            }
                            else
                            {
                                newPlatformValue = p + _pixelRight2;
                                if (Bitmap.Pixels[newPlatformValue] == background)
                                {
                                    Bitmap.Pixels[p] = background;
                                    particles.RemoveAt(index);
                                    newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                                    Bitmap.Pixels[newPlatformValue] = pOriginal;
                                }
                                else if (Bitmap.Pixels[newP] != platformColor && Bitmap.Pixels[newPlatformValue] != platformColor)
                                {
                                    // Distance 3, reached only if neither distance-2 cell is a
                                    // wall.
                                    newP = p + _pixelLeft3;
                                    if (Bitmap.Pixels[newP] == background)
                                    {
                                        Bitmap.Pixels[p] = background;
                                        particles.RemoveAt(index);
                                        newParticles.Insert(newParticles.Count & limit, newP);
                                        Bitmap.Pixels[newP] = pOriginal;
                                    }
                                    else
                                    {
                                        newPlatformValue = p + _pixelRight3;
                                        if (Bitmap.Pixels[newPlatformValue] == background)
                                        {
                                            Bitmap.Pixels[p] = background;
                                            particles.RemoveAt(index);
                                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                                        }
                                        else if (Bitmap.Pixels[newP] != platformColor && Bitmap.Pixels[newPlatformValue] != platformColor)
                                        {
                                            // Distance 4, reached only if neither distance-3 cell
                                            // is a wall.
                                            newP = p + _pixelLeft4;
                                            if (Bitmap.Pixels[newP] == background)
                                            {
                                                Bitmap.Pixels[p] = background;
                                                particles.RemoveAt(index);
                                                newParticles.Insert(newParticles.Count & limit, newP);
                                                Bitmap.Pixels[newP] = pOriginal;
                                            }
                                            else
                                            {
                                                newPlatformValue = p + _pixelRight4;
                                                if (Bitmap.Pixels[newPlatformValue] == background)
                                                {
                                                    Bitmap.Pixels[p] = background;
                                                    particles.RemoveAt(index);
                                                    newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                                                    Bitmap.Pixels[newPlatformValue] = pOriginal;
                                                }
                                                else if (Bitmap.Pixels[newP] != platformColor && Bitmap.Pixels[newPlatformValue] != platformColor)
                                                {
                                                    // Distance 5 is the farthest this variant tries.
                                                    newP = p + _pixelLeft5;
                                                    if (Bitmap.Pixels[newP] == background)
                                                    {
                                                        Bitmap.Pixels[p] = background;
                                                        particles.RemoveAt(index);
                                                        newParticles.Insert(newParticles.Count & limit, newP);
                                                        Bitmap.Pixels[newP] = pOriginal;
                                                    }
                                                    else
                                                    {
                                                        newPlatformValue = p + _pixelRight5;
                                                        if (Bitmap.Pixels[newPlatformValue] == background)
                                                        {
                                                            Bitmap.Pixels[p] = background;
                                                            particles.RemoveAt(index);
                                                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                                                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                                                        }
                                                        else
                                                        {
                                                            // All cells up to distance 5 are occupied, so the
                                                            // grain rests and is counted under the code of the
                                                            // down-right cell at distance 5.
                                                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                                                            {
                                                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // A wall at distance 4 ended the search, so the
                                                    // count uses the down-right cell at distance 4.
                                                    if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                                                    {
                                                        FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A wall at distance 3 ended the search; the
                                            // down-right cell at distance 3 supplies the code.
                                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                                            {
                                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A wall at distance 2 ended the search; the down-right cell
                                    // at distance 2 supplies the code.
                                    if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                                    {
                                        FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A wall right beside the grain's path ended the search; the adjacent
                            // down-right cell supplies the code.
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }

                }
            }
            // Adds the grains still in this row, which are the ones that did not move, since
            // grains from the row above only arrive later in Update.
            Count += particles.Count;
        }

        /// <summary>
        /// Uses the same straight-down-first rule as UpdateLine1, but the sideways move is a single
        /// jump. It tests only the pair at the distance of the nearest down-diagonal wall, capped
        /// at 4, and skips nearer cells. Example: a wall down-right at distance 3 and none on the
        /// left means distance 3 is tested; down-left 3 is taken if empty, otherwise the grain
        /// rests because down-right 3 is the wall.
        /// </summary>
        private void UpdateLine2(int lineNo, int background, int maskColor, int platformColor)
        {
            if (lineNo < 0) { return; }
            int p;
            int newP;
            int pOriginal;
            int newPlatformValue;
            int nextLineNo = lineNo + 1;
            List<int> particles = _particles[lineNo];
            List<int> newParticles;
            newParticles = _particles[nextLineNo];
            int lineAndAdd = lineNo & 3;
            int limit = 255;
            for (int index = particles.Count - 1; index >= 0; index--)
            {
                p = particles[index];
                newP = p + Bitmap.PixelWidth;
                pOriginal = Bitmap.Pixels[p];
                if (Bitmap.Pixels[newP] == background)
                {
                    Bitmap.Pixels[p] = background;
                    particles.RemoveAt(index);
                    newParticles.Insert(newParticles.Count & lineAndAdd, newP);
                    Bitmap.Pixels[newP] = pOriginal;
                }
                else if (Bitmap.Pixels[p + _pixelLeft1] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight1] != platformColor &&
                        Bitmap.Pixels[p + _pixelLeft2] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight2] != platformColor &&
                        Bitmap.Pixels[p + _pixelLeft3] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight3] != platformColor
                    )
                {
                    // No wall within three columns on either side, so only the pair at distance 4
                    // is tried; an empty cell at distance 1 to 3 is not taken.
                    newP = p + _pixelLeft4;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        // Down-right 4 is tried only after down-left 4 was occupied.
                        newPlatformValue = p + _pixelRight4;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }
                }
                else if (Bitmap.Pixels[p + _pixelLeft1] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight1] != platformColor &&
                        Bitmap.Pixels[p + _pixelLeft2] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight2] != platformColor)

                {
                    // Nearest wall at distance 3, so on the wall's side only the wall cell itself
                    // is tested, and that test fails.
                    newP = p + _pixelLeft3;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        // Down-right at distance 3; if it is occupied, the grain rests.
                        newPlatformValue = p + _pixelRight3;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }

                }
                else if (Bitmap.Pixels[p + _pixelLeft1] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight1] != platformColor)
                {
                    // Nearest wall at distance 2, so the pair at distance 2 is tried.
                    newP = p + _pixelLeft2;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        newPlatformValue = p + _pixelRight2;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }
                }
                else
                {
                    // A wall at distance 1 on either side falls back to the adjacent pair, as in
                    // UpdateLine4.
                    newP = p + _pixelLeft1;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        newPlatformValue = p + _pixelRight1;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }

                }
            }
            // Grains that did not move stay on this row and are added to Count.
            Count += particles.Count;
        }

        /// <summary>
        /// Like UpdateLine2, but the jump is capped at distance 3. If both sides are wall-free
        /// within two columns, distance 3 is tested; a wall at distance 2 means distance 2 is
        /// tested; a wall at distance 1 means distance 1 is tested.
        /// </summary>
        private void UpdateLine3(int lineNo, int background, int maskColor, int platformColor)
        {
            if (lineNo < 0) { return; }
            int p;
            int newP;
            int pOriginal;
            int newPlatformValue;
            int nextLineNo = lineNo + 1;
            List<int> particles = _particles[lineNo];
            List<int> newParticles;
            newParticles = _particles[nextLineNo];
            int lineAndAdd = lineNo & 3;
            int limit = 255;
            for (int index = particles.Count - 1; index >= 0; index--)
            {
                p = particles[index];
                newP = p + Bitmap.PixelWidth;
                pOriginal = Bitmap.Pixels[p];
                if (Bitmap.Pixels[newP] == background)
                {
                    Bitmap.Pixels[p] = background;
                    particles.RemoveAt(index);
                    newParticles.Insert(newParticles.Count & lineAndAdd, newP);
                    Bitmap.Pixels[newP] = pOriginal;
                }
                else if (Bitmap.Pixels[p + _pixelLeft1] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight1] != platformColor &&
                        Bitmap.Pixels[p + _pixelLeft2] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight2] != platformColor)
                {
                    // No wall within two columns, so only the pair at distance 3 is tried.
                    newP = p + _pixelLeft3;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        newPlatformValue = p + _pixelRight3;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }

                }
                else if (Bitmap.Pixels[p + _pixelLeft1] != platformColor &&
                        Bitmap.Pixels[p + _pixelRight1] != platformColor)
                {
                    // Nearest wall at distance 2, so the pair at distance 2 is tried.
                    newP = p + _pixelLeft2;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        newPlatformValue = p + _pixelRight2;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }
                }
                else
                {
                    // A wall at distance 1 leaves only the adjacent pair.
                    newP = p + _pixelLeft1;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        newPlatformValue = p + _pixelRight1;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            //this is where we update full particles
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }

                }
            }
            // Adds the unmoved grains of this row to Count.
            Count += particles.Count;
        }

        /// <summary>
        /// Narrowest variant: straight down, then down-left 1, then down-right 1, with no wall
        /// checks. If all three are occupied, the grain rests and is counted under the down-right
        /// cell's code.
        /// </summary>
        private void UpdateLine4(int lineNo, int background, int maskColor, int platformColor)
        {
            if (lineNo < 0) { return; }
            int p;
            int newP;
            int pOriginal;
            int newPlatformValue;

            int nextLineNo = lineNo + 1;
            List<int> particles = _particles[lineNo];
            List<int> newParticles;
            newParticles = _particles[nextLineNo];
            int lineAndAdd = lineNo & 3;
            int limit = 255;
            for (int index = particles.Count - 1; index >= 0; index--)
            {
                p = particles[index];
                newP = p + Bitmap.PixelWidth;
                pOriginal = Bitmap.Pixels[p];
                if (Bitmap.Pixels[newP] == background)
                {
                    Bitmap.Pixels[p] = background;
                    particles.RemoveAt(index);
                    newParticles.Insert(newParticles.Count & lineAndAdd, newP);
                    Bitmap.Pixels[newP] = pOriginal;
                }
                else
                {
                    // Down-left one column is tried before down-right.
                    newP = p + _pixelLeft1;
                    if (Bitmap.Pixels[newP] == background)
                    {
                        Bitmap.Pixels[p] = background;
                        particles.RemoveAt(index);
                        newParticles.Insert(newParticles.Count & limit, newP);
                        Bitmap.Pixels[newP] = pOriginal;
                    }
                    else
                    {
                        newPlatformValue = p + _pixelRight1;
                        if (Bitmap.Pixels[newPlatformValue] == background)
                        {
                            Bitmap.Pixels[p] = background;
                            particles.RemoveAt(index);
                            newParticles.Insert(newParticles.Count & lineAndAdd, newPlatformValue);
                            Bitmap.Pixels[newPlatformValue] = pOriginal;
                        }
                        else
                        {
                            // Reached only when down, down-left and down-right are all occupied.
                            if (PlatformSprite.Bitmap.Pixels[newPlatformValue] >= 0)
                            {
                                FullParticles[PlatformSprite.Bitmap.Pixels[newPlatformValue]]++;
                            }
                        }
                    }

                }
            }
            // Adds the grains left on this row to Count.
            Count += particles.Count;
        }

        /// <summary>
        /// Stamps sprite into the sand bitmap with its top-left pixel at (x, y), classifying each
        /// unmasked pixel by color into wall, region fill or sand. Wall pixels also go into
        /// sprite.PixelIndices. The index arithmetic expects the sprite to fit inside this bitmap
        /// at (x, y).
        /// </summary>
        public void BlitAndStore(int x, int y, Sprite sprite, Color mask, Color nonMask)
        {
            // Linear index into the sprite's pixels. It runs continuously because sprite rows are
            // PixelWidth long and stored back to back.
            int i = 0;
            // Destination index of the sprite's top-left pixel, advanced by one destination row
            // after each sprite row. For example, width 320 and (x, y) = (10, 2) give 650.
            int index = (y * Bitmap.PixelWidth) + x;
            // Sprite pixels equal to this packed color are skipped and change nothing.
            int maskColor = (mask.A << 24) | (mask.R << 16) | (mask.G << 8) | mask.B;
            int platformValue = 0;
            int spriteSandColor = (Sprite.BitmapSandColor.A << 24) | (Sprite.BitmapSandColor.R << 16) | (Sprite.BitmapSandColor.G << 8) | Sprite.BitmapSandColor.B;
            int spritePlatformColor = (Sprite.BitmapWallColor.A << 24) | (Sprite.BitmapWallColor.R << 16) | (Sprite.BitmapWallColor.G << 8) | Sprite.BitmapWallColor.B;
            int spriteFillColor = (Sprite.BitmapFillColor.A << 24) | (Sprite.BitmapFillColor.R << 16) | (Sprite.BitmapFillColor.G << 8) | Sprite.BitmapFillColor.B;
            int spriteFillRedColor = (Sprite.BitmapFillRedColor.A << 24) | (Sprite.BitmapFillRedColor.R << 16) | (Sprite.BitmapFillRedColor.G << 8) | Sprite.BitmapFillRedColor.B;
            int spriteFillGreenColor = (Sprite.BitmapFillGreenColor.A << 24) | (Sprite.BitmapFillGreenColor.R << 16) | (Sprite.BitmapFillGreenColor.G << 8) | Sprite.BitmapFillGreenColor.B;
            int spriteFillMagentaColor = (Sprite.BitmapFillMagentaColor.A << 24) | (Sprite.BitmapFillMagentaColor.R << 16) | (Sprite.BitmapFillMagentaColor.G << 8) | Sprite.BitmapFillMagentaColor.B;
            int spriteFillBlueColor = (Sprite.BitmapFillBlueColor.A << 24) | (Sprite.BitmapFillBlueColor.R << 16) | (Sprite.BitmapFillBlueColor.G << 8) | Sprite.BitmapFillBlueColor.B;
            int spriteFillBlackColor = (Sprite.BitmapFillBlackColor.A << 24) | (Sprite.BitmapFillBlackColor.R << 16) | (Sprite.BitmapFillBlackColor.G << 8) | Sprite.BitmapFillBlackColor.B;
            int spriteFillWhiteColor = (Sprite.BitmapFillWhiteColor.A << 24) | (Sprite.BitmapFillWhiteColor.R << 16) | (Sprite.BitmapFillWhiteColor.G << 8) | Sprite.BitmapFillWhiteColor.B;
            // Wall pixels are drawn in the same WallColor that Update treats as walls.
            int wallColor = (WallColor.A << 24) | (WallColor.R << 16) | (WallColor.G << 8) | WallColor.B;
            int backgroundColor = (_background.A << 24) | (_background.R << 16) | (_background.G << 8) | _background.B;
            // Destination row, which selects the _particles list that a grain or a removal belongs
            // to.
            int line = y;
            // A new list on every call, so it holds only this blit's wall pixel indices.
            sprite.PixelIndices = new List<int>();
            for (int row = 0; row < sprite.Bitmap.PixelHeight; row++, line++)
            {
                for (int col = 0; col < sprite.Bitmap.PixelWidth; col++, i++)
                {
                    if (sprite.Bitmap.Pixels[i] != maskColor)
                    {
                        // Destination pixel index for this sprite column.
                        int pIndex = index + col;

                        if (sprite.Bitmap.Pixels[i] == spritePlatformColor)
                        {
                            //if clearing platform color, then we need to remove that sand from its particle list
                            if (Bitmap.Pixels[pIndex] != backgroundColor)
                            {
                                // Linear search of the row list. A non-background pixel need not
                                // be a listed grain, for example if it is already wall, so a miss
                                // is simply ignored.
                                int particleIndex = _particles[line].IndexOf(pIndex);
                                if (particleIndex >= 0)
                                {
                                    _particles[line].RemoveAt(particleIndex);
                                }
                            }
                            sprite.PixelIndices.Add(pIndex);
                            // Wall cells get code 0, so a resting grain whose tested down-right
                            // cell is a wall is counted in FullParticles[0].
                            PlatformSprite.Bitmap.Pixels[pIndex] = platformValue;
                            // The wall color makes this pixel non-background, so grains can no
                            // longer move into it.
                            Bitmap.Pixels[pIndex] = wallColor;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillColor)
                        {
                            // Fill colors leave the visible bitmap unchanged and only tag the cell
                            // with a region code, which later selects the FullParticles slot.
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformDefaultCode;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillRedColor)
                        {
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformRedCode;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillGreenColor)
                        {
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformGreenCode;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillBlueColor)
                        {
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformBlueCode;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillBlackColor)
                        {
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformBlackCode;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillWhiteColor)
                        {
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformWhiteCode;
                        }
                        else if (sprite.Bitmap.Pixels[i] == spriteFillMagentaColor)
                        {
                            PlatformSprite.Bitmap.Pixels[pIndex] = Sprite.PlatformMagentaCode;
                        }
                        else
                        {
                            // Any other unmasked color becomes a grain of that color at this
                            // pixel.
                            Bitmap.Pixels[pIndex] = sprite.Bitmap.Pixels[i];
                            if (_particles[line].Count > 0)
                            {
                                // Inserts at a random position from 0 to Count inclusive, so a
                                // row's grains are visited in shuffled order; an empty list takes
                                // a plain Add.
                                _particles[line].Insert(Common.Random.Next(_particles[line].Count + 1), pIndex);
                            }
                            else
                            {
                                _particles[line].Add(pIndex);
                            }
                        }
                    }
                }
                // PlatformSprite has the same width as Bitmap, so this moves the base index down
                // one destination row.
                index += PlatformSprite.Bitmap.PixelWidth;
            }
        }
    }
}
