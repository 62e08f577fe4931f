/*
 * Routing effect whose id selects the matching platform effect; Radius is a settable value on it.
 */
namespace ManagerAPP
{
    using Xamarin.Forms;
    public class RoundedLabelEffect : RoutingEffect
    {
        public float Radius { get; set; }

        public RoundedLabelEffect() : base("Nortavel.RoundedLabelEffect") { }
    }
}
