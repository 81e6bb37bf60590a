/*
 * Swaps the image's Source between two bindable images on each tap and dims the view when
 * disabled. All four properties share one static change handler, which recomputes Source and
 * Opacity from their current values. The tap handler only flips IsSelected. Because that property
 * binds two-way, the new state flows back to the bound view model while its change callback
 * updates the picture.
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Components
{
    /// <summary>
    /// An image that toggles between OriginalImage and SelectedImage when tapped. A disabled view
    /// is dimmed and ignores taps.
    /// </summary>
    public class SelectableImageView : Image
    {
        public static readonly BindableProperty IsEnableProperty =
            BindableProperty.Create(nameof(IsEnable), typeof(bool), typeof(SelectableImageView), true, propertyChanged: Refresh);

        /// <summary>
        /// Two-way, so a tap that flips it also writes the new value back to the bound source; it
        /// starts false, which selects OriginalImage.
        /// </summary>
        public static readonly BindableProperty IsSelectedProperty =
            BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(SelectableImageView), false, BindingMode.TwoWay, propertyChanged: Refresh);

        public static readonly BindableProperty OriginalImageProperty =
            BindableProperty.Create(nameof(OriginalImage), typeof(ImageSource), typeof(SelectableImageView), propertyChanged: Refresh);

        public static readonly BindableProperty SelectedImageProperty =
            BindableProperty.Create(nameof(SelectedImage), typeof(ImageSource), typeof(SelectableImageView), propertyChanged: Refresh);

        public SelectableImageView()
        {
            var tap = new TapGestureRecognizer();
            // The tap only changes IsSelected; Source and Opacity follow through Refresh, because
            // flipping a bool always changes its value.
            tap.Tapped += (s, e) =>
            {
                if (IsEnable)
                {
                    IsSelected = !IsSelected;
                }
            };
            GestureRecognizers.Add(tap);
        }

        public bool IsEnable
        {
            get => (bool)GetValue(IsEnableProperty);
            set => SetValue(IsEnableProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public ImageSource OriginalImage
        {
            get => (ImageSource)GetValue(OriginalImageProperty);
            set => SetValue(OriginalImageProperty, value);
        }

        public ImageSource SelectedImage
        {
            get => (ImageSource)GetValue(SelectedImageProperty);
            set => SetValue(SelectedImageProperty, value);
        }

        /// <summary>
        /// Every property uses this callback, and it reads all current values instead of the
        /// changed one, so the result depends only on the final values; e.g. setting SelectedImage
        /// while IsSelected is false leaves Source on OriginalImage.
        /// </summary>
        private static void Refresh(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (SelectableImageView)bindable;
            view.Source = view.IsSelected ? view.SelectedImage : view.OriginalImage;
            view.Opacity = view.IsEnable ? 1 : 0.3;
        }
    }
}
