// Stand-in for Syncfusion SfBusyIndicator for Xamarin.Forms (Syncfusion.SfBusyIndicator.XForms): a view holding
// the properties the project sets and binds; it draws nothing.
using Xamarin.Forms;

namespace Syncfusion.SfBusyIndicator.XForms
{
    public enum AnimationTypes { Gear, SingleCircle, Cupertino, Box, HorizontalDotedCircle, Metro, BallPulse, EllipticalPulse }

    public class SfBusyIndicator : View
    {
        public static readonly BindableProperty IsBusyProperty = Create(nameof(IsBusy), true);
        public static readonly BindableProperty AnimationTypeProperty = Create(nameof(AnimationType), AnimationTypes.Gear);
        public static readonly BindableProperty TextColorProperty = Create(nameof(TextColor), Color.Default);
        public static readonly BindableProperty DurationProperty = Create(nameof(Duration), 1f);
        public static readonly BindableProperty ViewBoxWidthProperty = Create(nameof(ViewBoxWidth), 0.0);
        public static readonly BindableProperty ViewBoxHeightProperty = Create(nameof(ViewBoxHeight), 0.0);

        static BindableProperty Create<T>(string name, T defaultValue) =>
            BindableProperty.Create(name, typeof(T), typeof(SfBusyIndicator), defaultValue);

        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public AnimationTypes AnimationType { get => (AnimationTypes)GetValue(AnimationTypeProperty); set => SetValue(AnimationTypeProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public float Duration { get => (float)GetValue(DurationProperty); set => SetValue(DurationProperty, value); }
        public double ViewBoxWidth { get => (double)GetValue(ViewBoxWidthProperty); set => SetValue(ViewBoxWidthProperty, value); }
        public double ViewBoxHeight { get => (double)GetValue(ViewBoxHeightProperty); set => SetValue(ViewBoxHeightProperty, value); }
    }
}
