// Stand-in for Liquid's Scroller: a content control whose content would scroll.
using System.Windows.Controls;

namespace Liquid
{
    public class Scroller : ContentControl
    {
        // Nothing lays out, so there is no scroll extent to refresh
        public void Update()
        {
        }
    }
}
