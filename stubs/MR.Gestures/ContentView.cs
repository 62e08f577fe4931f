// Stand-in for MR.Gestures: a Xamarin.Forms ContentView raising Tapping when touched (used from XAML).
// Host hook: contentView.Tap() raises Tapping as a finger tap on the view does.
using System;

namespace MR.Gestures
{
    public class TapEventArgs : EventArgs { }

    public class ContentView : Xamarin.Forms.ContentView
    {
        public event EventHandler<TapEventArgs> Tapping;

        public void Tap() => Tapping?.Invoke(this, new TapEventArgs());
    }
}
