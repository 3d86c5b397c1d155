/*
 * A thumbnail tile for choosing a level. Its look comes only from the visibility of named
 * elements: the back image, the caption text, the locked overlay, the hover highlight and the
 * selection marker. Clicks and hover respond only after SetEnabledState(true), and a click raises
 * Selected for the owner to handle. SetName and SetEnabledState both change the caption's
 * visibility, so whichever is called last decides whether the name shows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;



namespace Jewel
{
    public partial class LevelSelectItem : UserControl
    {
        private int _levelNo = 0;
        public int LevelNo
        {
            get { return _levelNo; }
            set
            {
                _levelNo = value;
                // A value of -1 hides both the caption and the lock overlay; any other number only
                // makes the caption visible and leaves the overlay as it was.
                if (_levelNo == -1)
                {
                    text.Visibility = System.Windows.Visibility.Collapsed;
                    locked.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    text.Visibility = System.Windows.Visibility.Visible;
                }

                // The thumbnail path comes from the number, so level 3 loads images/thumb3.jpg.
                back.Source = new BitmapImage(new Uri("images/thumb" + _levelNo.ToString() + ".jpg", UriKind.Relative));
            }
        }

        public bool IsSelected
        {
            // Selection state lives only in the marker's visibility, so anything that collapses
            // the marker also deselects the item.
            get
            {
                if (selected.Visibility == System.Windows.Visibility.Collapsed)
                    return false;
                else
                    return true;
            }
            set
            {
                if (value)
                {
                    selected.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    selected.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Stays false until SetEnabledState(true), so a new item ignores clicks and shows no
        /// hover.
        /// </summary>
        private bool _isEnabled = false;
        public event EventHandler Selected;


        

        public LevelSelectItem()
        {
            InitializeComponent();
            this.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            this.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.MouseEnter +=new MouseEventHandler(LevelSelectItem_MouseEnter);
            this.MouseLeave +=new MouseEventHandler(LevelSelectItem_MouseLeave);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(LevelSelectItem_MouseLeftButtonDown);
        }

        void LevelSelectItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isEnabled)
            {
                Selected(this, EventArgs.Empty);
            }
            

        }

        void LevelSelectItem_MouseLeave(object sender, MouseEventArgs e)
        {
            hover.Visibility = System.Windows.Visibility.Collapsed;
        }

        void LevelSelectItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_isEnabled)
            {
                hover.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                hover.Visibility = System.Windows.Visibility.Collapsed;
            }
            
        }
        
        public void SetName(string name)
        {
            // A real name is stored and shown as a tooltip while the caption stays hidden; the
            // string Locked just clears the caption.
            if (name != "Locked")
            {
                text.Visibility = System.Windows.Visibility.Collapsed;
                text.Text = name;

                ToolTipService.SetToolTip(this, name);
            }
            else
            {
                text.Text = "";
            }
        }

        /// <summary>
        /// Enabled shows the thumbnail and caption and hides the lock; disabled does the reverse.
        /// </summary>
        public void SetEnabledState(bool state)
        {
            _isEnabled = state;
            if (state)
            {
                back.Visibility = System.Windows.Visibility.Visible;
                text.Visibility = System.Windows.Visibility.Visible;
                locked.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                back.Visibility = System.Windows.Visibility.Collapsed;
                text.Visibility = System.Windows.Visibility.Collapsed;
                locked.Visibility = System.Windows.Visibility.Visible;
            }
 
            
        }
    }
}
