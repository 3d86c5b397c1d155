/*
 * Builds an animated high-score table from a list of Highscore entries. Build clears the Header
 * and Items grids, adds a fixed four-column header, then adds one 20-pixel row per score.
 * CreateCell makes each cell as a border plus a text block, and both fade in on a storyboard. A
 * running cell counter staggers those fade-ins so the table appears cell by cell. The current
 * user's rows are drawn in yellow, and Built turns true once a build has finished.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;



using Jewel.Components;

namespace Jewel
{
    public partial class Highscores : UserControl
    {
        
        /// <summary>
        /// Background brushes are looked up once in the constructor; a missing or non-brush
        /// resource yields null through the as cast.
        /// </summary>
        private Brush _headerBackground = null;
        private Brush _rowBackground = null;
        private Brush _altRowBackground = null;
        private Brush _headerForeground = null;
        private Brush _rowForeground = null;
        
        private Brush _selectedForeground = null;
        /// <summary>
        /// Holds every fade-in storyboard of the current build; Build empties it.
        /// </summary>
        private List<Storyboard> _storyboards = new List<Storyboard>();

        /// <summary>
        /// Index of the next cell across header and rows, used to delay that cell's fade-in; Build
        /// resets it to 0.
        /// </summary>
        private int _currentCell = 0;

        public  bool Built { get; set; }
        public Highscores()
        {
            InitializeComponent();
            
            _headerBackground = Application.Current.Resources["BlackBar"] as Brush;
            _rowBackground = Application.Current.Resources["HighscoreRow"] as Brush;
            _altRowBackground = Application.Current.Resources["HighscoreRowAlt"] as Brush;
            _headerForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            _rowForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            _selectedForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
            Built = false;
        }

        public void Update()
        {
            scroller.Update();
        }

        /// <summary>
        /// Clearing children, row and column definitions and storyboards first lets Build run again
        /// without stacking old cells. With an empty list, only the header is built and Items gets
        /// no columns.
        /// </summary>
        public void Build(List<Highscore> scores)
        {
            Header.Children.Clear();
            Items.Children.Clear();
            Header.RowDefinitions.Clear();
            Header.ColumnDefinitions.Clear();
            Items.RowDefinitions.Clear();
            Items.ColumnDefinitions.Clear();
            _storyboards.Clear();

            _currentCell = 0;

            AddHeader();
            if (scores.Count > 0)
            {
                // Widths 50, remaining space, 100 and 80 match the header's columns, so the two
                // grids line up.
                Items.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50) });
                Items.ColumnDefinitions.Add(new ColumnDefinition());
                Items.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100) });
                Items.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(80) });
            }

            for (int i = 0; i < scores.Count; i++)
            {
                // Even indices use the row brush and odd ones the alternate brush, so rank 1 is
                // plain, rank 2 alternate and rank 3 plain again.
                AddRow(i + 1, scores[i], ((i & 1) == 0) ? _rowBackground : _altRowBackground);
            }
            Built = true;
        }

        /// <summary>
        /// Adds definitions without clearing any, so it relies on Build having emptied Header
        /// first. Header cells get a bottom line and, except Rank, a left divider.
        /// </summary>
        public void AddHeader()
        {
            Header.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(24) });
            Header.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50) });
            Header.ColumnDefinitions.Add(new ColumnDefinition());
            Header.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100) });
            Header.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(80) });
            CreateCell(true, 0, 0, _headerBackground, new Thickness(0, 0, 0, 1), "Rank", FontWeights.Bold, _headerForeground);
            CreateCell(true, 1, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Name", FontWeights.Bold, _headerForeground);
            CreateCell(true, 2, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Level", FontWeights.Bold, _headerForeground);
            CreateCell(true, 3, 0, _headerBackground, new Thickness(1, 0, 0, 1), "Score", FontWeights.Bold, _headerForeground);
        }

        public void AddRow(int rank, Highscore score,Brush background)
        {
            Brush fg = _rowForeground;
            // Entries whose username equals the current user's name get the yellow foreground.
            if (score.Username == Common.Username)
                fg = _selectedForeground;

            Items.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(20) });
            // The row just added is the last one, so Count - 1 is its index; for the first score
            // that is 0.
            CreateCell(false, 0, Items.RowDefinitions.Count - 1, background, new Thickness(0, 0, 0, 0), rank.ToString(), FontWeights.Normal, fg);
            CreateCell(false, 1, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Username, FontWeights.Normal, fg);
            CreateCell(false, 2, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), Common.GetLevelName(score.Level), FontWeights.Normal, fg);
            // Scores are zero-padded to eight digits, so 1234 shows as 00001234; longer numbers
            // are not cut.
            CreateCell(false, 3, Items.RowDefinitions.Count - 1, background, new Thickness(1, 0, 0, 0), score.Score.ToString().PadLeft(8,'0'), FontWeights.Normal, fg);
        }

        /// <summary>
        /// The border and the text start fully transparent and go into the same grid cell, border
        /// first so the text draws above it.
        /// </summary>
        public void CreateCell(bool header, int x, int y, Brush background,Thickness borderThickness, string content, FontWeight weight,Brush foreground)
        {
            Border border = new Border();
            TextBlock cell = new TextBlock()
            {
                Text = content,
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                FontWeight = weight,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = foreground,
                Opacity=0,
                Margin = new Thickness(4,0,4,0)
                
            };
            // The name column is left-aligned; the other columns stay centred.
            if (x == 1)
            {
                cell.TextAlignment = TextAlignment.Left;
               
            }
            border.Opacity = 0;
            border.BorderThickness = borderThickness;
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            border.Background = background;
            border.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            border.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;


            Grid.SetColumn(border, x);
            Grid.SetRow(border, y);

            Grid.SetColumn(cell, x);
            Grid.SetRow(cell, y);

            if (header)
            {
                Header.Children.Add(border);
                Header.Children.Add(cell);
            }
            else
            {
                Items.Children.Add(border);
                Items.Children.Add(cell);
            }

            // The border fades only to 0.7 opacity, so its background stays partly see-through,
            // while the text fades to full opacity.
            DoubleAnimation backAnimation = new DoubleAnimation() { From = 0, To = 0.7 };
            Storyboard.SetTarget(backAnimation, border);
            Storyboard.SetTargetProperty(backAnimation, new PropertyPath("(UIElement.Opacity)"));

            DoubleAnimation cellAnimation = new DoubleAnimation() { From = 0, To = 1 };
            Storyboard.SetTarget(cellAnimation, cell);
            Storyboard.SetTargetProperty(cellAnimation, new PropertyPath("(UIElement.Opacity)"));


            Storyboard hoverEnter = new Storyboard();
            hoverEnter.Children.Add(backAnimation);
            hoverEnter.Children.Add(cellAnimation);
            // Each cell starts 12 ms after the one before: the four header cells begin at 0, 12,
            // 24 and 36 ms, and the first row's cells at 48 to 84 ms.
            hoverEnter.BeginTime = new TimeSpan(0, 0, 0, 0, _currentCell * 12);
            _storyboards.Add(hoverEnter);

            hoverEnter.Begin();
            _currentCell++;
        }
    }
}
