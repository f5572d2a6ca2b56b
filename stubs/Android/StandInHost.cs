// Stand-in for what Android does for an app: it launches the activity marked MainLauncher, delivers
// each command read from standard input as the tap it stands for, waits until the tap's handler
// has finished and prints the screen. It is not part of the SDK.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Commands: scan (startScan), select N (list item N), connect (connectButton),
    /// start (startDataButton), quit.
    /// </summary>
    public class StandInHost
    {
        private readonly Type launcher;
        private Activity activity;

        public StandInHost(Assembly app)
        {
            Android.Runtime.ResourceIdManager.Application = app;
            launcher = app.GetTypes().First(t => t.GetCustomAttributes<ActivityAttribute>().Any(a => a.MainLauncher));
        }

        /// <summary>
        /// Creates the launcher activity on the main thread and gives its first screen.
        /// </summary>
        public string Launch()
        {
            MainThread.Post(() =>
            {
                Android.Runtime.ResourceIdManager.UpdateIdValues();
                activity = (Activity)Activator.CreateInstance(launcher);
                activity.Create();
            });
            MainThread.WaitIdle();
            return Screen();
        }

        /// <summary>
        /// Delivers one command as its tap, waits for its handler to finish and gives the screen.
        /// </summary>
        public string Execute(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length == 0 ? "" : words[0];
            int position;
            if (verb == "select" && words.Length == 2 && int.TryParse(words[1], out position))
            {
                ListView list = View<ListView>("lstDevices");
                if (position < 0 || list.Adapter == null || position >= list.Adapter.Count)
                    return "No list item " + position + "\n";
                MainThread.Post(() => list.PerformItemClick(null, position, position));
            }
            else if (verb == "scan" || verb == "connect" || verb == "start")
            {
                Button button = View<Button>(verb == "scan" ? "startScan" : verb == "connect" ? "connectButton" : "startDataButton");
                MainThread.Post(() => button.PerformClick());
            }
            else
                return "Commands: scan, select N, connect, start, quit\n";
            MainThread.WaitIdle();
            return Screen();
        }

        private T View<T>(string idName) where T : View
        {
            return activity.ContentView.Descendants().OfType<T>().First(v => v.IdName == idName);
        }

        /// <summary>
        /// Both text views, the list, the progress bar's visibility and the toasts shown since the
        /// last screen.
        /// </summary>
        public string Screen()
        {
            StringBuilder screen = new StringBuilder();
            foreach (View view in activity.ContentView.Descendants())
            {
                if (view is Button)
                    continue;
                if (view is TextView)
                    screen.AppendFormat("[{0}]{1} {2}\n", view.IdName, view.Visibility == ViewStates.Visible ? "" : " (" + view.Visibility + ")", ((TextView)view).Text);
                else if (view is ListView)
                {
                    IListAdapter adapter = ((ListView)view).Adapter;
                    screen.AppendFormat("[{0}]\n", view.IdName);
                    for (int i = 0; adapter != null && i < adapter.Count; i++)
                        screen.AppendFormat("  {0}: {1}\n", i, adapter.GetItem(i));
                }
                else if (view is ProgressBar)
                    screen.AppendFormat("[{0}] {1}\n", view.IdName, view.Visibility);
            }
            lock (Toast.Shown)
            {
                foreach (string toast in Toast.Shown)
                    screen.AppendFormat("[toast] {0}\n", toast);
                Toast.Shown.Clear();
            }
            return screen.ToString();
        }

        /// <summary>
        /// AndroidStandIn APP.dll: runs the app, one command a line from standard input.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AndroidStandIn APP.dll");
                return 2;
            }
            StandInHost host = new StandInHost(Assembly.LoadFrom(args[0]));
            Console.Write(host.Launch());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.Write(host.Execute(line));
                Console.WriteLine("----");
            }
            return 0;
        }
    }
}
