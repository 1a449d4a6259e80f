/*
 * Returns the Android renderer already attached to a Xamarin.Forms element, or creates one with
 * the current activity and attaches it, so later calls reuse that renderer.
 */
using Xamarin.Forms.Platform.Android;

namespace Timbrature.Droid
{
  internal static class PlatformExtension
  {
    public static IVisualElementRenderer GetOrCreateRenderer(this Xamarin.Forms.VisualElement bindable)
    {
      var renderer = Xamarin.Forms.Platform.Android.Platform.GetRenderer(bindable);
      if (renderer == null)
      {
        renderer = Xamarin.Forms.Platform.Android.Platform.CreateRendererWithContext(bindable, global::Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);
        Xamarin.Forms.Platform.Android.Platform.SetRenderer(bindable, renderer);
      }
      return renderer;
    }
  }
}
