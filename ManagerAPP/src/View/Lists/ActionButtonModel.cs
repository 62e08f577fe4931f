/*
 * Holds the bindable state of one action button: its caption, an enabled image and an optional
 * disabled image, a selection flag and a click callback. The Icon, TintColor and TextColor getters
 * compute their values from the enabled flag and the images. Because of that, any setter that
 * changes one of those inputs raises change notices for the derived names itself. Clicked wraps
 * the callback in a Command that runs it only while the button is enabled and not selected.
 * Disabling a button also clears its selection.
 */
using System;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class ActionButtonModel : ViewModelBase
    {
        /// <summary>
        /// Shared by every instance; TextColor picks between these two colors by the enabled flag.
        /// </summary>
        private static Color enabledTextColor = AppColor.TINT;
        private static Color disabledTextColor = AppColor.S300;
        /// <summary>
        /// Compared against AppColor.TINT in TintColor to decide whether icon tinting applies at
        /// all.
        /// </summary>
        private static readonly Color nortavelTheme = Color.FromHex("008855");

        private string text;
        private bool enabled, selected;
        private ImageSource enabledImage, disabledImage, selectedImage;
        private Action<ActionButtonModel> action;

        /// <summary>
        /// Buttons built without an id get Id 0.
        /// </summary>
        public ActionButtonModel(string text, ImageSource enabledImage, Action<ActionButtonModel> action, ImageSource disabledImage = null, bool enabled = true, ImageSource selectedImage = null)
            : this(0, text, enabledImage, action, disabledImage, enabled, selectedImage)
        {
        }

        public ActionButtonModel(int id, string text, ImageSource enabledImage, Action<ActionButtonModel> action, ImageSource disabledImage = null, bool enabled = true, ImageSource selectedImage = null)
        {
            Id = id;
            this.text = text;
            this.enabledImage = enabledImage;
            this.disabledImage = disabledImage;
            this.enabled = enabled;
            this.action = action;
            this.selected = false;
            this.selectedImage = selectedImage;
        }

        public int Id
        {
            get; private set;
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                SetProperty(ref text, value);
            }
        }

        public ImageSource Icon
        {
            get
            {
                // Falls back to the enabled image when the button is disabled and has no disabled
                // image, so Icon is null only when enabledImage is null.
                ImageSource img = enabled ? enabledImage : disabledImage;
                if (img == null)
                {
                    img = enabledImage;
                }
                return img;
            }
        }

        public Color TintColor
        {
            get
            {
                // This is a reference comparison, so tint applies whenever the enabled image is
                // the one shown. That includes a disabled button with no disabled image; otherwise
                // the result is Transparent.
                if (nortavelTheme != AppColor.TINT && Icon == EnabledImage)
                    return AppColor.TINT;
                else
                    return Color.Transparent;
            }
        }

        public ImageSource EnabledImage
        {
            get
            {
                return enabledImage;
            }
            set
            {
                if (value != enabledImage)
                {
                    enabledImage = value;
                    // Icon shows the enabled image only when the button is enabled or has no
                    // disabled image, so only then do the dependent properties need refreshing.
                    if (Icon == enabledImage)
                    {
                        RaisePropertyChanged("Icon");
                        RaisePropertyChanged("TintColor");
                    }
                }
            }
        }

        public ImageSource DisabledImage
        {
            get
            {
                return disabledImage;
            }
            set
            {
                if (value != disabledImage)
                {
                    disabledImage = value;
                    // The disabled image is shown only while the button is disabled, so a change
                    // made while it is enabled needs no notice.
                    if (!IsEnabled)
                    {
                        RaisePropertyChanged("Icon");
                        RaisePropertyChanged("TintColor");
                    }
                }
            }
        }

        public ImageSource SelectedImage
        {
            get
            {
                return selectedImage;
            }
            set
            {
                SetProperty(ref selectedImage, value);
            }
        }

        public bool IsEnabled
        {
            get
            {
                return enabled;
            }
            set
            {
                // This guard keeps the dependent notices below from firing when the value is
                // unchanged.
                if (value != enabled)
                {
                    SetProperty(ref enabled, value);
                    if (!enabled)
                    {
                        // A disabled button cannot stay selected, and Clicked ignores taps in both
                        // states anyway.
                        IsSelected = false;
                    }
                    // Icon, TintColor and TextColor are computed from enabled, so their notices
                    // are raised here by hand.
                    RaisePropertyChanged("Icon");
                    RaisePropertyChanged("TintColor");
                    RaisePropertyChanged("TextColor");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return selected;
            }
            set
            {
                SetProperty(ref selected, value);
            }
        }

        public Color TextColor
        {
            get
            {
                if (!enabled)
                {
                    return disabledTextColor;
                }
                return enabledTextColor;
            }
        }

        public Command Clicked
        {
            get
            {
                // A new Command is built on every read, and with no callback the binding gets
                // null.
                if (action != null)
                {
                    return new Command(() =>
                    {
                        // Checked at tap time, so later changes to IsEnabled or IsSelected take
                        // effect without rebinding.
                        if (IsEnabled && !IsSelected)
                        {
                            action(this);
                        }
                    });
                }
                return null;
            }
        }
    }
}
