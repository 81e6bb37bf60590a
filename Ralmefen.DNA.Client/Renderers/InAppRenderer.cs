/*
 * Defines Xamarin.Forms control subclasses that either add bindable properties or a callback, or
 * add nothing and serve only as distinct types. Each bindable property follows the usual pattern:
 * a static BindableProperty registration plus a CLR wrapper that reads and writes it through
 * GetValue and SetValue.
 */
using System;

using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Renderers
{
    public class ExtendedViewCell : ViewCell
    {
        /// <summary>
        /// Defaults to Color.Default, so a cell with no value set reports the platform default
        /// rather than a fixed colour.
        /// </summary>
        public static readonly BindableProperty SelectedBackgroundColorProperty =
            BindableProperty.Create(
                propertyName: "SelectedBackgroundColor",
                returnType: typeof(Color),
                declaringType: typeof(ExtendedViewCell),
                defaultValue: Color.Default);

        public Color SelectedBackgroundColor
        {
            get { return (Color)GetValue(SelectedBackgroundColorProperty); }
            set { SetValue(SelectedBackgroundColorProperty, value); }
        }
    }
    public class FontAwesomeLabel : Label
    {
    }
    /// <summary>
    /// Inheriting Entry makes this a view as well as a gesture recognizer, and gives it the
    /// bindable-property storage its properties rely on.
    /// </summary>
    public class PressGestureRecognizer : Entry, IGestureRecognizer
    {
        /// <summary>
        /// Registered under the name "Command", so XAML bindings target Command even though the
        /// field name differs. Values flow one way, from source to control.
        /// </summary>
        public static readonly BindableProperty CommandBindableProperty =
            BindableProperty.Create("Command", typeof(System.Windows.Input.ICommand),
                typeof(PressGestureRecognizer), null, BindingMode.OneWay);

        /// <summary>
        /// Two-way by default, unlike Command, so a value set on the control flows back to the
        /// bound source.
        /// </summary>
        public static readonly BindableProperty CommandParameterBindableProperty =
            BindableProperty.Create("CommandParameter", typeof(object),
                typeof(PressGestureRecognizer), null, BindingMode.TwoWay);
        public System.Windows.Input.ICommand Command
        {
            get
            {
                return (System.Windows.Input.ICommand)GetValue(CommandBindableProperty);
            }
            set
            {
                SetValue(CommandBindableProperty, value);
            }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterBindableProperty); }
            set { SetValue(CommandParameterBindableProperty, value); }
        }
    }
    public class KeystrokeEntry : Entry
    {
        /// <summary>
        /// A plain property rather than a bindable one, so it must be assigned in code and stays
        /// null until then.
        /// </summary>
        public Action<int,int> KeyActionCallback { get; set; }
    }

    public class KeyLabel : Label
    {
    }
    public class MaterialFrame : Frame
    {
    }
}
