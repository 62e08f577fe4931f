/*
 * Supplies translated text to XAML by looking up the Text key in the app's resource strings, and
 * shows the key itself when no translation exists. The resource manager and the culture, read from
 * the platform ILocalize service, are created lazily on first use and then shared by all instances
 * for the rest of the process. Locale changes made later through Localize therefore do not reach
 * the strings this extension produces.
 */
using System;
using System.Globalization;
using System.Resources;
using Xamarin.Forms.Xaml;
using System.Reflection;

using Xamarin.Forms;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
    /// <summary>
    /// Lets XAML pass the key as the positional argument, which fills Text.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        static CultureInfo ci;
        static ResourceManager resourceManager;
        static string ResourceId = "ManagerAPP.GlobalizationHandler.Languages.AppResources";
        static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null) {
                    resourceManager = new ResourceManager (ResourceId, typeof (TranslateExtension).GetTypeInfo().Assembly);
                }
                return resourceManager;
            }
        }

        static CultureInfo CultureInfo
        {
            get {
                if (ci == null) {
                    ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                }
                return ci;
            }
        }

        public TranslateExtension()
        {
        }

        public string Text { get; set; }

        public object ProvideValue (IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";

            var translation = ResourceManager.GetString(Text, CultureInfo);
           
            if (translation == null)
                translation = Text; // returns the key, which is displayed to the user
            return translation;
        }
    }
}
