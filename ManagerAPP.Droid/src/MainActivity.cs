using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ManagerAPP.Droid
{
    [Activity(Label = "myTorletro", MainLauncher = false)]
    public class MainActivity : FormsAppCompatActivity
    {
#if BETA
        public static bool IsBetaVersion = true;
#else
        public static bool IsBetaVersion = false;
#endif

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            var info = PackageManager.GetPackageInfo(PackageName, 0);
            AppDefines.VERSION = info.VersionName;
            AppDefines.BUILD = info.VersionCode.ToString();
            AppDefines.EMULATOR = Build.Fingerprint.Contains("generic");

            Forms.Init(this, bundle);
            DependencyService.Register<ILocalize, Localize>();
            DependencyService.Register<DataBaseHandler.ISQLite, DataBaseHandlers.SQLiteHandler>();
            DependencyService.Register<ITrackingService, TrackingService>();

            LoadApplication(new App());
        }
    }
}
