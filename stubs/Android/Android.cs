// A plain stand-in for the Android platform, for machines without Android: only the members that
// the app calls. Views are built from the app's layout XML, preferences live in a file, and
// Device.cs starts the activities and shows their screens as text.
using System;
using System.IO;
using System.Xml.Linq;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Android
{
    /// <summary>
    /// The framework's own resources.
    /// </summary>
    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public int GetInt(string key)
        {
            return Values.TryGetValue(key, out object value) ? (int)value : 0;
        }

        public string GetString(string key)
        {
            return Values.TryGetValue(key, out object value) ? value as string : null;
        }
    }
}

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }

    /// <summary>
    /// One preferences file, FOLDER/NAME.json, where FOLDER is $ANDROID_DATA or a folder under the
    /// user's local data.
    /// </summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Reads the file anew for every GetSharedPreferences call. Android instead keeps one
        /// shared instance per name, so here two instances do not see each other's unapplied
        /// changes.
        /// </summary>
        internal SharedPreferences(string name)
        {
            string folder = Environment.GetEnvironmentVariable("ANDROID_DATA") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "android-device");
            path = Path.Combine(folder, name + ".json");
            if (File.Exists(path))
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }

        public string GetString(string key, string defValue)
        {
            return values.TryGetValue(key, out string value) ? value : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            return this;
        }

        /// <summary>
        /// Changes go straight into the values that GetString reads, even before Apply. Android's
        /// editor holds them until apply or commit.
        /// </summary>
        public ISharedPreferencesEditor PutString(string key, string value)
        {
            values[key] = value;
            return this;
        }

        public void Apply()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }

    public class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";

        /// <summary>
        /// The mode argument is ignored in this stub.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return new SharedPreferences(name);
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            return name == LayoutInflaterService ? new LayoutInflater() : null;
        }

        public void StartActivity(Intent intent)
        {
            // Creates and resumes the new activity before returning. Android starts it later,
            // after the calling code has finished.
            Device.Start(intent);
        }
    }

    public class Intent
    {
        internal readonly Type Type;
        readonly Bundle extras = new Bundle();

        public Intent(Context context, Type type)
        {
            Type = type;
        }

        public Intent PutExtra(string name, int value)
        {
            extras.Values[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.Values.ContainsKey(name) ? extras.GetInt(name) : defaultValue;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Application : Context
    {
    }

    public class Activity : Context
    {
        static readonly Application application = new Application();

        internal View ContentView;

        public Intent Intent { get; internal set; }

        public Application Application
        {
            get
            {
                return application;
            }
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnResume()
        {
        }

        public void SetContentView(int layoutResID)
        {
            ContentView = new LayoutInflater().Inflate(layoutResID, null);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView?.FindViewById<T>(id);
        }

        public void Finish()
        {
            // Removes the activity and resumes the one below at once. In Android, Finish only
            // schedules this.
            Device.Close(this);
        }
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        internal int Id;
        internal readonly List<View> Children = new List<View>();

        public event EventHandler Click;

        public T FindViewById<T>(int id) where T : View
        {
            if (Id == id && this is T)
                return (T)this;
            foreach (View child in Children)
            {
                T found = child.FindViewById<T>(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }
    }

    public class ViewGroup : View
    {
    }

    /// <summary>
    /// Builds views from the app's layout XML: the tag names the widget class, "@+id/x" gives the
    /// id Resource.Id.x, and android:text the text.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        public View Inflate(int resource, ViewGroup root)
        {
            string name = "layout/" + Device.ResourceName("Layout", resource);
            using (Stream xml = Device.App.GetManifestResourceStream(name))
                return Build(XElement.Load(xml));
        }

        static View Build(XElement element)
        {
            Type type = typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName) ?? typeof(ViewGroup);
            View view = (View)Activator.CreateInstance(type);
            string id = (string)element.Attribute(android + "id");
            if (id != null)
                view.Id = Device.ResourceValue("Id", id.Substring(id.IndexOf('/') + 1));
            if (view is TextView text)
                text.Text = (string)element.Attribute(android + "text") ?? "";
            foreach (XElement child in element.Elements())
                view.Children.Add(Build(child));
            return view;
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short,
        Long
    }

    public class Toast
    {
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // Duration and context are ignored; Show only records the text for the device's next
            // screen.
            return new Toast { text = text };
        }

        public void Show()
        {
            Device.Toasts.Add(text);
        }
    }

    public class TextView : View
    {
        string text = "";

        public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
                TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs());
            }
        }
    }

    public class EditText : TextView
    {
    }

    public class Button : TextView
    {
    }

    public class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public int Position { get; internal set; }
        }

        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public bool Handled { get; set; }
        }
    }

    public class ListView : AdapterView
    {
        public ArrayAdapter Adapter { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        internal void Tap(int position, bool hold)
        {
            if (hold)
                ItemLongClick?.Invoke(this, new ItemLongClickEventArgs { Position = position });
            else
                ItemClick?.Invoke(this, new ItemClickEventArgs { Position = position });
        }
    }

    public abstract class ArrayAdapter
    {
        internal IList Items;
    }

    /// <summary>
    /// Shows each item's ToString(), as the framework's simple list item does.
    /// </summary>
    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects)
        {
            Items = (IList)objects;
        }
    }

    public class ExpandableListView : ListView
    {
        internal BaseExpandableListAdapter ExpandableAdapter;

        public void SetAdapter(BaseExpandableListAdapter adapter)
        {
            ExpandableAdapter = adapter;
        }
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object
    {
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract int GetChildrenCount(int groupPosition);
        public abstract int GroupCount { get; }
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);
        public abstract bool HasStableIds { get; }

        /// <summary>
        /// Nothing to do: the device draws every list anew for each screen.
        /// </summary>
        public void NotifyDataSetChanged()
        {
        }
    }
}
