// Stand-in for the Android platform (the sample app's host): only the members that the app and the
// Android part of the common library call. Views keep their state, a button's and a list item's
// click can be performed, SetContentView inflates the app's own layout file, and work is delivered
// on one main (UI) thread. It is not part of the SDK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android
{
    public partial class Resource
    {
        public partial class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Runtime
{
    /// <summary>
    /// Lets the app's Resource class copy its ids into the resource classes of its libraries.
    /// </summary>
    public static class ResourceIdManager
    {
        private static bool idsUpdated;

        /// <summary>
        /// The app whose resources are in use; the host sets it when it launches the app.
        /// </summary>
        public static Assembly Application { get; set; }

        public static void UpdateIdValues()
        {
            if (idsUpdated || Application == null)
                return;
            idsUpdated = true;
            Type resource = Application.GetTypes().First(t => t.Name == "Resource" && t.GetMethod("UpdateIdValues") != null);
            resource.GetMethod("UpdateIdValues").Invoke(null, null);
        }
    }
}

namespace Android.Content
{
    /// <summary>
    /// Holds the registered broadcast receivers, shared by the whole process as Android's are.
    /// </summary>
    public class Context
    {
        private static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
                receivers.RemoveAll(r => r.Key == receiver);
        }

        /// <summary>
        /// Delivers the intent on the main thread to each receiver whose filter has its action.
        /// </summary>
        internal void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
                targets = receivers.Where(r => r.Value.Actions.Contains(intent.Action)).Select(r => r.Key).ToList();
            foreach (BroadcastReceiver receiver in targets)
                Android.App.MainThread.Post(() => receiver.OnReceive(this, intent));
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public class Intent
    {
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; private set; }

        internal Intent PutExtra(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public object GetParcelableExtra(string name)
        {
            object value;
            return extras.TryGetValue(name, out value) ? value : null;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Application : Context
    {
        private static readonly Application context = new Application();

        public static Context Context
        {
            get { return context; }
        }
    }

    public class Activity : Context
    {
        private View contentView;

        internal View ContentView
        {
            get { return contentView; }
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        internal void Create()
        {
            OnCreate(null);
        }

        /// <summary>
        /// Inflates the app's layout file that Resource.Layout names (Resources/layout/NAME.xml beside
        /// the app, NAME in lower case); each android:id takes its value from the app's Resource.Id.
        /// </summary>
        public void SetContentView(int layoutResID)
        {
            Type resource = GetType().Assembly.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            string name = ConstantName(resource.GetNestedType("Layout"), layoutResID);
            string file = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Resources", "layout", name.ToLowerInvariant() + ".xml");
            contentView = Inflate(XElement.Load(file), resource.GetNestedType("Id"));
        }

        private View Inflate(XElement element, Type ids)
        {
            Type viewType = typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName, true);
            View view = (View)Activator.CreateInstance(viewType, (Context)this);
            XAttribute id = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "id");
            if (id != null)
            {
                view.IdName = id.Value.Substring(id.Value.IndexOf('/') + 1);
                view.Id = (int)ids.GetField(view.IdName).GetValue(null);
            }
            XAttribute text = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "text");
            if (text != null && view is TextView)
                ((TextView)view).Text = text.Value;
            foreach (XElement child in element.Elements())
                ((ViewGroup)view).AddView(Inflate(child, ids));
            return view;
        }

        private static string ConstantName(Type constants, int value)
        {
            return constants.GetFields().First(f => f.IsLiteral && (int)f.GetRawConstantValue() == value).Name;
        }

        /// <summary>
        /// The view with that id in the content view, or null.
        /// </summary>
        public T FindViewById<T>(int id) where T : View
        {
            return contentView == null ? null : contentView.Find(id) as T;
        }

        /// <summary>
        /// Runs the action now on the main thread, or posts it there from another thread.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            if (MainThread.IsCurrent)
                action();
            else
                MainThread.Post(action);
        }
    }
}

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; private set; }
        public int Id { get; set; }
        internal string IdName { get; set; }
        public ViewStates Visibility { get; set; }

        internal virtual View Find(int id)
        {
            return Id == id ? this : null;
        }

        internal virtual IEnumerable<View> Descendants()
        {
            yield return this;
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public void AddView(View child)
        {
            children.Add(child);
        }

        internal override View Find(int id)
        {
            return base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
        }

        internal override IEnumerable<View> Descendants()
        {
            return base.Descendants().Concat(children.SelectMany(c => c.Descendants()));
        }
    }
}

namespace Android.Widget
{
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
            Text = string.Empty;
        }

        private string text;

        /// <summary>
        /// As on Android, only the main thread, which made the views, may change the text.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                if (!Android.App.MainThread.IsCurrent)
                    throw new InvalidOperationException("Only the original thread that created a view hierarchy can touch its views.");
                text = value;
            }
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public event EventHandler Click;

        public bool PerformClick()
        {
            EventHandler handler = Click;
            if (handler != null)
                handler(this, EventArgs.Empty);
            return handler != null;
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        object GetItem(int position);
    }

    /// <summary>
    /// Holds the items a list shows.
    /// </summary>
    public class ArrayAdapter : IListAdapter
    {
        private readonly List<object> items = new List<object>();

        public ArrayAdapter(Context context, int textViewResourceId, System.Collections.IEnumerable objects)
        {
            foreach (object item in objects)
                items.Add(item);
        }

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        public void Add(object item)
        {
            lock (items) items.Add(item);
        }

        public object GetItem(int position)
        {
            lock (items) return items[position];
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
            : base(context, textViewResourceId, objects)
        {
        }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; private set; }
            public View View { get; private set; }
            public int Position { get; private set; }
            public long Id { get; private set; }
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public bool PerformItemClick(View view, int position, long id)
        {
            EventHandler<ItemClickEventArgs> handler = ItemClick;
            if (handler != null)
                handler(this, new ItemClickEventArgs(this, view, position, id));
            return handler != null;
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context)
        {
        }

        public IListAdapter Adapter { get; set; }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    /// <summary>
    /// A toast records what it showed; the host prints and clears the record.
    /// </summary>
    public class Toast
    {
        internal static readonly List<string> Shown = new List<string>();
        private readonly string text;

        private Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        public void Show()
        {
            lock (Shown) Shown.Add(text);
        }
    }
}

namespace Java.Util
{
    public class UUID
    {
        private readonly Guid value;

        private UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string uuid)
        {
            return new UUID(Guid.Parse(uuid));
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }
}
