/*
 * Loads the XAML-declared application resources and makes a new MainPage the root page shown when
 * the app starts.
 */
using SeldeNex;
using Microsoft.Extensions.Logging;

namespace SeldeNex
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            MainPage = new MainPage();
        }
    }
}
