/*
 * Starts the app on MainPage inside a NavigationPage, which keeps a back stack.
 */
using Xamarin.Forms;

namespace App1
{
    public class App : Application
    {
        public App()
        {
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
