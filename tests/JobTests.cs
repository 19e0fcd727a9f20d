/*
 * Drives the app end to end through the stub device: each test launches MainActivity with
 * Device.Launch, sends actions with Device.Act and checks the printed screen text and the JSON
 * saved under "stops". The timetable server runs in the same process and is reached through
 * WebRequest.DefaultWebProxy. A test can swap that proxy for one on port 1, where downloads are
 * expected to fail, or for a ThreadProxy that records which thread asked. The constructor points
 * ANDROID_DATA at a new temporary folder, so every test starts with no saved preferences and
 * therefore with a fresh download. Parallel runs are off because the device, the default proxy and
 * the environment variable are shared by the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;

using Android;
using Android.App;
using Android.Content;
using Braviren.Server;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braviren.Tests
{
    /// <summary>
    /// One test a job of JOBS.md, through the activities as the device starts them, with the
    /// stand-in server in-process and the preferences in a new folder for each test.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Port reads back the one that was bound.
        /// </summary>
        static readonly TimetableServer server = new TimetableServer(0);
        static readonly WebProxy up = new WebProxy("http://127.0.0.1:" + server.Port);
        static readonly WebProxy down = new WebProxy("http://127.0.0.1:1");

        public JobTests()
        {
            Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // Reset for every test, because tests replace the default proxy and the change would
            // otherwise carry over to the next one.
            WebRequest.DefaultWebProxy = up;
        }

        /// <summary>
        /// The stand-in server as a proxy that notes the thread that asks for it.
        /// </summary>
        class ThreadProxy : IWebProxy
        {
            public int Thread;

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                // Overwritten on each request, so after a download it holds the thread of the last
                // request; comparing it with the test's thread shows the download did not run on
                // the calling thread.
                Thread = Environment.CurrentManagedThreadId;
                return up.Address;
            }

            public bool IsBypassed(Uri host)
            {
                // Never bypassing means every request calls GetProxy, so Thread is set once any
                // request is made.
                return false;
            }
        }

        static string Saved()
        {
            // A new Application works here because the stub's preferences are read from the file
            // on each call.
            return MainActivity.GetString(new Application(), "stops");
        }

        static string Launch()
        {
            return Device.Launch(typeof(MainActivity).Assembly);
        }

        [Fact]
        public void StartDownloadsTheStopListOnceTheServerAnswers()
        {
            WebRequest.DefaultWebProxy = down;
            Launch();
            // The download failed, so nothing was saved and a search over the empty list shows no
            // numbered rows.
            Assert.DoesNotContain("0: ", Device.Act("type txtSearch a"));
            Assert.Null(Saved());

            ThreadProxy proxy = new ThreadProxy();
            WebRequest.DefaultWebProxy = proxy;
            Launch();
            // Launch returns only after the looper has run the rest of the async OnCreate, so the
            // list is already saved when it is read here.
            Assert.NotEqual(Environment.CurrentManagedThreadId, proxy.Thread);
            Assert.Equal(6, JArray.Parse(Saved()).Count);
            Assert.Contains("  0: Tabor [3,6,Ž1]", Device.Act("type txtSearch tabor"));
        }

        [Fact]
        public void SearchListsTheFoundStopsAndAnEmptyFieldTheFavourites()
        {
            Launch();
            string screen = Device.Act("type txtSearch studenci");
            Assert.Contains("  0: Studenci [6,Ž1]", screen);
            Assert.DoesNotContain("1: ", screen);
            // Typing with no text empties the field, which lists favourites; none are marked yet,
            // so there are no rows.
            Assert.DoesNotContain("0: ", Device.Act("type txtSearch"));
        }

        [Fact]
        public void LongPressMarksAFavouriteThatOutlastsARestart()
        {
            Launch();
            Device.Act("type txtSearch pekre");
            Assert.Contains("toast: Pekre is a favourite", Device.Act("hold listStops 0"));
            // Launch starts a new MainActivity, so Pekre here comes from the saved file while the
            // search field is empty.
            Assert.Contains("  0: Pekre [Ž1]", Launch());
        }

        [Fact]
        public void TapShowsTodaysDeparturesMoreThanFiveMinutesAway()
        {
            int now = BravirenLibrary.TimeGetNow();
            int today = BravirenLibrary.GetDayTypeIndex();
            JArray days = new JArray { new JArray(), new JArray(), new JArray() };
            days[(today + 1) % 3] = JArray.Parse("[{ name: '99', directions: [{ name: 'Other day', times: [1439] }] }]");
            // Of now - 6, now + 5 and now + 7, only now + 7 is expected to show. With now = 600
            // that is 607, shown as 10:07. The other direction has only now + 5 and so shows the
            // no-more-departures text.
            days[today] = new JArray(new JObject
            {
                ["name"] = "6",
                ["directions"] = new JArray(
                    new JObject { ["name"] = "Počehova - Studenci", ["times"] = new JArray(now - 6, now + 5, now + 7) },
                    new JObject { ["name"] = "Studenci - Počehova", ["times"] = new JArray(now + 5) }),
            });
            JObject stop = JObject.Parse("{ id: 7, properties: { name: 'Tabor', address: 'Ulica 1', busroute: '6' } }");
            stop["days"] = days;
            // Because a list is already saved, OnCreate finds "stops" and skips the download.
            MainActivity.SaveString(new Application(), "stops", new JArray(stop).ToString());

            Launch();
            Device.Act("type txtSearch tabor");
            string screen = Device.Act("tap listStops 0");
            Assert.Contains("== ActivityResults ==", screen);
            Assert.Contains("  Bus Line 6\n    Počehova - Studenci: " + $"{(now + 7) / 60:00}:{(now + 7) % 60:00}\n" +
                "    Studenci - Počehova: Does not drive today anymore.\n", screen);
            Assert.DoesNotContain("Bus Line 99", screen);
            Assert.Contains("== MainActivity ==", Device.Act("back"));

            // Id 8 is not in the saved list, so ActivityResults is expected to close itself with a
            // toast and leave MainActivity on top; Screen runs the queued work before printing.
            Device.Start(new Intent(null, typeof(ActivityResults)).PutExtra("stopId", 8));
            screen = Device.Screen();
            Assert.Contains("== MainActivity ==", screen);
            Assert.Contains("toast: Selected bus stop had an invalid id", screen);
        }

        [Fact]
        public void DownloadMergesTodaysLinesOnce()
        {
            Launch();
            Device.Act("type txtSearch tabor");
            Device.Act("tap listStops 0");
            ThreadProxy proxy = new ThreadProxy();
            WebRequest.DefaultWebProxy = proxy;
            Assert.Contains("  Bus Line Ž1\n", Device.Act("click btnDownload"));
            Assert.NotEqual(Environment.CurrentManagedThreadId, proxy.Thread);
            string first = Saved();
            JArray features = JArray.Parse(first);
            JToken lines = features[BravirenLibrary.GetBusStopIndex(features, 102)]["days"][BravirenLibrary.GetDayTypeIndex()];
            Assert.Equal("3 6 Ž1", string.Join(" ", lines.Select(line => line["name"])));

            // A second download of the same data must leave the saved text unchanged, so lines are
            // not added twice. A failed download must not change it either.
            Device.Act("click btnDownload");
            Assert.Equal(first, Saved());
            WebRequest.DefaultWebProxy = down;
            Device.Act("click btnDownload");
            Assert.Equal(first, Saved());
        }
    }
}
