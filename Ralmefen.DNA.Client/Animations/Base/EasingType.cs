namespace Ralmefen.DNA.Client.Animations.Base
{
    /// <summary>
    /// Names of the built-in easings; EasingHelper maps each one to its Xamarin.Forms easing.
    /// </summary>
    public enum EasingType
    {
        BounceIn,
        BounceOut,
        CubicIn,
        CubicInOut,
        CubicOut,
        Linear,
        SinIn,
        SinInOut,
        SinOut,
        SpringIn,
        SpringOut
    }
}
