/*
 * Markup extension that passes the XAML-supplied Key to TextProvider.GetValue and returns the
 * result as the property value.
 */
using Ralmefen.DNA.Base.Services;
using System;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Extensions
{
    public class TextProviderExtension : IMarkupExtension
    {
        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return TextProvider.GetValue(Key);
        }
    }
}
