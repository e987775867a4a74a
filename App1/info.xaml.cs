/*
 * Code-behind for a Xamarin.Forms content page whose XAML is compiled.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace App1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class info : ContentPage
    {
        public info()
        {
            // Builds the controls declared in XAML.
            InitializeComponent();
        }
    }
}
