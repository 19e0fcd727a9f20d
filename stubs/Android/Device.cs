// A plain stand-in for an Android device, in text: it loads the app's assembly, starts the
// activity marked MainLauncher and takes one action a line from standard input (type ID TEXT,
// click ID, tap ID POS, hold ID POS, back, quit), printing the screen of the top activity after
// each. Work that the app posts to its main thread, such as what follows an await, runs before the
// screen is printed, once every async void handler has finished.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Collections.Concurrent;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android
{
    public static class Device
    {
        internal static Assembly App;
        internal static readonly List<string> Toasts = new List<string>();
        static readonly List<Activity> activities = new List<Activity>();
        static readonly Looper looper = new Looper();

        public static void Main(string[] args)
        {
            string path = Path.GetFullPath(args[0]);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string dll = Path.Combine(Path.GetDirectoryName(path), name.Name + ".dll");
                return File.Exists(dll) ? context.LoadFromAssemblyPath(dll) : null;
            };
            // The app's own console output goes to standard error, as to a log.
            TextWriter screen = Console.Out;
            Console.SetOut(Console.Error);
            screen.Write(Launch(AssemblyLoadContext.Default.LoadFromAssemblyPath(path)));
            string line;
            while (activities.Count > 0 && (line = Console.ReadLine()) != null && line != "quit")
            {
                try
                {
                    screen.Write(Act(line));
                }
                catch (Exception e)
                {
                    screen.WriteLine("error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Starts the app afresh at its MainLauncher activity and returns the screen.
        /// </summary>
        public static string Launch(Assembly app)
        {
            activities.Clear();
            Toasts.Clear();
            Start(new Intent(null, app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)));
            return Screen();
        }

        /// <summary>
        /// Puts a new activity on top: OnCreate, then OnResume unless it finished in OnCreate.
        /// </summary>
        public static void Start(Intent intent)
        {
            SynchronizationContext.SetSynchronizationContext(looper);
            App = intent.Type.Assembly;
            Activity activity = (Activity)Activator.CreateInstance(intent.Type);
            activity.Intent = intent;
            activities.Add(activity);
            activity.OnCreate(null);
            if (activities.Contains(activity))
                activity.OnResume();
        }

        internal static void Close(Activity activity)
        {
            if (activities.Remove(activity) && activities.Count > 0)
                activities[activities.Count - 1].OnResume();
        }

        /// <summary>
        /// Performs one action on the top activity and returns the screen after it.
        /// </summary>
        public static string Act(string line)
        {
            SynchronizationContext.SetSynchronizationContext(looper);
            string[] words = line.Split(' ', 3);
            Activity top = activities[activities.Count - 1];
            View view = words.Length > 1 ? top.FindViewById<View>(ResourceValue("Id", words[1])) : null;
            switch (words[0])
            {
                case "type":
                    ((TextView)view).Text = words.Length > 2 ? words[2] : "";
                    break;
                case "click":
                    view.PerformClick();
                    break;
                case "tap":
                case "hold":
                    ((ListView)view).Tap(int.Parse(words[2]), words[0] == "hold");
                    break;
                case "back":
                    Close(top);
                    break;
                default:
                    throw new ArgumentException("unknown action " + words[0]);
            }
            return Screen();
        }

        /// <summary>
        /// The top activity's views in layout order with their text, then the toasts shown since
        /// the last screen.
        /// </summary>
        public static string Screen()
        {
            looper.Loop();
            StringBuilder sb = new StringBuilder();
            if (activities.Count > 0)
            {
                Activity top = activities[activities.Count - 1];
                sb.AppendLine("== " + top.GetType().Name + " ==");
                if (top.ContentView != null)
                    Draw(top.ContentView, sb);
            }
            foreach (string toast in Toasts)
                sb.AppendLine("toast: " + toast);
            Toasts.Clear();
            return sb.ToString();
        }

        static void Draw(View view, StringBuilder sb)
        {
            string name = view.Id != 0 ? ResourceName("Id", view.Id) + ": " : "";
            if (view is ExpandableListView groups)
            {
                sb.AppendLine(name);
                BaseExpandableListAdapter adapter = groups.ExpandableAdapter;
                for (int g = 0; adapter != null && g < adapter.GroupCount; g++)
                {
                    sb.AppendLine("  " + Texts(adapter.GetGroupView(g, true, null, groups)));
                    for (int c = 0; c < adapter.GetChildrenCount(g); c++)
                        sb.AppendLine("    " + Texts(adapter.GetChildView(g, c, false, null, groups)));
                }
            }
            else if (view is ListView list)
            {
                sb.AppendLine(name);
                for (int i = 0; list.Adapter != null && i < list.Adapter.Items.Count; i++)
                    sb.AppendLine("  " + i + ": " + list.Adapter.Items[i]);
            }
            else if (view is TextView text)
                sb.AppendLine(name + text.Text);
            foreach (View child in view.Children)
                Draw(child, sb);
        }

        static string Texts(View view)
        {
            List<string> texts = new List<string>();
            if (view is TextView text)
                texts.Add(text.Text);
            foreach (View child in view.Children)
                texts.Add(Texts(child));
            return string.Join(": ", texts);
        }

        static FieldInfo[] ResourceFields(string kind)
        {
            return App.GetTypes().First(t => t.Name == kind && t.DeclaringType?.Name == "Resource").GetFields();
        }

        internal static int ResourceValue(string kind, string name)
        {
            return (int)ResourceFields(kind).First(f => f.Name == name).GetValue(null);
        }

        internal static string ResourceName(string kind, int value)
        {
            return ResourceFields(kind).First(f => (int)f.GetValue(null) == value).Name;
        }
    }

    /// <summary>
    /// The device's main thread: work posted to it waits in a queue until Loop runs it.
    /// </summary>
    class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        int running;

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref running);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref running);
        }

        /// <summary>
        /// Runs the queued work until none is left and no async void handler is still running.
        /// </summary>
        public void Loop()
        {
            while (running > 0 || queue.Count > 0)
                queue.Take()();
        }
    }
}
