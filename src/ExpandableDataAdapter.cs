/*
 * Feeds an ExpandableListView from one day's slot of a days array. Each group is a bus line and
 * each child is one of its directions with its upcoming departures. The day type is picked once at
 * construction, so lines added to that same array appear after NotifyDataSetChanged, but a new day
 * type needs a new adapter.
 */
using Android.Widget;
using Android.Views;

using System;
using System.Text;
using System.Runtime.CompilerServices;

using Newtonsoft.Json.Linq;

namespace Braviren
{
    public class ExpandableDataAdapter : BaseExpandableListAdapter
    {
        readonly Android.Content.Context Context;
        internal JArray Lines { get; set; }

        internal ExpandableDataAdapter(Android.Content.Context context, JArray days)
        {
            Context = context;
            // This is the same array that AppendDownloadedBusStopInfo fills for today's index;
            // each element has a "name" and "directions".
            Lines = days[BravirenLibrary.GetDayTypeIndex()] as JArray;
        }

        public override Android.Views.View GetGroupView(int groupPosition, bool isExpanded, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            View view = convertView;
            // Reuses a recycled row view when one is given, and inflates only when there is none.
            if (view == null)
            {
                var inflater = Context.GetSystemService(Android.Content.Context.LayoutInflaterService) as LayoutInflater;
                view = inflater.Inflate(Resource.Layout.line_list_item, null);
            }

            view.FindViewById<TextView>(Resource.Id.txtGroupName).Text = "Bus Line " + Lines[groupPosition]["name"].ToObject<string>();
            return view;
        }

        public override Android.Views.View GetChildView(int groupPosition, int childPosition, bool isLastChild, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            View view = convertView;
            if (view == null)
            {
                var inflater = Context.GetSystemService(Android.Content.Context.LayoutInflaterService) as LayoutInflater;
                view = inflater.Inflate(Resource.Layout.line_details_item, null);
            }

            JToken direction = Lines[groupPosition]["directions"][childPosition];
            // Shown when no departure is left after the cut below.
            string strTimes = "Does not drive today anymore.";
            JArray jtimes = direction["times"] as JArray;

            // Skips every departure up to five minutes after now; times are ascending, so all
            // later ones follow. At 08:00 (480), 08:05 (485) is skipped and 08:06 (486) is the
            // first shown.
            int i = 0;
            while (i < jtimes.Count)
            {
                if (BravirenLibrary.TimeGetNow() < jtimes[i].ToObject<int>() - 5)
                    break;
                i++;
            }

            StringBuilder sb = new StringBuilder();
            if (i < jtimes.Count)
            {
                sb.Append(BravirenLibrary.TimeToString(jtimes[i].ToObject<int>()));
                for (i = i + 1; i < jtimes.Count; i++)
                {
                    sb.Append(", ");
                    sb.Append(BravirenLibrary.TimeToString(jtimes[i].ToObject<int>()));
                }
            }
            if (sb.Length > 0)
                strTimes = sb.ToString();

            view.FindViewById<TextView>(Resource.Id.txtChildName).Text = direction["name"].ToObject<string>();
            view.FindViewById<TextView>(Resource.Id.txtChildTime).Text = strTimes;
            return view;
        }

        public override int GetChildrenCount(int groupPosition)
        {
            // Number of directions stored for the line; a line is only stored once it has at least
            // one.
            return (Lines[groupPosition]["directions"] as JArray).Count;
        }

        public override int GroupCount
        {
            get
            {
                return Lines.Count;
            }
        }

        /// <summary>
        /// No backing objects are exposed; the views read Lines directly by position.
        /// </summary>
        public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
        {
            return null;
        }

        public override long GetChildId(int groupPosition, int childPosition)
        {
            return childPosition;
        }

        public override Java.Lang.Object GetGroup(int groupPosition)
        {
            return null;
        }

        public override long GetGroupId(int groupPosition)
        {
            return groupPosition;
        }

        public override bool IsChildSelectable(int groupPosition, int childPosition)
        {
            return false;
        }

        /// <summary>
        /// The ids reported as stable are the raw positions that GetGroupId and GetChildId return.
        /// </summary>
        public override bool HasStableIds
        {
            get
            {
                return true;
            }
        }
    }
}
