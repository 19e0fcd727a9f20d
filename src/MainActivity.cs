using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Content;

using Newtonsoft.Json.Linq;

namespace Braviren
{
    /// <summary>
    /// Lists the stops saved under "stops": the favourites, or those that the search text finds.
    /// Downloads the stop list when none is saved.
    /// </summary>
    [Activity(Label = "Braviren", MainLauncher = true)]
    public class MainActivity : Activity
    {
        EditText txtSearch;
        ListView listStops;
        JArray features;
        List<BravirenLibrary.BusStop> stops;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.main);

            txtSearch = FindViewById<EditText>(Resource.Id.txtSearch);
            listStops = FindViewById<ListView>(Resource.Id.listStops);
            txtSearch.TextChanged += TxtSearch_TextChanged;
            listStops.ItemClick += ListStops_ItemClick;
            listStops.ItemLongClick += ListStops_ItemLongClick;

            // A failed download gives an empty list, which is not saved, so the next start tries
            // again. The download runs off the main thread, and the list shows its stops once it
            // has arrived.
            if (GetString(Application, "stops") == null)
            {
                JArray downloaded = await Task.Run(() => BravirenLibrary.ParseDownloadedBusStops(BravirenLibrary.DownloadBusStops()));
                if (downloaded.Count > 0)
                {
                    SaveString(Application, "stops", downloaded.ToString());
                    features = downloaded;
                    ShowStops();
                }
            }
        }

        /// <summary>
        /// Reads the saved list again, since ActivityResults may have saved timetables into it.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            string busstops = GetString(Application, "stops");
            features = busstops == null ? new JArray() : JArray.Parse(busstops);
            ShowStops();
        }

        /// <summary>
        /// Lists the stops that the search text finds, or the favourites when it is empty.
        /// </summary>
        private void ShowStops()
        {
            stops = new List<BravirenLibrary.BusStop>();
            if (txtSearch.Text.Length > 0)
                BravirenLibrary.SearchBusStops(stops, features, txtSearch.Text);
            else
                foreach (JToken stop in BravirenLibrary.GetFavouriteBusstops(features))
                    stops.Add(new BravirenLibrary.BusStop(stop as JObject));
            listStops.Adapter = new ArrayAdapter<BravirenLibrary.BusStop>(this, Android.Resource.Layout.SimpleListItem1, stops);
        }

        private void TxtSearch_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            ShowStops();
        }

        private void ListStops_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            Intent intent = new Intent(this, typeof(ActivityResults));
            intent.PutExtra("stopId", stops[e.Position].ID);
            StartActivity(intent);
        }

        private void ListStops_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            BravirenLibrary.SetFavouriteBusStop(features, BravirenLibrary.GetBusStopIndex(features, stops[e.Position].ID));
            SaveString(Application, "stops", features.ToString());
            Toast.MakeText(this, stops[e.Position].Name + " is a favourite", ToastLength.Short).Show();
        }

        /// <summary>
        /// Returns null when nothing is saved under key.
        /// </summary>
        public static string GetString(Context context, string key)
        {
            ISharedPreferences preferences = context.GetSharedPreferences("braviren", FileCreationMode.Private);
            return preferences.GetString(key, null);
        }

        public static void SaveString(Context context, string key, string value)
        {
            ISharedPreferencesEditor editor = context.GetSharedPreferences("braviren", FileCreationMode.Private).Edit();
            editor.PutString(key, value);
            editor.Apply();
        }
    }
}
