/*
 * Four playback states for music, including fading in from stopped and fading out from playing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Liquid;
using Liquid.Components;
using System.Windows.Threading;

namespace Jewel.Components
{
    public enum MusicState
    {
        Stopped,
        FadingIn,
        Playing,
        FadingOut
    }
}
