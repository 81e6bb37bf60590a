/*
 * Hooks a view event to a command by reflection. On attach, the named event is looked up on the
 * view's runtime type, and a delegate of that event's handler type, bound to OnEvent, is
 * subscribed; detaching removes that same delegate. The view's binding context is copied on attach
 * and on every change, so a Command binding resolves against the view's view model. EventName must
 * be set before the behaviour is attached.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Behaviors
{
    /// <summary>
    /// Runs Command whenever the attached view raises the event named by EventName, passing the
    /// event arguments. The behaviour takes the view's binding context so Command can be bound.
    /// </summary>
    public class EventToCommandBehavior : Behavior<View>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        private View _view;
        private EventInfo _eventInfo;
        private Delegate _handler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            _view = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnViewBindingContextChanged;

            // EventName is read only here, so changing it later has no effect; an unknown name
            // throws at attach time.
            _eventInfo = bindable.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"EventToCommandBehavior: no event '{EventName}' on {bindable.GetType().Name}");
            var raise = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent));
            // CreateDelegate accepts OnEvent's (object, EventArgs) signature for handler types
            // whose argument type derives from EventArgs.
            _handler = raise.CreateDelegate(_eventInfo.EventHandlerType, this);
            _eventInfo.AddEventHandler(bindable, _handler);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            // The null check covers an attach that threw before the event was found.
            _eventInfo?.RemoveEventHandler(bindable, _handler);
            bindable.BindingContextChanged -= OnViewBindingContextChanged;
            _view = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnViewBindingContextChanged(object sender, EventArgs e)
        {
            // Keeps the behaviour's context in step with the view, so the Command binding follows
            // it.
            BindingContext = _view.BindingContext;
        }

        private void OnEvent(object sender, EventArgs eventArgs)
        {
            // The event arguments serve as the parameter of both CanExecute and Execute, and
            // nothing runs while Command is unset.
            if (Command != null && Command.CanExecute(eventArgs))
            {
                Command.Execute(eventArgs);
            }
        }
    }
}
