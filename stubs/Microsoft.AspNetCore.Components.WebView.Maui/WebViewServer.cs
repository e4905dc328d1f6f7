namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public partial class BlazorWebView
    {
        public void Start(IServiceProvider services)
        {
        }
    }
}
