namespace Lansanex.MyFinances.Maui
{
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            // The root component is added in code. Selector "#app" must match an element in
            // wwwroot/index.html, or Routes never renders.
            blazorWebView.RootComponents.Add(new global::Microsoft.AspNetCore.Components.WebView.Maui.RootComponent
            {
                Selector = "#app",
                ComponentType = typeof(global::Lansanex.MyFinances.Maui.Routes),
            });
        }
    }
}
