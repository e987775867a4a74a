/*
 * Holds app-wide static flags and reads saved application properties as strings.
 */
using Xamarin.Forms;

namespace App1.api
{
    public static class Data
    {
        public static bool issearch = false;
        public static bool ble_check = false;
        public static bool InApp = true;
        public static int connect_check = 0;

        public static string GetProperty(string name)
        {
            if (Application.Current.Properties.ContainsKey(name))
            {
                return Application.Current.Properties[name].ToString();
            }

            // A missing key yields this text, not null, so callers compare against it.
            return "error";
        }
    }
}
