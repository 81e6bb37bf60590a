/*
 * Turns the app's own EasingType enum into the matching Xamarin.Forms Easing curve, so animation
 * settings can be stored as plain enum values and resolved to a curve when an animation runs.
 */
using Ralmefen.DNA.Client.Animations.Base;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Helpers
{
    public static class EasingHelper
    {
        /// <summary>
        /// Each handled enum value maps to the Easing of the same name. Any value without a case
        /// here falls to the default and yields null, so callers can receive no easing at all.
        /// </summary>
        public static Easing GetEasing(EasingType type)
        {
            switch (type)
            {
                case EasingType.BounceIn:
                    return Easing.BounceIn;
                case EasingType.BounceOut:
                    return Easing.BounceOut;
                case EasingType.CubicIn:
                    return Easing.CubicIn;
                case EasingType.CubicInOut:
                    return Easing.CubicInOut;
                case EasingType.CubicOut:
                    return Easing.CubicOut;
                case EasingType.Linear:
                    return Easing.Linear;
                case EasingType.SinIn:
                    return Easing.SinIn;
                case EasingType.SinInOut:
                    return Easing.SinInOut;
                case EasingType.SinOut:
                    return Easing.SinOut;
                case EasingType.SpringIn:
                    return Easing.SpringIn;
                case EasingType.SpringOut:
                    return Easing.SpringOut;
                default:
                    return null;
            }
        }
    }
}
