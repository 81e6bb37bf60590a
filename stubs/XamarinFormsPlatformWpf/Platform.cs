// Compile-only stand-in for Xamarin.Forms.Platform.WPF (the Forms backend for WPF, not served), holding only what
// the WPF head (001) calls: Forms.Init, ExportRendererAttribute, FormsApplicationPage and the renderer bases its
// custom renderers derive from. It is never run here (WPF does not run on Linux) and draws nothing: it lacks the
// platform services (Device.PlatformServices) and the page renderers of the real backend. Forms.Init hands the
// ExportRenderer registrations to the Forms registrar, LoadApplication makes the app current and starts it, and a
// renderer creates its WPF control when it gets an element.
using System;
using System.Windows;
using System.Windows.Controls;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        private static bool _initialized;

        public static void Init()
        {
            if (_initialized)
            {
                return;
            }
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            _initialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.WPF
{
    public class FormsApplicationPage : Window
    {
        public void LoadApplication(Application application)
        {
            Application.SetCurrentApplication(application);
            application.SendStart();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class ViewRenderer<TElement, TNativeElement> : IDisposable
        where TElement : View
        where TNativeElement : FrameworkElement, new()
    {
        public TElement Element { get; private set; }
        public TNativeElement Control { get; private set; }

        public void SetElement(TElement element)
        {
            var oldElement = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
            if (Control == null && e.NewElement != null)
            {
                Control = new TNativeElement();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, System.Windows.Controls.Button>
    {
    }

    public class EntryRenderer : ViewRenderer<Entry, TextBox>
    {
    }

    public class PickerRenderer : ViewRenderer<Picker, ComboBox>
    {
    }

    public class SwitchRenderer : ViewRenderer<Switch, System.Windows.Controls.CheckBox>
    {
    }

    public class ScrollViewRenderer : ViewRenderer<ScrollView, ScrollViewer>
    {
    }
}
