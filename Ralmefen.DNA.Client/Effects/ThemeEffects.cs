/*
 * Defines an attached bool property, Circle, that adds or removes a routed circle effect on a view
 * whenever the property's value changes. A non-default value adds a new effect instance, and the
 * default value removes the first matching one. Bindables that are not Views are ignored.
 */
using Ralmefen.DNA.Base.Services;
using System;
using System.Linq;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Effects
{
    public static class ThemeEffects
    {
        /// <summary>
        /// The default is false, so the change handler only runs once Circle is set to a different
        /// value, for example true in XAML.
        /// </summary>
        public static readonly BindableProperty CircleProperty =
            BindableProperty.CreateAttached("Circle", typeof(bool), typeof(ThemeEffects), false,
                propertyChanged: OnChanged<CircleEffect, bool>);

        public static bool GetCircle(BindableObject view)
        {
            return (bool)view.GetValue(CircleProperty); ;
        }
        
        public static void SetCircle(BindableObject view, bool circle)
        {
            view.SetValue(CircleProperty, circle);
        }

        static void OnChanged<TEffect, TProp>(BindableObject bindable, Object oldValue, Object newValue)
               where TEffect : Effect, new()
        {
            View view = bindable as View;

            if (view == null)
            {
                return;
            }
            // For bool, default(TProp) is false, so setting Circle to false removes the effect and
            // setting it to true adds one.
            if (Object.Equals(newValue, default(TProp)))
            {
                Effect effect = view.Effects.FirstOrDefault(e => e is TEffect);

                if (effect != null)
                {
                    view.Effects.Remove(effect);
                }
            }
            else
            {
                // Each call adds a fresh instance and does not check for an existing one; removal
                // above takes only the first CircleEffect it finds.
                view.Effects.Add(new TEffect());
            }
        }

        /// <summary>
        /// The class is nested and private, so it can only be attached through the Circle property;
        /// it resolves to the platform effect with the ID "ralmefen.CircleEffect".
        /// </summary>
        private class CircleEffect : RoutingEffect
        {
            public CircleEffect() : base("ralmefen.CircleEffect")
            {

            }
        }
    }
}
