/*
 * Single Android screen that scans for Bluetooth devices and lets the user pick one. It then
 * either connects to read back status and configuration, or runs a short acquisition and prints
 * the samples. Handlers share state through fields: scan results in deviceList, the chosen macId
 * and deviceId, the last opened device, and displayInfo, which the background work builds and the
 * click handler shows after the await. Each long step runs inside Task.Run while the progress bar
 * is visible. The expected order is scan, select, then connect or start, and both of those
 * handlers refuse to run while macId is still empty.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using System.Collections.Generic;
using System;
using CommonDeviceAPI.Android;
using RaldaRex.Devices.BioRadio;
using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.Common;
using Android.Views;
using System.Threading.Tasks;
using RaldaRex.Devices.Common.TransportLayer;

namespace SampleProject_BioRadio_XamarinSDK
{
    [Activity(Label = "SampleProject_BioRadio_XamarinSDK", MainLauncher = true)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Holds the full info of each discovered device in discovery order; a tapped row's
        /// position is used as an index into this list, so rows and entries must be appended
        /// together.
        /// </summary>
        List<BluetoothDeviceInfo> deviceList = new List<BluetoothDeviceInfo>();
        List<string> deviceListForUI = new List<string>();

        TextView pairedSensorIdText;
        TextView scrollViewText;
        Button startScan;

        ListView lstDevices;
        private BluetoothSearchUtility search;
        ArrayAdapter<string> adapter;
        /// <summary>
        /// An empty string means no device has been selected yet.
        /// </summary>
        string macId= "";
        string deviceId = "";

        Button connectButton;
        Button startDataButton;

        /// <summary>
        /// The device most recently opened by connect or acquisition; it stays null until the first
        /// one, which DisconnectDevice checks.
        /// </summary>
        BioRadioDevice device;
        /// <summary>
        /// Filled on a worker thread and read on the UI thread once the awaited task finishes.
        /// </summary>
        string displayInfo="";

        ProgressBar progressbar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.Main);
            pairedSensorIdText = FindViewById<TextView>(Resource.Id.pairedSensorIdText);
            scrollViewText = FindViewById<TextView>(Resource.Id.scrollViewText);

            startScan = FindViewById<Button>(Resource.Id.startScan);
            startScan.Click += OnStartScan;
            
            lstDevices = FindViewById<ListView>(Resource.Id.lstDevices);
            lstDevices.ItemClick += OnItemClick;
            // The list view shows only the DeviceId strings; the matching details stay in
            // deviceList.
            adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, deviceListForUI);
            lstDevices.Adapter = adapter;

            connectButton = FindViewById<Button>(Resource.Id.connectButton);
            connectButton.Click += ConnectButton_Click;

            startDataButton = FindViewById<Button>(Resource.Id.startDataButton);
            startDataButton.Click += StartButton_Click;

            progressbar = FindViewById<ProgressBar>(Resource.Id.pb);
            progressbar.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// The progress bar stays visible for as long as the awaited scan runs, and the code after
        /// the await resumes on the UI thread.
        /// </summary>
        private async void OnStartScan(object sender, EventArgs e)
        {
            pairedSensorIdText.Text = "Scanning ...please wait! ";
            scrollViewText.Text = "\nPlease wait ... scanning for BioRadio device(s)!  \n\nTime: Up to 30 seconds.";            

            progressbar.Visibility = ViewStates.Visible;
            await scanForDevice();
            progressbar.Visibility = ViewStates.Invisible;

            scrollViewText.Text = "\nSelect a BioRadio device!";
        }
        
        private async Task scanForDevice()
        {
            // The Bluetooth work runs off the UI thread, so the label update inside it has to go
            // through RunOnUiThread.
            await Task.Run(() =>
            {
                // Any device left open by an earlier operation is closed before a new search
                // starts.
                DisconnectDevice();
                search = new BluetoothSearchUtility("BioRadio");
                search.DeviceFoundEvent += MyFoundDvice;                
                // The "Select a device!" text is set only after this call returns.
                search.FindBluetoothDevices();
                RunOnUiThread(() => pairedSensorIdText.Text = "Select a device!");
            });
        }

        /// <summary>
        /// Called for each reported device; a DeviceId already in deviceList is ignored, so a
        /// device reported twice produces one row.
        /// </summary>
        void MyFoundDvice(object sender, DeviceFoundEventArgs e)
        {           
            if (newDevice(e.DeviceInfo.DeviceId))
            {
                deviceList.Add(e.DeviceInfo);
                ((ArrayAdapter)lstDevices.Adapter).Add(e.DeviceInfo.DeviceId);
            }
        }
        /// <summary>
        /// Linear search by DeviceId; it returns true when no stored entry matches, including when
        /// the list is empty.
        /// </summary>
        private bool newDevice(string dev)
        {
            for(int i=0; i < deviceList.Count; i++)
            {                
                if(deviceList[i].DeviceId == dev)
                {
                    return false;
                }
            }
            return true;
        }

        void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {            
            // The position indexes deviceList directly, which relies on MyFoundDvice adding the
            // entry and the row in the same order.
            deviceId = deviceList[e.Position].DeviceId;
            macId = deviceList[e.Position].MacId;

            Toast.MakeText(this, deviceId + "  :  " + macId, ToastLength.Short).Show();
            pairedSensorIdText.Visibility = ViewStates.Visible;
            pairedSensorIdText.Text = string.Format("Device selected: {0}", deviceId);
            scrollViewText.Text = "\nBioRadio device selected: "+deviceId;
        }

        private async void ConnectButton_Click(object sender, EventArgs e)
        {
            scrollViewText.Text = "";
            if (macId != "")
            {
                scrollViewText.Text = "\nPlease wait ... connecting the device: " + deviceId + "\n\nTime: Up to 1 minute.";
                progressbar.Visibility = ViewStates.Visible;
                await connectDevice();
                progressbar.Visibility = ViewStates.Invisible;
                scrollViewText.Text = displayInfo;
            }
            else
            {
                scrollViewText.Text = "\nSelect a BioRadio device first!";
            }
        }

        private async Task connectDevice()
        {
            await Task.Run(() =>
            {
                // Closes the previously opened device before a new connection is made.
                DisconnectDevice();
                var core = new AndroidTransportProvider();
                var deviceManager = new BioRadioDeviceManager(core);
                // The using block disposes the device when it ends, but the field still refers to
                // it afterward.
                using (device = deviceManager.GetBluetoothDevice(macId))
                {
                    var intialConfiguration = InitialConfiguration.GetInitialConfiguration();
                    device.SetConfiguration(intialConfiguration);

                    // Reading the configuration back means the text reports what the device holds,
                    // not the local object that was sent.
                    BioRadioConfiguration configuration = device.GetConfiguration();

                    BatteryInfo batteryInfo = device.GetBatteryInfo();

                    DateTime deviceTime = device.GetDeviceTime();

                    // displayInfo is rebuilt from scratch on each connect.
                    displayInfo = "Device Connected: " + deviceId;

                    displayInfo = displayInfo + "\nVoltage: " + batteryInfo.Voltage;
                    displayInfo = displayInfo + "\nCurrent Device Time: " + deviceTime.ToString();

                    displayInfo = displayInfo + "\n        Will now retrieve configuration data:";
                    displayInfo = displayInfo + "\nTermination: " + configuration.Termination;
                    displayInfo = displayInfo + "\nName: " + configuration.Name;
                    displayInfo = displayInfo + "\nPatientGroundDriven: " + configuration.PatientGroundDriven;
                    displayInfo = displayInfo + "\nPerformLeadOffDetection: " + configuration.PerformLeadOffDetection;
                    displayInfo = displayInfo + "\nSampleRate: " + configuration.SampleRate;

                    displayInfo = displayInfo + "\n       Signals ENABLED";
                    // Lists the names of the signal groups the device exposes under the
                    // configuration just applied.
                    foreach (SignalGroup group in device.SignalGroups)
                    {
                        displayInfo = displayInfo + "\nSignal_ " + group.Name;
                    }
                }
            });
        }

        private async void StartButton_Click(object sender, EventArgs e)
        {   
            scrollViewText.Text = "";
            if (macId != "")
            {
                scrollViewText.Text = "\nPlease wait ... start acquisition! \n\n Shake the BioRadio for gyro data! \n\n Time: Up to 2 minute.";        
                // Unlike connect, this disconnect runs on the UI thread before the background task
                // starts.
                DisconnectDevice();
               
                Toast.MakeText(this, "Please wait ... starting acquisition! ", ToastLength.Long).Show();

                progressbar.Visibility = ViewStates.Visible;
                await startAcquisition();
                progressbar.Visibility = ViewStates.Invisible;

                scrollViewText.Text = displayInfo;
            }
            else
            {
                scrollViewText.Text = "\n Select a BioRadio device first!";
            }
        }

        private async Task startAcquisition()
        {
            await Task.Run(() =>
            { 
                // Resets the text so that only this run's results are shown.
                displayInfo = "  Acquisition results:";

                var intialConfiguration = InitialConfiguration.GetInitialConfiguration();
                // additionalConfig changes the object it is given and returns that same object.
                var sampleConfiguration = additionalConfig(intialConfiguration);
                
                var core = new AndroidTransportProvider();
                var deviceManager = new BioRadioDeviceManager(core);

                using (device = deviceManager.GetBluetoothDevice(macId))
                {
                    device.SetConfiguration(sampleConfiguration);
                    // The configuration must be sent before acquisition starts so that only the
                    // channels left enabled are acquired.
                    device.StartAcquisition();

                    int readCount = 0;
                    // readCount counts every value printed across all channels. The loop keeps
                    // making passes over the signal groups, reading whatever array each channel
                    // returns, until more than 3000 values have been seen.
                    while (readCount <= 3000 )
                    {
                        foreach (SignalGroup group in device.SignalGroups)
                        {
                            foreach (BioRadioSignal channel in group)
                            { 
                                var scaledData = channel.GetScaledValueArray();

                                foreach (double data in scaledData)
                                {
                                    readCount++;
                                    // The format "##.####" keeps at most four decimals, so 1.23456
                                    // prints as "1.2346", followed by three spaces.
                                    displayInfo = displayInfo + "\nFrom: " +
                                        channel.Name + " - Value_ " +
                                        readCount + " :  " + data.ToString("##.####   ");

                                    // At the 3001st value acquisition stops. The break exits only
                                    // the per-value loop, and the while condition ends the outer
                                    // loop after the current pass over the groups.
                                    if (readCount > 3000)
                                    {
                                        device.StopAcquisition();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Recording and acquisition are stopped before disconnecting; nothing happens if no device
        /// has been opened yet.
        /// </summary>
        private void DisconnectDevice()
        {
            if (device != null)
            {
                if (device.IsRecording)
                {
                    device.StopRecording();
                }

                if (device.IsAcquiring)
                {
                    device.StopAcquisition();
                }

                device.Disconnect();
            }
        }

        /// <summary>
        /// Starting from the initial configuration, this turns off the event marker, the first two
        /// external sensors and the biopotential channels at indexes 2 to 7. Only the first two
        /// biopotential channels stay on, with bit resolutions of 12 and 16.
        /// </summary>
        private BioRadioConfiguration additionalConfig(BioRadioConfiguration config)
        {
            config.Termination = BioPotentialTermination.MonopolarDifferential;

            config.EventMarkerChannel.Enabled = false;
            config.ExternalSensors[0].Enabled = false;
            config.ExternalSensors[1].Enabled = false;

            config.BioPotentialChannels[0].BitResolution = 12;
            config.BioPotentialChannels[1].BitResolution = 16;

            config.BioPotentialChannels[2].Enabled = false;
            config.BioPotentialChannels[3].Enabled = false;
            config.BioPotentialChannels[4].Enabled = false;
            config.BioPotentialChannels[5].Enabled = false;
            config.BioPotentialChannels[6].Enabled = false;
            config.BioPotentialChannels[7].Enabled = false;

            return config;
        }
    }
}
