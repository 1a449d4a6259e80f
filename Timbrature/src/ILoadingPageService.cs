/*
 * Contract to set up, show and hide a loading overlay page.
 */
using Xamarin.Forms;

namespace Timbrature
{
    public interface ILoadingPageService
    {
        void InitLoadingPage(ContentPage loadingIndicatorPage = null);
        void ShowLoadingPage();
        void HideLoadingPage();
    }
}
