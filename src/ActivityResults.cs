/*
 * Shows one bus stop's timetable, picked by the "stopId" intent extra, and lets the user download
 * fresh times. OnCreate finds the stop in the stored list and binds its "days" array to an
 * ExpandableDataAdapter. The click handler merges new rows into that same array, saves the whole
 * list back under "stops" and redraws. Both methods share features, stopIndex and adapter, which
 * exist only once OnCreate gets past its early exit.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Content;

using Newtonsoft.Json.Linq;

using Xamarin.Essentials;

namespace Braviren
{
    [Activity(Label = "ActivityResults")]
    public class ActivityResults : Activity
    {
        ExpandableDataAdapter adapter;
        ExpandableListView listResults;
        JArray features;
        int stopIndex;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // 0 is the fallback when the extra is missing, and it goes through the same lookup as
            // any other id.
            int stopId = Intent.GetIntExtra("stopId", 0);
            string busstops = MainActivity.GetString(Application, "stops");

            features = JArray.Parse(busstops);
            stopIndex = BravirenLibrary.GetBusStopIndex(features, stopId);
            // A negative index means no stop has this id, so the activity closes before any layout
            // or handler is set up.
            if (stopIndex < 0)
            {
                Toast.MakeText(this, "Selected bus stop had an invalid id", ToastLength.Short).Show();
                Finish();
                return;
            }

            SetContentView(Resource.Layout.results);

            listResults = FindViewById<ExpandableListView>(Resource.Id.listResults);
            Button btn = FindViewById<Button>(Resource.Id.btnDownload);
            btn.Click += BtnDownloadInfo_Click;

            JArray days = (features[stopIndex]["days"] as JArray);
            if (days == null)
            {
                // One empty slot per day type (weekday, Saturday, Sunday), matching
                // GetDayTypeIndex. Writing it back into features makes it the array that downloads
                // fill and save.
                days = new JArray { new JArray(), new JArray(), new JArray() };
                features[stopIndex]["days"] = days;
            }

            adapter = new ExpandableDataAdapter(this, days);
            listResults.SetAdapter(adapter);
        }

        private async void BtnDownloadInfo_Click(object sender, EventArgs e)
        {
            // The download runs off the main thread; the merge and the save run back on it.
            string info = await Task.Run(() => BravirenLibrary.DownloadBusStopInfo(features, stopIndex));
            JArray days = (features[stopIndex]["days"] as JArray);
            BravirenLibrary.AppendDownloadedBusStopInfo(days, info);
            MainActivity.SaveString(Application, "stops", features.ToString());
            adapter.NotifyDataSetChanged();
        }
    }
}
