/*
 * Lists nearby Bluetooth LE devices found by a scan, lets the user pick one, and connects to it.
 * On appearing, the page drops any "LoginPage" from the navigation stack and starts a search. The
 * search adds a row for each scanned device whose Id is not yet listed, and a timer keeps doing so
 * while api.Data.issearch stays true. Each row is recorded in dev, so tapping a row can make it
 * the only checked one. _connect takes the checked row, stores its id and name in the app
 * properties, replaces any current connection with the matching scanned device, and pops to the
 * root page.
 */
using App1.api;
using FFImageLoading.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace App1
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class connect : ContentPage
    {
         /// <summary>
         /// One entry per row added to the list. It is used to skip Ids that already have a row and
         /// to find the checked row.
         /// </summary>
         List<device_list> dev = new List<device_list>();
        /// <summary>
        /// True until OnAppearing has run search once. OnDisappearing sets it back, so each return
        /// to the page starts a new search.
        /// </summary>
        bool first = true;
        public connect()
        {
            NavigationPage.SetHasNavigationBar(this, true);
            InitializeComponent();


            // Starts this page's scan from an empty shared device list.
            api.Bluetooth.ScanDevices.Clear();
            api.Bluetooth.ScanDevices = new List<Plugin.Selbetia.Ble.Abstractions.IDev>();
            if (api.Data.GetProperty("ble_device_connect") != "error")
            {
                if (api.Data.GetProperty("ble_device_connect_name") != "error")
                {

                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Clearing issearch makes the timer callback in search return false, which stops the
            // timer.
            first = true;
            api.Data.issearch = false;
            api.Bluetooth.StopSearchDevice();
        }

        protected override async void OnAppearing()
        {
            // Removes every page titled "LoginPage" from the stack, so navigating back cannot
            // return to it.
            for (int n = 0; n < Navigation.NavigationStack.Count; n++)
            {
                if (Navigation.NavigationStack[n].Title == "LoginPage")
                {
                    Navigation.RemovePage(Navigation.NavigationStack[n]);
                }
            }


            base.OnAppearing();
            // Set before the delay so the timer that search starts keeps running.
            api.Data.issearch = true;
            // search runs one second after the page appears, and only when first is true.
            await Task.Delay(1000);
            if (first)
            {
                search();
            }
            first = false;

            
        }

        /// <summary>
        /// Button handler that only delegates to _connect.
        /// </summary>
        private async void connect_btn(object sender, EventArgs e)
        {
            _connect();
        }

        private async void search()
        {
            // Waits one second for the scan to fill ScanDevices, then makes one pass over them.
            api.Bluetooth.StartSearchDevice();

            await Task.Delay(1000);
            for (int n = 0; n < api.Bluetooth.ScanDevices.Count; n++)
            {
                int s = 0;
                // s stays 0 only when no row in dev has this Id. For example, if ScanDevices holds
                // A and B and dev holds A, only B gets a new row.
                for (int p = 0; p < dev.Count; p++)
                {
                    if (api.Bluetooth.ScanDevices[n].Id == dev[p].sta_uid)
                    {
                        s++;

                        break;
                    }
                }

                if (s == 0)
                {
                    create_search_layout(api.Bluetooth.ScanDevices[n].Id, api.Bluetooth.ScanDevices[n].Name, false);
                }
            }



            // Every two seconds, repeats the same pass so devices found later also get a row.
            // Device.StartTimer runs the callback on the UI thread, so adding rows here is
            // allowed.
            Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
            {
                for (int n = 0; n < api.Bluetooth.ScanDevices.Count; n++)
                {
                    int s = 0;
                    for (int p = 0; p < dev.Count; p++)
                    {
                        if (api.Bluetooth.ScanDevices[n].Id == dev[p].sta_uid)
                        {
                            s++;

                            break;
                        }
                    }

                    if (s == 0)
                    {
                        create_search_layout(api.Bluetooth.ScanDevices[n].Id, api.Bluetooth.ScanDevices[n].Name, false);
                    }
                }
                // Returning false, after OnDisappearing clears issearch, ends the timer.
                return api.Data.issearch;
            });


        }

        /// <summary>
        /// Builds one horizontal row with the name and a status label on the left and a checkbox
        /// image on the right. It adds the row to the list, records it in dev and returns it. With
        /// iscon true the label shows and the box starts checked; search always passes false.
        /// </summary>
        public StackLayout create_search_layout(string id, string name, bool iscon)
        {

            StackLayout block = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 10, 10, 10),
                Margin = new Thickness(0, 5, 0, 5),
            };

            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,

            };
            Label title = new Label
            {
                Text = name,
                FontSize = 16,

                TextColor = Color.FromRgb(0, 0, 0),

                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(5, 0, 0, 0)
            };
            layout.Children.Add(title);


            Label sta_lb = new Label
            {
                Text = "裝置已綁定",
                FontSize = 12,


                TextColor = Color.FromRgb(211, 211, 211),

                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(5, 0, 0, 0)
            };

            layout.Children.Add(sta_lb);


            if (!iscon)
            {
                sta_lb.IsVisible = false;
            }

            Image check_box = new Image
            {
                Source = "Bind_uncheckbox.png",
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };


            block.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Unchecks every row, including this one, so after the loop file reads
                    // "Bind_uncheckbox.png" and this row becomes checked. Tapping any row
                    // therefore leaves exactly that row checked, and tapping a checked row keeps
                    // it checked.
                    for (int n = 0; n < dev.Count; n++)
                    {
                        dev[n].sta_img.Source = "Bind_uncheckbox.png";
                    }
                    string file = "";
                    // A plain file-name string assigned to Source converts to a FileImageSource,
                    // which is what makes the File check work.
                    if (check_box.Source is Xamarin.Forms.FileImageSource)
                    {


                        file = ((Xamarin.Forms.FileImageSource)check_box.Source).File;
                    }

                    if (file == "Bind_uncheckbox.png")
                    {
                        check_box.Source = "Bind_checkbox.png";
                    }

                })

            });




            if (iscon)
            {
                check_box.Source = "Bind_checkbox.png";
            }
            block.Children.Add(layout);
            block.Children.Add(check_box);

            list.Children.Add(block);

            // The row joins dev after its tap handler is built. Because the handler reads dev only
            // when tapped, it still unchecks this row too.
            dev.Add(new device_list { Block = block, sta_img = check_box, sta_lb = sta_lb, sta_uid = id, sta_name = name });


            return block;
        }


        /// <summary>
        /// Connects to the device behind the first checked row and returns to the root page. If
        /// nothing was connected, it shows an alert instead.
        /// </summary>
        private async void _connect()
        {
            bool connect = false;
            search_act.IsVisible = false;



            for (int n = 0; n < dev.Count; n++)
            {
                if (dev[n].sta_img.Source is Xamarin.Forms.FileImageSource)
                {
                    string file = ((Xamarin.Forms.FileImageSource)dev[n].sta_img.Source).File;
                    if (file == "Bind_checkbox.png")
                    {
                        if (api.Data.GetProperty("ble_device_connect_name") != "error")
                        {
                            if (Xamarin.Forms.Application.Current.Properties["ble_device_connect"].ToString() != dev[n].sta_uid)
                            {


                            }
                        }
                        // Saves the chosen device's id and name under these keys before
                        // connecting.
                        Xamarin.Forms.Application.Current.Properties["ble_device_connect"] = dev[n].sta_uid;
                        Xamarin.Forms.Application.Current.Properties["ble_device_connect_name"] = dev[n].sta_name;
                        // The row is matched back to a live scanned device by Id. If none matches,
                        // connect stays false and the alert is shown.
                        for (int s = 0; s < api.Bluetooth.ScanDevices.Count; s++)
                        {
                            if (api.Bluetooth.ScanDevices[s].Id == dev[n].sta_uid)
                            {
                                if (api.Bluetooth.ConnectDevices != null)
                                {
                                    // An existing connection is disconnected and disposed only
                                    // when the adapter reports OnServiceConnected. Otherwise the
                                    // old object is just replaced.
                                    if (api.Bluetooth.bluetooth.AdapterConnectStatus == Plugin.Selbetia.Ble.Abstractions.AdapterConnectStatus.OnServiceConnected)
                                    {
                                        api.Data.connect_check++;
                                        api.Bluetooth.ConnectDevices.DisconnectDevice();

                                        api.Bluetooth.ConnectDevices.Dispose();
                                    }

                                }
                                // Shows the loading overlay, then waits two seconds before handing
                                // over the new device.
                                load_icon.IsVisible = true;
                                load_background.IsVisible = true;
                                await Task.Delay(2000);
                                api.Bluetooth.ConnectDevices = api.Bluetooth.ScanDevices[s];
                                api.Bluetooth.isSearchLoop = true;

                                connect = true;
                                api.Bluetooth.ConnectDevices.ConnectToDevice();
                                api.Bluetooth.is_ble_reconnect = true;
                                api.Bluetooth.isConnectLoop = true;

                                // connect_check is raised here and also when an old connection was
                                // dropped above.
                                api.Data.connect_check++;
                                break;
                            }
                        }

                        // Only the first checked row is handled, and the tap handler leaves at
                        // most one row checked anyway.
                        break;
                    }
                }
            }


            if (!connect)
            {
                DisplayAlert("", "請選擇手環", "確定");
                return;
            }


            // Leaving the page triggers OnDisappearing, which stops the scan and the timer.
            await Navigation.PopToRootAsync(true);

        }


        /// <summary>
        /// Links one row's views to the device id and name it represents.
        /// </summary>
        public class device_list
        {
            public StackLayout Block { get; set; }
            public string sta_name { get; set; }
            public string sta_uid { get; set; }
            public Label sta_lb { get; set; }
            public Image sta_img { get; set; }
        }


    }
}
