// Stand-in for Rg.Plugins.Popup (not served here): popup pages kept on a stack; the platform part that shows
// them (IPopupPlatform) is registered with DependencyService by the Android side's Popup.Init.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Exceptions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Exceptions
{
    public class RGPopupStackInvalidException : Exception
    {
        public RGPopupStackInvalidException(string message) : base(message) { }
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupPlatform
    {
        Task AddAsync(PopupPage page);
        Task RemoveAsync(PopupPage page);
    }

    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();
    }

    class PopupNavigationImpl : IPopupNavigation
    {
        readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => stack;

        /// <summary>
        /// Pushing a page that is already on the stack is allowed, and animate is ignored.
        /// Rg.Plugins.Popup throws RGPopupStackInvalidException for a repeat push.
        /// </summary>
        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            stack.Add(page);
            var platform = DependencyService.Get<IPopupPlatform>();
            // With no platform registered, the library throws; here the page is only stacked.
            if (platform != null)
                await platform.AddAsync(page);
        }

        public async Task PopAsync(bool animate = true)
        {
            if (stack.Count == 0)
                throw new RGPopupStackInvalidException("No Page in PopupStack");
            var page = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            var platform = DependencyService.Get<IPopupPlatform>();
            if (platform != null)
                await platform.RemoveAsync(page);
        }
    }
}
