/*
 * Routing effect resolved by its id to a platform shadow effect, carrying radius, color and x and
 * y offsets.
 */
namespace ManagerAPP
{
    using Xamarin.Forms;

    public class ShadowEffect : RoutingEffect
    {
        public float Radius { get; set; }
        public Color Color { get; set; }
        public float DistanceX { get; set; }
        public float DistanceY { get; set; }
        public ShadowEffect() : base("Nortavel.ShadowEffect") { }
    }
}
