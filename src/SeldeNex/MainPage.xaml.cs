/*
 * Code-behind for the XAML page that hosts the app's UI.
 */
namespace SeldeNex
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
