/*
 * Runs a measurement page that connects to a Bluetooth wristband, streams ECG samples from it,
 * draws a live scrolling trace and, when the countdown ends, shows a smoothed ECG on a scrollable
 * chart. A start request sets now_open_type and pushes the connection page. When the adapter
 * reports Connect, GetbatteryData waits, checks api.Data.connect_check and calls start_ppg, which
 * subscribes to the ECG event and arms a watchdog keyed on check_ecg_open_new. The event handler
 * fills raw sample arrays that a 30 ms timer passes in small batches to draw_data_arr_ir, and
 * fills ecgList for ecg_filter, whose smoothed output gathers in point_add. A one-second timer set
 * up in the constructor waits for the final filter outcome in ecg_filter_val and then builds the
 * result chart through open_ecg, while a health mode reports progress and hands over to start_ppg
 * when its final data arrives.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using FFImageLoading.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Plugin.Selbetia.Ble.Abstractions;
using System.Collections.ObjectModel;
using System.Linq;

namespace App1
{
    public partial class MainPage : ContentPage

    {
        public int first;
        /// <summary>
        /// When false, ck ignores taps, so the connection page cannot be opened; measurements clear
        /// it and stop restores it.
        /// </summary>
        private bool can_choose = true;
        /// <summary>
        /// Turned into the start button's opacity by button_open; str_btn_click acts only at
        /// opacity 1, so false blocks starting.
        /// </summary>
        private bool can_start = true;
        private bool info = true;
        /// <summary>
        /// These flags set the opacity of the three duration buttons in button_open: 1 when true,
        /// 0.3 when false.
        /// </summary>
        private bool t1 = true;
        private bool t2 = true;
        private bool t3 = true;
        private bool t4 = true;
        /// <summary>
        /// Set by the first BluetoothStatusType(true) call; until then msg_center("in") repeats the
        /// full Bluetooth initialisation.
        /// </summary>
        private bool isBluetoothStatusType_first = false;
        /// <summary>
        /// Seconds left in the ECG session; start_ppg sets it from the stored duration, and the ECG
        /// handler counts it down once per whole device second.
        /// </summary>
        private int TimerAll = 120;
        /// <summary>
        /// Session state shared by every flow: 0 idle, -1 start requested while waiting for a
        /// connection, 1 health started, 2 health data arriving, 3 health closed, 4 ECG running.
        /// stop treats 4 or more as ECG and 1 to 3 as health.
        /// </summary>
        private int now_open_type = 0;
        /// <summary>
        /// Divisor for the progress step in start; it equals the value passed to
        /// SelbetiaNotifyHealth.
        /// </summary>
        private int ppg_time = 4;
        /// <summary>
        /// Activity counter: start-button presses, stop, every health notification and the first
        /// sample of each ECG stream increment it. start and start_ppg take a snapshot and treat an
        /// unchanged value after their delays as no data having arrived.
        /// </summary>
        private int check_ecg_open_new = 0;

        /// <summary>
        /// Running vertical range of the live trace, in sample units divided by 100;
        /// draw_data_arr_ir widens it with each batch and rebuilds it from the window when asked to
        /// rescale.
        /// </summary>
        private double ymax_ecg = double.MinValue;
        private double ymin_ecg = double.MaxValue;
        /// <summary>
        /// Health progress shown to the user. It rises by health_time per notification and is
        /// pulled back to 99 whenever it would pass 100.
        /// </summary>
        private double percent = 0;
        /// <summary>
        /// Progress step per health notification, computed in start from percent and ppg_time.
        /// </summary>
        private int health_time = 0;
        /// <summary>
        /// Index of the last filled slot of _points_ecg; it stops at the last index, after which
        /// the window scrolls instead of growing.
        /// </summary>
        private int ecgCount = 0;
        /// <summary>
        /// Canvas size recorded on each paint and used to scale the next batch, so scaling follows
        /// the most recent paint.
        /// </summary>
        private double infow_ecg;
        private double infoh_ecg;
        private SKGLView canvasView_ecg;
        private SKPaint paint_ecg = new SKPaint();
        /// <summary>
        /// Rolling 200-slot window in sample coordinates (X = slot index, Y = sample / 100).
        /// _points_ecg2 holds the same slots mapped to pixels and is what the paint handler draws.
        /// </summary>
        private SKPoint[] _points_ecg = new SKPoint[200];
        private SKPoint[] _points_ecg2;

        /// <summary>
        /// Result chart data: X in seconds (index / 100) and Y as smoothed value / 100, filled by
        /// the constructor's timer from point_add.
        /// </summary>
        private ObservableCollection<ChartData> point = new ObservableCollection<ChartData>();
        /// <summary>
        /// Smoothed ECG values appended in order by every successful ecg_filter pass, whether
        /// intermediate or final.
        /// </summary>
        private List<double> point_add = new List<double>();
        /// <summary>
        /// Outcome of the final filter pass: 0 none pending, 1 success, -1 failure. The
        /// constructor's timer consumes it and resets it to 0.
        /// </summary>
        private int ecg_filter_val = 0;
        /// <summary>
        /// Number of ecg_filter passes in flight. Callers raise it before each pass and the pass
        /// lowers it, so the result timer and the 4000-sample trigger wait while it is non-zero.
        /// </summary>
        private int ecg_filter_count = 0;
        /// <summary>
        /// Raw ECG samples waiting to be filtered; guarded by a lock because ecg_filter copies and
        /// empties it on a worker thread.
        /// </summary>
        private List<double> ecgList = new List<double>();
        /// <summary>
        /// Raw sample buffers written at index ecgCount2 and read by the drawing timer; a zero
        /// entry marks how far data has arrived. They are reallocated when a new stream begins.
        /// </summary>
        private int[] ecg_l = new int[150000];
        private int[] ppg_l = new int[150000];
        private int[] ir_l = new int[150000];
        /// <summary>
        /// Pixel scale factors recomputed by draw_data_arr_ir for each batch.
        /// </summary>
        private double w_scale_ecg = 0;
        private double h_scale_ecg = 0;
        private double w_scale_ppg = 0;
        private double h_scale_ppg = 0;
        private double w_scale_ir = 0;
        private double h_scale_ir = 0;
        /// <summary>
        /// Loop index shared by both loops in draw_data_arr_ir.
        /// </summary>
        private int count_i = 0;
        /// <summary>
        /// Number of ECG samples received in the current stream; zero means the next sample starts
        /// a new stream and its drawing timer.
        /// </summary>
        private int ecgCount2 = 0;
        public MainPage()
        {
            
            NavigationPage.SetHasNavigationBar(this, false);
            // An "ios_call_appearin" message runs the same refresh as OnAppearing, through
            // msg_center.
            MessagingCenter.Subscribe<string>(this, "ios_call_appearin", (str) => msg_center(str));
            InitializeComponent();
            // Runs after InitializeComponent because it writes connected_txt and the button
            // opacities.
            BluetoothStatusType(true);
            

            // Polls every second for the final filter outcome and never stops, since the callback
            // always returns true. It acts only when no filter pass is running, no session is
            // active and ecg_filter_val holds an outcome.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                if (ecg_filter_count == 0 && now_open_type==0 && ecg_filter_val != 0)
                {
                    load_icon_rowdata.IsVisible = false;
                    background.IsVisible = false;
                    // Any outcome other than 1 (the final pass records -1 on failure) shows a
                    // failure message and clears the flag without drawing.
                    if (ecg_filter_val != 1) { connected_txt.Text = "量測失敗，請重新量測"; ecg_filter_val = 0; return true; }
                    // Sample i is placed at i / 100 seconds, so 500 smoothed values span 5 s; each
                    // value is divided by 100 before charting.
                    for (int i = 0; i < point_add.Count; i++)
                    {
                        point.Add(new ChartData(i / 100d, (point_add[i] / 100)));
                    }
                    open_ecg();

                    ecg_filter_val = 0;

                }

                return true;
            });

            // Restores the highlighted duration button from the stored selection. A GetProperty
            // result of "error" counts as nothing stored, and then the 120-second button is
            // highlighted.
            if (api.Data.GetProperty("time_select") != "error")
            {
                if(Application.Current.Properties["time_select"].ToString()== "120")
                {
                    time1.Source= "b120a.png";
                }
                if (Application.Current.Properties["time_select"].ToString() == "360")
                {
                    time2.Source = "b360a.png";
                }
                if (Application.Current.Properties["time_select"].ToString() == "600")
                {
                    time3.Source = "b600a.png";
                }
            }
            else
            {
                time1.Source = "b120a.png";
            }

            chart_create();
            if (Device.RuntimePlatform == Device.iOS)
            {
                ret.Margin = new Thickness(30, 0, 0, 0);
            }
        }

        /// <summary>
        /// Creates the live-trace canvas inside chart_ecg with its stroke paint. A tap on the
        /// canvas reopens the last result chart while idle.
        /// </summary>
        private void chart_create()
        {
           
            canvasView_ecg = new SKGLView
            {
                BackgroundColor = Color.FromHex("#004C34"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            paint_ecg = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse("#4CECF9"),
                StrokeWidth = 4,
                StrokeCap = SKStrokeCap.Butt
            };
            // Removing before adding keeps a single PaintSurface subscription even if this runs
            // more than once.
            canvasView_ecg.PaintSurface -= OnCanvasViewPaintSurface;
            canvasView_ecg.PaintSurface += OnCanvasViewPaintSurface;
            chart_ecg.Children.Add(canvasView_ecg);
            TapGestureRecognizer chart_click = new TapGestureRecognizer();
            chart_click.Tapped += (s, e) =>
            {
                // Needs collected result points and no active session, so tapping during a
                // measurement does nothing.
                if (point.Count > 0 && now_open_type == 0)
                {
                    open_ecg();
                }
            };
            canvasView_ecg.GestureRecognizers.Add(chart_click);
        }
        /// <summary>
        /// Draws _points_ecg2 as a connected line, since Polygon mode joins consecutive points. It
        /// also records the surface size used to scale the next batch. A null array leaves only the
        /// cleared background.
        /// </summary>
        private void OnCanvasViewPaintSurface(object sender, SKPaintGLSurfaceEventArgs args)
        {
            var info = args.RenderTarget;
            SKCanvas canvas = args.Surface.Canvas;


            infow_ecg = info.Width;
            infoh_ecg = info.Height;

            canvas.Clear(SKColor.Parse("#448186"));

            if (_points_ecg2 == null)
                return;
            canvas.DrawPoints(SKPointMode.Polygon, _points_ecg2, paint_ecg);
        }
        

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        protected override void OnAppearing()
        {
            // Each time the page shows, the trace is blanked and the Bluetooth status re-read.
            msg_center("in");
        }
        private void ck(object sender, EventArgs e)
        {
            // Choosing a device is blocked while a measurement has can_choose cleared.
            if (!can_choose)
            {
                return;
            }
            this.Navigation.PushAsync(new connect(), true);
        }
        private void inf(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new info(), true);
        }
        /// <summary>
        /// Toggles between requesting a measurement and cancelling one. Opacity doubles as a
        /// debounce: it drops to 0.3 and returns to 1 after a delay, and clicks at any other
        /// opacity are ignored.
        /// </summary>
        private async void str_btn_click(object sender, EventArgs e)
        {
            if (can_start && str_btn.Opacity == 1)
            {
                // Invalidates any watchdog snapshot held by start or start_ppg, so a pending
                // no-data timeout will not fire after this press.
                check_ecg_open_new++;
                if (now_open_type == 0)
                {
                    // -1 marks a start request; GetbatteryData begins the ECG once the connection
                    // is made because the value is non-zero.
                    now_open_type = -1;
                    this.Navigation.PushAsync(new connect(), true);
                    str_btn.Source = "stop.png";
                    str_btn.Opacity = 0.3;
                    await Task.Delay(3000);
                    str_btn.Opacity = 1;
                }
                else
                {
                    // To cancel, stop closes the stream; a second later the device is disconnected
                    // if it is still connected.
                    stop();
                    await Task.Delay(1000);

                    if (api.Bluetooth.ConnectDevices != null ) {
                        if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                        {
                            // Raising connect_check makes any GetbatteryData still waiting on this
                            // connection return without starting.
                            api.Data.connect_check++;
                            api.Bluetooth.ConnectDevices.DisconnectDevice();
                            api.Bluetooth.ConnectDevices.Dispose();
                        }
                    }

                    connected_txt.Text = "取消量測，請選擇下個量測裝置";

                    str_btn.Source = "start.png";
                    str_btn.Opacity = 0.3;
                    await Task.Delay(2000);
                    str_btn.Opacity = 1;
                    now_open_type = 0;
                    // A yes answer pushes the connection page again.
                    if (await this.DisplayAlert("詢問", "Comgo連續血氧、心率、血壓、ECG測量功能!\n\n\n看結果需要登入~\n是否要登入!", "是", "否"))
                    {
                        this.Navigation.PushAsync(new connect(), true);
                    }
                }

            }



        }
        /// <summary>
        /// Each duration handler stores its seconds under "time_select" and shows the selected
        /// image variant (suffix a), while the other two get suffix b. start_ppg reads the value at
        /// the next start.
        /// </summary>
        private void t_ck1(object sender, EventArgs e)
        {
            Application.Current.Properties["time_select"] = "120";
            time1.Source = "b120a.png";
            time2.Source = "b360b.png";
            time3.Source = "b600b.png";
        }
        private void t_ck2(object sender, EventArgs e)
        {
            Application.Current.Properties["time_select"] = "360";
            time1.Source = "b120b.png";
            time2.Source = "b360a.png";
            time3.Source = "b600b.png";
        }
        private void t_ck3(object sender, EventArgs e)
        {
            Application.Current.Properties["time_select"] = "600";
            time1.Source = "b120b.png";
            time2.Source = "b360b.png";
            time3.Source = "b600a.png";
        }

        /// <summary>
        /// Maps a connection state to the status text, colour and button availability. -1 means
        /// Bluetooth off, with choosing and starting both disabled; 0 means not connected; 2 means
        /// connected. 1 means pairing and applies only when a device is set and can connect, with
        /// choosing allowed and starting blocked. Any other value changes nothing.
        /// </summary>
        private async void ChangeConnectedType(int type)
        {
            if (type == -1)
            {
                can_choose = false;
                can_start = false;
                connected_txt.Text = "請開啟設備藍芽";
                button_open();
            }

            if (type == 0)
            {
                can_choose = true;
                can_start = true;
                button_open();
                connected_txt.Text = "未連接";
                connected_txt.TextColor = Color.FromRgb(255, 96, 96);
            }
            if (type == 1)
            {

                if (api.Bluetooth.ConnectDevices != null)
                {
                    if (api.Bluetooth.ConnectDevices.CanConnect)
                    {
                        can_choose = true;
                        can_start = false;
                        button_open();
                        connected_txt.Text = api.Bluetooth.ConnectDevices.Name + "配對中";
                        connected_txt.TextColor = Color.FromRgb(255, 96, 96);
                    }
                }

            }
            if (type == 2)
            {
                can_choose = true;
                can_start = true;
                button_open();
                connected_txt.Text = api.Bluetooth.ConnectDevices.Name + "配對成功";
                connected_txt.TextColor = Color.FromRgb(114, 149, 255);
            }
        }
        private void BluetoothStatusType(bool isfirst)
        {

            // The "ble_call" message is sent before api.Data.ble_check is read; if the check
            // fails, the page shows the off state and stops here.
            MessagingCenter.Send("check_status", "ble_call");
            if (!api.Data.ble_check)
            {
                ChangeConnectedType(-1);
                return;
            }
            if (api.Bluetooth.bluetooth == null)
            {

                // Creates the adapter on first use so the status checks below have an object to
                // read.
                api.Bluetooth.init();
            }
            if (!isBluetoothStatusType_first & isfirst)
            {
                isBluetoothStatusType_first = true;
            }
            // With isfirst the page shows "not connected" and attaches the adapter handler once.
            // Otherwise the adapter's current status selects pairing (Idle) or connected
            // (Connect); any other status leaves the display as it is.
            if (isfirst)
            {

                ChangeConnectedType(0);
                api.Bluetooth.bluetooth.AdapterStatusChange -= Bluetooth_AdapterStatusChange;
                api.Bluetooth.bluetooth.AdapterStatusChange += Bluetooth_AdapterStatusChange;
            }
            else
            {
                if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Idle)
                {
                    ChangeConnectedType(1);
                }
                else if(api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                {
                    ChangeConnectedType(2);
                }
            }
        }
        private void Bluetooth_AdapterStatusChange(object sender, AdapterConnectStatus e)
        {

            // Handling is marshalled to the main thread because it updates labels and shared page
            // state.
            Device.BeginInvokeOnMainThread(async () =>
            {

                if (e == AdapterConnectStatus.Idle)
                {
                    api.Bluetooth.isConnectLoop = false;
                    ChangeConnectedType(1);
                }
                // On Connect, scanning and the search and reconnect loops are switched off, and
                // GetbatteryData decides after its delay whether to begin the ECG.
                if (e == AdapterConnectStatus.Connect)
                {
                    api.Bluetooth.is_ble_reconnect = false;
                    api.Bluetooth.isSearchLoop = false;
                    api.Bluetooth.bluetooth.StopScanningForDevices();
                    GetbatteryData(0);
                }
                // On Disconnect the Bluetooth state is re-checked; the off state is shown only if
                // that check fails.
                if (e == AdapterConnectStatus.Disconnect)
                {
                    MessagingCenter.Send("check_status", "ble_call");


                    if (!api.Data.ble_check)
                    {
                        ChangeConnectedType(-1);
                        return;
                    }
                }
            });




        }
        /// <summary>
        /// ble搜尋
        /// </summary>
        /// <returns></returns>
        public async void BleConnectingLoop()
        {
            // Polls every 1.5 s for up to 370 rounds, about 555 s after the initial 1 s wait. It
            // ends early if the adapter object is gone or reports Connect. first_connect allows
            // one connect attempt; after it the loop keeps polling until Connect or the limit.
            await Task.Delay(1000);
            api.Bluetooth.StartSearchDevice();
            api.Bluetooth.isSearchLoop = true;
            int first_connect = 0;
            for (int i = 0; i < 370; i++)
            {
                if (api.Bluetooth.bluetooth == null)
                {
                    api.Bluetooth.StopSearchDevice();
                    return;
                }

                if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                {
                    api.Bluetooth.StopSearchDevice();
                    break;
                }

                if (first_connect == 0)
                {
                    for (int k = 0; k < api.Bluetooth.ScanDevices.Count; k++)
                    {
                        // The scanned Id is compared with the stored "ble_device_connect" value,
                        // so that key must already exist in Properties for the indexer to succeed.
                        if (api.Bluetooth.ScanDevices[k].Id == Application.Current.Properties["ble_device_connect"].ToString())
                        {
                            first_connect = 1;
                            api.Bluetooth.isConnectLoop = true;
                            api.Bluetooth.ConnectDevices = api.Bluetooth.ScanDevices[k];
                            can_choose = true;
                            can_start = false;
                            button_open();
                            connected_txt.Text = api.Bluetooth.ConnectDevices.Name + "配對中";
                            connected_txt.TextColor = Color.FromRgb(255, 96, 96);
                            api.Bluetooth.ConnectDevices.ConnectToDevice();
                            api.Bluetooth.StopSearchDevice();
                            break;
                        }
                    }
                }
                await Task.Delay(1500);
            }




        }

        /// <summary>
        /// For type 0 it waits 4 s in two steps, then declares the connection ready and begins the
        /// ECG if a start was requested (now_open_type non-zero). The connect_check snapshot taken
        /// before the waits lets a cancel or disconnect in between abort the sequence. Other type
        /// values do nothing, and exceptions are swallowed.
        /// </summary>
        private async void GetbatteryData(int type)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (type == 0)
                    {

                        var ch = api.Data.connect_check;
                        await Task.Delay(2000);
                        connected_txt.Text = "讀取裝置訊息中......";
                        await Task.Delay(2000);
                        if (api.Data.connect_check != ch)
                            return;
                        if (api.Bluetooth.ConnectDevices == null)
                            return;
                        if (api.Data.connect_check != ch)
                            return;
                        ChangeConnectedType(2);
                        connected_txt.Text = "開始量測";
                        if (now_open_type != 0)
                        {
                            start_ppg();
                        }
                    }
                }
                catch (Exception)
                {

                }
            });
        }
        /// <summary>
        /// "connect" starts scanning, waits 2.5 s and connects to the device already held in
        /// api.Bluetooth.ConnectDevices, then sets the reconnect and loop flags. "in" blanks the
        /// trace and refreshes the connection display.
        /// </summary>
        public async void msg_center(string str)
        {
            if (str == "connect")
            {
                api.Bluetooth.bluetooth.StartScanningForDevices();
                api.Bluetooth.isSearchLoop = true;
                await Task.Delay(2500);
                api.Bluetooth.ConnectDevices.ConnectToDevice();
                api.Bluetooth.is_ble_reconnect = true;
                api.Bluetooth.isConnectLoop = true;


            }
            if (str == "in")
            {
                // A one-element array gives the polygon nothing to join, so the next paint shows
                // an empty canvas.
                _points_ecg2 = new SKPoint[1];
                canvasView_ecg.InvalidateSurface();
                await Task.Delay(500);
                if (!isBluetoothStatusType_first)
                {
                    api.Bluetooth.ConnectDevices = null;
                    api.Bluetooth.init();
                    BluetoothStatusType(true);
                    await Task.Delay(500);
                }

                // Runs after any initialisation so the display reflects the adapter's current Idle
                // or Connect status.
                BluetoothStatusType(false);


            }
        }
        /// <summary>
        /// Applies the availability flags as opacity. str_btn_click checks str_btn.Opacity == 1, so
        /// this also enables or disables starting.
        /// </summary>
        private void button_open()
        {
            if (can_start)
            {
                str_btn.Opacity = 1;
            }
            else
            {
                str_btn.Opacity = 0.3;
            }

            if (t1)
            {
                time1.Opacity = 1;
            }
            else
            {
                time1.Opacity = 0.3;
            }
            if (t2)
            {
                time2.Opacity = 1;
            }
            else
            {
                time2.Opacity = 0.3;
            }
            if (t3)
            {
                time3.Opacity = 1;
            }
            else
            {
                time3.Opacity = 0.3;
            }


        }
        //ecg
        private async void start_ppg()
        {
            // Begins an ECG session. It resets buffers and the trace, sets now_open_type to 4,
            // sets TimerAll from the stored duration (120, 360 or 600, and 120 when nothing
            // matches), then after 2 s subscribes and starts the stream with
            // SampleRateDraw.Ecg_Ppg_400Hz. The watchdog waits 7 s and asks the device to reopen
            // the stream if check_ecg_open_new is unchanged; 15 s later it cancels and disconnects
            // if the value is still unchanged.
            connected_txt.Text = "開始ECG量測";
            can_choose = false;
            button_open();
            MessagingCenter.Send("keep_screen_on", "call");
            _points_ecg2 = new SKPoint[1];
            canvasView_ecg.InvalidateSurface();
            ecgList.Clear();
            point.Clear();
            point_add.Clear();
            percent = 0;
            now_open_type = 4;

            ecgCount = 0;
            ecgCount2 = 0;




            TimerAll = 120;
            if (api.Data.GetProperty("time_select") != "error")
            {
                if (Application.Current.Properties["time_select"].ToString() == "120")
                {
                    TimerAll = 120;
                }
                if (Application.Current.Properties["time_select"].ToString() == "360") { TimerAll = 360; }
                if (Application.Current.Properties["time_select"].ToString() == "600") { TimerAll = 600; }
            }
            sec.Text = "總量測時間:" + TimerAll + "秒";
            await Task.Delay(2000);
            // A cancel during the 2 s wait sets now_open_type to 0 through stop, and the session
            // ends before subscribing.
            if (now_open_type == 0)
            {
                return;
            }

            // Unsubscribing before subscribing keeps exactly one handler on the device event
            // across repeated sessions.
            api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpgEvent -= ConnectDevices_SelbetiaNotifyEcgPpgEvent;
            api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpgEvent += ConnectDevices_SelbetiaNotifyEcgPpgEvent;
            var started = await api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpg(true, SampleRateDraw.Ecg_Ppg_400Hz, false);


            // Snapshot taken after the start request; any later increment means samples arrived, a
            // button was pressed or stop ran.
            var check_ecg_open = check_ecg_open_new;
            // A false result means the stream did not start, so the session is stopped and the
            // device disconnected, with connect_check raised as in str_btn_click.
            if (started == false)
            {
                connected_txt.Text = "未偵測到手指，取消量測，請重新連接手環";
                stop();
                if (api.Bluetooth.ConnectDevices != null)
                {
                    if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                    {
                        api.Data.connect_check++;
                        api.Bluetooth.ConnectDevices.DisconnectDevice();
                        api.Bluetooth.ConnectDevices.Dispose();
                    }
                }
                return;
            }

            await Task.Delay(7000);

            // The first ECG sample raises the counter, which turns this reopen and the timeout
            // below into no-ops.
            if (check_ecg_open_new == check_ecg_open)
            {
                api.Bluetooth.ConnectDevices.ReopenEcgPpg();
            }

            await Task.Delay(15000);
            if (check_ecg_open_new == check_ecg_open)
            {
                connected_txt.Text = "未偵測到手指，取消量測，請重新連接手環";
                stop();
                if (api.Bluetooth.ConnectDevices != null)
                {
                    if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                    {
                        api.Data.connect_check++;
                        api.Bluetooth.ConnectDevices.DisconnectDevice();
                        api.Bluetooth.ConnectDevices.Dispose();
                    }
                }
            }

        }

        //健康模式開始偵測
        private async void start()
        {
            // Begins a health session. now_open_type is 4 during a 2 s pause, then 1. It
            // subscribes to the health event and requests it with hb 4, or 3, 5 or 7 when the
            // stored "time_select" is "10", "20" or "30". The watchdog waits 10 s and asks for a
            // reopen if check_ecg_open_new is unchanged, then waits 30 s more before cancelling
            // and disconnecting.
            connected_txt.Text = "開始量測，請將手指放置量測區";
            percent = 0;

            now_open_type = 4;

            ecgCount = 0;
            ecgCount2 = 0;


            TimerAll = 300;
            await Task.Delay(2000);

            can_choose = false;
            button_open();

            now_open_type = 1;

            api.Bluetooth.ConnectDevices.SelbetiaNotifyHealthEvent -= ConnectDevices_SelbetiaNotifyHealthEvent;
            api.Bluetooth.ConnectDevices.SelbetiaNotifyHealthEvent += ConnectDevices_SelbetiaNotifyHealthEvent;
            
            int hb = 4;
            ppg_time = hb;
            if (api.Data.GetProperty("time_select") != "error")
            {
                if (Application.Current.Properties["time_select"].ToString() == "10")
                {
                    ppg_time = hb = 3;
                }
                if (Application.Current.Properties["time_select"].ToString() == "20") { ppg_time = hb = 5; }
                if (Application.Current.Properties["time_select"].ToString() == "30") { ppg_time = hb = 7; }
            }
            // percent is 0 here, so the step is 100 / ppg_time rounded: 25 for 4, 20 for 5, 33 for
            // 3 and 14 for 7.
            health_time = Convert.ToInt32((100 - percent) / ppg_time);
            var started = await api.Bluetooth.ConnectDevices.SelbetiaNotifyHealth(true, false, false, hb);
            var check_ecg_open = check_ecg_open_new;

            if (started == false)
            {
                connected_txt.Text = "未偵測到手指，取消量測，請重新連接手環";
                stop();
                if (api.Bluetooth.ConnectDevices != null)
                {
                    if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                    {
                        api.Data.connect_check++;
                        api.Bluetooth.ConnectDevices.DisconnectDevice();
                        api.Bluetooth.ConnectDevices.Dispose();
                    }
                }
                return;
            }
            await Task.Delay(10000);
            
            if (check_ecg_open_new == check_ecg_open)
            {
                api.Bluetooth.ConnectDevices.ReopenHealth();
                await Task.Delay(30000);
            }
            else
            {
                await Task.Delay(30000);
            }

            if (check_ecg_open_new == check_ecg_open)
            {
                connected_txt.Text = "未偵測到手指，取消量測，請重新連接手環";
                stop();
                if (api.Bluetooth.ConnectDevices != null)
                {

                    if (api.Bluetooth.bluetooth.AdapterConnectStatus == AdapterConnectStatus.Connect)
                    {
                        api.Data.connect_check++;
                        api.Bluetooth.ConnectDevices.DisconnectDevice();
                        api.Bluetooth.ConnectDevices.Dispose();
                        
                    }
                }
            }
            
        }

        //停止量測
        private async void stop()
        {
            // Ends whatever session is active and then restores the header and start icon, locking
            // the start button for 3 s. With a device present it raises check_ecg_open_new to
            // disarm watchdogs, closes the right stream, sets now_open_type to 0 and waits 1 s.
            // Without a device, now_open_type is left as it was.
            MessagingCenter.Send("keep_screen_off", "call");
            can_choose = true;
            button_open();
            if (now_open_type != 0)
            {
                if (api.Bluetooth.ConnectDevices != null)
                {
                    check_ecg_open_new++;
                    // A pending start (-1) matches neither branch and is simply reset to 0 below.
                    if (now_open_type >= 4)
                    {
                        api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpgEvent -= ConnectDevices_SelbetiaNotifyEcgPpgEvent;
                        api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpg(false, SampleRateDraw.Ecg_Ppg_400Hz, false);




                    }
                    else if (now_open_type >= 1)
                    {
                        CloseHealth();
                    }
                    
                    now_open_type = 0;
                    await Task.Delay(1000);
                }

            }
            sec.Text = "ECG心電圖";
            str_btn.Source = "start.png";
            str_btn.Opacity = 0.3;
            await Task.Delay(3000);
            str_btn.Opacity = 1;

        }

        //關閉健康模式
        private void CloseHealth()
        {
            // Stops the health stream and detaches its handler when a session is active, leaving
            // now_open_type at 3. stop then sets it to 0, and the health handler moves on to
            // start_ppg.
            if (now_open_type != 0)
            {
                if (api.Bluetooth.ConnectDevices != null)
                {
                    api.Bluetooth.ConnectDevices.SelbetiaNotifyHealth(false, false, false, 0);
                    api.Bluetooth.ConnectDevices.SelbetiaNotifyHealthEvent -= ConnectDevices_SelbetiaNotifyHealthEvent;
                }
                now_open_type = 3;
            }

        }

        //健康模式主要事件
        private void ConnectDevices_SelbetiaNotifyHealthEvent(int Sequence, bool FinalData, int Hr, int Spo2, int Sys, int Dia, bool FingerStatus)

        {


            // Each notification counts as activity for start's watchdog, marks state 2 and
            // advances percent by health_time. With a step of 25 the display reads 25, 50, 75, 100
            // and then 99, because only values above 100 are pulled back to 99. FinalData closes
            // the health stream and, after 2 s, starts the ECG session.
            Device.BeginInvokeOnMainThread(async () =>
            {
                check_ecg_open_new++;
                now_open_type = 2;
                percent += health_time;

                if (percent > 100) percent = 99;
                connected_txt.Text = "心律血氧量測中，已完成" + percent + "%";
                if (FinalData == true)
                {
                    CloseHealth();
                    await Task.Delay(2000);
                    connected_txt.Text = "切換量測ECG!";

                    start_ppg();
                }
            });

        }

        /// <summary>
        /// Adds one batch of samples to the 200-slot window and rebuilds the pixel array the paint
        /// handler draws; the trace is built from the Ecg values, each divided by 100. While the
        /// window is filling, samples are appended after ecgCount; once it is full, the window
        /// shifts left by the batch length and the batch is written at the tail. Exceptions are
        /// caught and ignored.
        /// </summary>
        private void draw_data_arr_ir(int[] ir ,int[] Ecg, int[] Ppg, bool rescale)
        {
            try
            {
                if (Ecg.Length < 1)
                {
                    return;

                }

                // Only the batch's last sample widens the range here; a rescale below reads every
                // slot instead.
                ymax_ecg = Math.Max(ymax_ecg, (Ecg[Ecg.Length - 1] / 100d));
                ymin_ecg = Math.Min(ymin_ecg, (Ecg[Ecg.Length - 1] / 100d));
                if (rescale == true)
                {
                    ymax_ecg = double.MinValue;
                    ymin_ecg = double.MaxValue;
                    // Unfilled slots hold zero, so zero Y values are kept out of the minimum.
                    for (count_i = 0; count_i < _points_ecg.Length; count_i++)
                    {
                        ymax_ecg = Math.Max(ymax_ecg, _points_ecg[count_i].Y);
                        if (_points_ecg[count_i].Y != 0) { ymin_ecg = Math.Min(ymin_ecg, _points_ecg[count_i].Y); }

                    }
                }
                // Samples go to slot ecgCount + 1 onward. Once the last index (199) is reached,
                // ecgCount stays there, the remaining samples of the batch overwrite that slot,
                // and the scroll below also runs in this call.
                if (ecgCount < _points_ecg.Length - 1)
                {
                    for (int i = 0; i < Ecg.Length; i++)
                    {
                        if (ecgCount <= _points_ecg.Length - 1)
                        {
                            ecgCount++;
                            if (ecgCount > _points_ecg.Length - 1) { ecgCount = _points_ecg.Length - 1; }
                            _points_ecg[ecgCount].X = ecgCount;
                            _points_ecg[ecgCount].Y = (float)(Ecg[i] / 100d);
                        }
                    }
                }
                // Spreads the 200 slots over the canvas width plus 50 px, so the newest slots fall
                // just past the right edge: on a 1000 px canvas w_scale is 1050 / 200 = 5.25 and
                // slot 199 lands at 1044.75. The vertical scale maps ymax - ymin onto the canvas
                // height.
                w_scale_ecg = (infow_ecg + 50) / _points_ecg.Length;
                h_scale_ecg = infoh_ecg / (float)(ymax_ecg - ymin_ecg);

                // Sized to ecgCount, so the trace grows from the left until the window is full.
                _points_ecg2 = new SKPoint[ecgCount];
                for (count_i = 0; count_i < _points_ecg.Length; count_i++)
                {
                    // Iterating upward, slot i reads slot i + batch length, which has not been
                    // overwritten yet. With a 6-sample batch, slots 0 to 193 take the values of
                    // slots 6 to 199, and slots 194 to 199 receive the new samples in order.
                    if (ecgCount >= _points_ecg.Length - 1)
                    {
                        if (count_i < _points_ecg.Length - Ecg.Length)
                        {
                            _points_ecg[count_i].Y = _points_ecg[count_i + Ecg.Length].Y;

                        }
                        else
                        {
                            _points_ecg[count_i].Y = (float)(Ecg[count_i - (_points_ecg.Length - Ecg.Length)] / 100d);
                        }
                    }
                    if (count_i < ecgCount)
                    {
                        // Pixel Y is measured from ymin, so the smallest value in range maps to 0.
                        _points_ecg2[count_i].X = (float)(_points_ecg[count_i].X * w_scale_ecg);
                        _points_ecg2[count_i].Y = (float)((_points_ecg[count_i].Y - ymin_ecg) * h_scale_ecg);
                    }

                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Receives each device sample and does all its work on the main thread. The first sample
        /// of a stream starts a 30 ms drawing timer. Every sample goes into the raw arrays and
        /// ecgList and may trigger an intermediate filter pass, and whole-second timestamps drive
        /// the countdown that ends the session.
        /// </summary>
        private void ConnectDevices_SelbetiaNotifyEcgPpgEvent(int Millisecond, int ir, int Ecg, int Ppg, int Data_count)
        {

            Device.BeginInvokeOnMainThread(async () =>
            {

                if (ecgCount2 == 0)
                {
                    // Counts as activity for start_ppg's watchdog; the raw arrays are replaced so
                    // this stream starts from empty buffers.
                    check_ecg_open_new++;
                    connected_txt.Text = "ECG量測中";
                    int drawn = 0, elapsed = 0;
                    ecg_l = new int[150000];
                    ppg_l = new int[150000];
                    ir_l = new int[150000];
                    int per_tick = 6;
                    // After a 1 s lead (elapsed >= 1000), each tick draws up to per_tick samples
                    // starting at drawn, so 6 samples per 30 ms gives at most about 200 samples
                    // per second on screen. The timer repeats while now_open_type is 4; that check
                    // runs at tick time, outside the posted action.
                    Device.StartTimer(TimeSpan.FromMilliseconds(30), () =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            elapsed += 30;

                            if (elapsed >= 1000)
                            {
                                var ecg_part = new List<int>();
                                var ppg_part = new List<int>();
                                var ir_part = new List<int>();
                                bool rescale = false;

                                int taken = 0;
                                    
                                for (int datai = drawn; datai < ecg_l.Length; datai++)
                                {
                                    taken++;
                                        // A zero entry means the writer has not reached this index
                                        // yet, so the tick stops and resumes here on the next
                                        // tick.
                                        if (taken > per_tick) { break; }
                                        if (ecg_l[datai] == 0) { break; }
                                        // Every 200th sample drawn (0, 200, 400 and so on) asks
                                        // draw_data_arr_ir to recompute the range from the whole
                                        // window.
                                        if (drawn++ % 200 == 0)
                                        {
                                            rescale = true;
                                        }
                                        ecg_part.Add(ecg_l[datai]);
                                        ppg_part.Add(ppg_l[datai]);
                                        ir_part.Add(ir_l[datai]);
                                    }

                                    if (ecg_part.Count < 1) { return; }
                                    draw_data_arr_ir(ir_part.ToArray(), ecg_part.ToArray(), ppg_part.ToArray(), rescale);
                                    rescale = false;



                                    canvasView_ecg.InvalidateSurface();
                                }
                            });
                            if (now_open_type == 4)
                            {
                                return true;
                            }
                            return false;
                        });

                    }


                    // ecgCount2 indexes the 150000-entry arrays and counts the samples in this
                    // stream.
                    ecg_l[ecgCount2] = Ecg;
                    ppg_l[ecgCount2] = Ppg;
                    ir_l[ecgCount2] = ir;
                    ecgCount2++;
                    // Locked because ecg_filter copies and clears the list on a worker thread.
                    lock (ecgList) { ecgList.Add(Ecg); }
                    // An intermediate pass starts once 4000 samples have gathered and no pass is
                    // in flight; the pass clears ecgList, so the next one starts after another
                    // 4000. No pass starts within the last 10 seconds, which leaves the remaining
                    // samples to the final pass.
                    if (ecgList.Count >= 4000 && ecg_filter_count == 0 && TimerAll > 10)
                    {

                        ecg_filter_count++;
                        ecg_filter(0);

                    }
                    // Only samples whose device timestamp is a whole second count the timer down,
                    // so TimerAll follows device time rather than sample count.
                    if (Millisecond % 1000 == 0)
                    {
                        if (TimerAll > 0)
                        {
                            sec.Text = "剩餘時間:" + TimerAll + "秒";
                        }

                        TimerAll--;
                        if (TimerAll <= 0)

                        {
                            TimerAll = 0;
                            // The stream is closed and now_open_type set to 0 before stop runs, so
                            // stop skips its device branch and only resets the UI.
                            if (now_open_type == 4)
                            {


                                api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpgEvent -= ConnectDevices_SelbetiaNotifyEcgPpgEvent;
                                api.Bluetooth.ConnectDevices.SelbetiaNotifyEcgPpg(false, SampleRateDraw.Ecg_Ppg_400Hz, false);
                                now_open_type = 0;

                                stop();

                                connected_txt.Text = "量測完成";
                                if (api.Data.GetProperty("last_device_name") == "error")
                                {
                                    connected_txt.Text = "量測完成，請選擇連接設備";
                                }

                                sec.Text = "量測完成";

                                api.Bluetooth.ConnectDevices.DisconnectDevice();
                                // Shows the loading overlay, then runs the final pass with type 1.
                                // ecg_filter_count is raised first so the constructor's timer
                                // waits for the outcome.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    load_icon_rowdata.IsVisible = true;
                                    background.IsVisible = true;
                                    await Task.Delay(300);
                                    ecg_filter_count++;
                                    ecg_filter(1);
                                });
                            }
                        }

                    }
                });
        }
        private async void open_ecg()
        {
            // Covers the whole root layout with a white panel holding a title, a back control and
            // a scrollable result chart, fading it in over 500 ms. The back control is a 50×50 tap
            // area over the back image; tapping it fades the panel out and removes it. Each call
            // adds a new panel.
            var more = new Grid
            {
                BackgroundColor = Color.White
            };
            var lb = new Label
            {
                Margin = new Thickness(0, 10, 0, 0),
                Text = "量測結果",
                FontSize = 16,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            var more_add = new ScrollView
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 50, 0, 0),
                BackgroundColor = Color.FromHex("#fff"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var p = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var back_click = new StackLayout
            {
                HeightRequest = 50,
                WidthRequest = 50,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            var back = new Image
            {
                Margin = new Thickness(10, 10, 0, 0),
                Source = "MasterPage_Back.png",
                HeightRequest = 25,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            back_click.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    await more.FadeTo(0, 500);
                    ret.Children.Remove(more);

                })
            });
            more_add.Content = p;
            p.Children.Add(await CreateChart_ecg_more());
            more.Children.Add(lb);
            more.Children.Add(back);
            more.Children.Add(back_click);
            more.Children.Add(more_add);
            more.Opacity = 0;
            // The constraints place the panel at 0,0 with the parent's full width and height.
            ret.Children.Add(more, Constraint.RelativeToParent(parent => parent.Width * 0), Constraint.RelativeToParent(parent => parent.Height * 0), Constraint.RelativeToParent(parent => parent.Width * 1), Constraint.RelativeToParent(parent => parent.Height * 1));
            await more.FadeTo(1, 500);
        }
        private async Task<SfChart> CreateChart_ecg_more()
        {

            // Builds a pan-only chart over point. The X axis runs from 0 to point.Count / 100
            // seconds and is zoomed to the last 4 s: with 3000 points, Maximum is 30, ZoomFactor
            // is 4 / 30 ≈ 0.133 and ZoomPosition ≈ 0.867, which shows 26 to 30 s.
            ChartZoomPanBehavior chartzoompanbehavior = new ChartZoomPanBehavior()
            {
                EnablePanning = true,
                EnableZooming = false,
                EnableSelectionZooming = false,
                EnableDoubleTap = false,
            };
            SfChart chart = new SfChart
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgba(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0)
            };
            NumericalAxis numericalaxis = new NumericalAxis
            {
                Minimum = 0,
                Maximum = point.Count / 100d,
                ShowMinorGridLines = false
            };
            numericalaxis.ZoomFactor = 4 / numericalaxis.Maximum;
            numericalaxis.ZoomPosition = 1 - numericalaxis.ZoomFactor;
            chart.Scroll += (object sender, ChartScrollEventArgs e) =>
            {
            };

            numericalaxis.AxisLineStyle.StrokeColor = Color.FromRgba(0, 0, 0, 0);
            numericalaxis.ShowMinorGridLines = true;
            numericalaxis.ShowMajorGridLines = true;
            numericalaxis.MinorGridLineStyle.StrokeColor = Color.FromRgba(227, 50, 72, 160);
            numericalaxis.MinorGridLineStyle.StrokeWidth = 0.3;
            // Major lines every 0.2 s with four minor lines between them give 0.04 s cells, the
            // grid of standard ECG paper.
            numericalaxis.MinorTicksPerInterval = 4;
            numericalaxis.MajorGridLineStyle.StrokeColor = Color.FromRgba(227, 50, 72, 255);
            numericalaxis.MajorGridLineStyle.StrokeWidth = 1;
            numericalaxis.MajorTickStyle.TickSize = 0;
            numericalaxis.MinorTickStyle.TickSize = 0;
            numericalaxis.LabelStyle.TextColor = Color.FromRgba(0, 0, 0, 255);
            numericalaxis.LabelStyle.Margin = 5;
            numericalaxis.LabelStyle.LabelFormat = "0.0s";
            numericalaxis.LabelStyle.LabelsPosition = AxisElementPosition.Outside;
            numericalaxis.Interval = 0.2;
            numericalaxis.EnableAutoIntervalOnZooming = false;
            chart.PrimaryAxis = numericalaxis;

            NumericalAxis yAxis = new NumericalAxis
            {
                ShowMajorGridLines = false,
                ShowMinorGridLines = false
            };
            yAxis.AxisLineStyle.StrokeColor = Color.FromRgba(0, 0, 0, 0);
            yAxis.ShowMinorGridLines = true;
            yAxis.ShowMajorGridLines = true;
            yAxis.MinorGridLineStyle.StrokeColor = Color.FromRgba(227, 50, 72, 160);
            yAxis.MinorGridLineStyle.StrokeWidth = 0.3;
            yAxis.MinorTicksPerInterval = 4;
            yAxis.MajorGridLineStyle.StrokeColor = Color.FromRgba(227, 50, 72, 255);
            yAxis.MajorGridLineStyle.StrokeWidth = 1;
            yAxis.MajorTickStyle.TickSize = 0;
            yAxis.MinorTickStyle.TickSize = 0;
            // The Y labels are fully transparent, so only the grid shows on that axis.
            yAxis.LabelStyle.TextColor = Color.FromRgba(0, 0, 0, 0);
            yAxis.LabelStyle.Margin = 0;
            yAxis.LabelStyle.LabelsPosition = AxisElementPosition.Inside;
            yAxis.Interval = 4;
            yAxis.EnableAutoIntervalOnZooming = false;
            chart.SecondaryAxis = yAxis;

            FastLineSeries fastlineseries = new FastLineSeries()
            {
                ListenPropertyChange = false,
                Color = Color.FromHex("#000002"),
                ItemsSource = point,
                XBindingPath = "X",
                YBindingPath = "Y",
                StrokeWidth = 1,
            };
            chart.Series.Add(fastlineseries);
            chart.ChartBehaviors.Add(chartzoompanbehavior);
            // Centres the Y axis on the values inside the visible 4 s window.
            AdjustYExtent3(point, numericalaxis, yAxis, 1, 0);

            return chart;
        }
        private async void ecg_filter(int type)
        {
            // Runs one smoothing pass on the thread pool over every raw sample gathered so far. A
            // pass succeeds only if RunCalculate does not return Fail_NotMeetPRStandard and
            // GetSmooth_ECG yields values. Type 1 (final) records 1 or -1 in ecg_filter_val, and
            // type 0 records nothing. Every path, including an exception or an empty list, lowers
            // ecg_filter_count.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Run(() =>
                {
                    try
                    {
                        if (ecgList.Count > 0)
                        {
                            double[] ecg;
                            // The copy and clear happen together under the lock, so samples
                            // arriving meanwhile go to the next pass, and a chunk that fails adds
                            // nothing to point_add.
                            lock (ecgList) { ecg = ecgList.ToArray(); ecgList.Clear(); }

                            com.Phone_DataTool dt = new com.Phone_DataTool();
                            if (dt.RunCalculate(ecg, 200, "R") != com.Phone_DataTool.eRanStatus.Fail_NotMeetPRStandard)
                            {
                                var smooth = dt.GetSmooth_ECG();
                                if (smooth.Length != 0)
                                {
                                    for (int i = 0; i < smooth.Length; i++)
                                    {
                                        point_add.Add(smooth[i]);
                                    }
                                    
                                    if (type == 1)
                                    {
                                        ecg_filter_val = 1;
                                    }
                                    ecg_filter_count--;
                                    return;
                                }
                            }
                        }

                        if (type == 1)
                        {
                            ecg_filter_val = -1;
                        }
                        ecg_filter_count--;

                    }
                    catch (Exception)
                    {
                        if (type == 1)
                        {
                            ecg_filter_val = -1;
                        }
                        ecg_filter_count--;
                    }

                });


            });

        }
        private void AdjustYExtent3(ObservableCollection<ChartData> pt, NumericalAxis xaxis, NumericalAxis yaxis, int id, double padding)
        {


            // Averages Y over the points inside the X axis's visible window, centres a 70-unit Y
            // range on that average and zooms to half of it. With an average of 10 the range is
            // -25 to 45, and ZoomPosition 0.2 with ZoomFactor 0.5 shows -11 to 24. The window
            // bounds multiply Maximum by the zoom fractions, which matches the axis because its
            // minimum is 0. If no point falls in the window the average is 0 / 0, which is NaN.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (xaxis != null && yaxis != null)
                {
                    double mins = double.MaxValue,
                           maxs = double.MinValue,
                           avgs = 0;
                    List<ChartData> items = new List<ChartData>(pt.Where(p => p.X >= xaxis.Maximum * xaxis.ZoomPosition
                            && p.X <= xaxis.Maximum * (xaxis.ZoomPosition + xaxis.ZoomFactor)));
                    for (int i = 0; i < items.Count; i++)
                    {
                        mins = Math.Min(mins, items[i].Y);
                        maxs = Math.Max(maxs, items[i].Y);
                        avgs = avgs + items[i].Y;
                    }
                    avgs /= items.Count;

                    yaxis.Maximum = avgs + 35;
                    yaxis.Minimum = avgs - 35;
                    yaxis.ZoomFactor = 0.5;
                    yaxis.ZoomPosition = 0.2;
                }

            });
        }
    }
}
