using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Liquid;
using Liquid.Components;
using System.IO.IsolatedStorage;
using System.Windows.Browser;

namespace Jewel.Components
{
    public delegate void GameVisualEventHandler(object sender, GameVisualEventArgs e);
}
