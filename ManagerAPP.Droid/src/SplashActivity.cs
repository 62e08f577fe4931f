/*
 * Launcher activity, shown with the splash theme, that immediately starts MainActivity. NoHistory
 * keeps it off the back stack, so Back from MainActivity does not return here.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Firebase.Analytics;

namespace ManagerAPP.Droid
{
    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, Label = "myTorletro", NoHistory = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Create your application here
            StartActivity(typeof(MainActivity));
        }
    }
}
