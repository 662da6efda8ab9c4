/*
 * Hosts the Blazor UI by mounting the Routes component into the page's BlazorWebView at the
 * element matching "#app".
 */
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Lansanex.MyFinances.Maui
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            blazorWebView.RootComponents.Add(new RootComponent
            {
                Selector = "#app",
                ComponentType = typeof(Routes),
            });
        }
    }
}
