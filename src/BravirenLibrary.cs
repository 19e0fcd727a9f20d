/*
 * Holds the stop and timetable logic over plain JSON. It downloads the stop list and a stop's
 * departure HTML, searches and flags stops, and merges timetable tables into a three-slot "days"
 * array indexed by day type. Stops are feature objects with an "id" and a "properties" object.
 * Most methods take that array plus an index, so GetBusStopIndex is the usual first step.
 * Timetables are stored as lines with named directions, each holding sorted minute-of-day integers
 * that the time helpers convert to and from "HH:MM" text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Android.OS;

using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace Braviren
{
    class BravirenLibrary
    {
        /// <summary>
        /// Flat copy of one stop, built from a feature object (id at top level, the rest under
        /// "properties") or from a Bundle with the same four keys. ToString gives "name [route]".
        /// </summary>
        public class BusStop
        {
            public int ID;
            public string Name;
            public string Address;
            public string Busroute;
            public BusStop(JObject obj)
            {
                ID = obj["id"].ToObject<int>();
                JToken properties = obj["properties"];
                Name = properties["name"].ToObject<string>();
                Address = properties["address"].ToObject<string>();
                Busroute = properties["busroute"].ToObject<string>();
            }
            public BusStop(Bundle b)
            {
                ID = b.GetInt("id");
                Name = b.GetString("name");
                Address = b.GetString("address");
                Busroute = b.GetString("busroute");
            }
            public override string ToString()
            {
                return Name + " [" + Busroute + "]";
            }
        }

        /// <summary>
        /// Typed form of the line, direction and times tree that AppendDownloadedBusStopInfo builds
        /// as JSON objects.
        /// </summary>
        public class BusStopInfo
        {
            public List<Line> Lines { get; set; }
            public BusStopInfo()
            {
                Lines = new List<Line>();
            }

            public class Line
            {
                public string Name { get; set; }
                public List<Direction> Directions { get; set; }
                public Line()
                {
                    Name = string.Empty;
                    Directions = new List<Direction>();
                }

                public class Direction
                {
                    public string Name { get; set; }
                    public List<string> Times { get; set; }
                    public Direction()
                    {
                        Name = string.Empty;
                        Times = new List<string>();
                    }
                }
            }
        }

        /// <summary>
        /// The order of this list sets the order of lines within a day. AppendDownloadedBusStopInfo
        /// places known lines by their position here, so "151" comes after "21", and names not
        /// listed go to the end.
        /// </summary>
        static readonly string allBuses = "1,2,3,4,6,7,8,9,10,12,13,16,17,19,20,21,151,k1,k2";
        /// <summary>
        /// Field initializers run in text order before the static constructor, so this array is
        /// split from the comma form and holds plain names such as "k1".
        /// </summary>
        static readonly string[] allBusesArray = allBuses.Split(',');

        static BravirenLibrary()
        {
            // Only allBuses gets the URL-encoded comma; allBusesArray was already built from the
            // plain text.
            allBuses = allBuses.Replace(",", "%2C");
        }

        /// <summary>
        /// Lowercases and folds the three accented letters to plain ones so search text and query
        /// compare alike.
        /// </summary>
        private static string DecodeString(string str)
        {
            // Regex.Unescape turns escape sequences in the text into characters before folding,
            // and throws on a backslash that starts no valid escape.
            str = Regex.Unescape(str).ToLower();
            str = str.Replace('č', 'c');
            str = str.Replace('š', 's');
            str = str.Replace('ž', 'z');
            return str;
        }

        /// <summary>
        /// Returns the whole response body as text, or defaultReturn when the request fails with a
        /// WebException; any other exception still propagates.
        /// </summary>
        private static string DownloadString(string url, string defaultReturn)
        {
            try
            {
                var request = WebRequest.Create(url);
                using (var response = request.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                return defaultReturn;
            }
        }

        /// <summary>
        /// Exact, case-sensitive position of name in allBusesArray, or -1 when it is not there.
        /// </summary>
        private static int GetBusLineIndexByName(string name)
        {
            for (int i = 0; i < allBusesArray.Length; i++)
                if (allBusesArray[i] == name)
                    return i;
            return -1;
        }

        /// <summary>
        /// On failure this returns "{}", which ParseDownloadedBusStops turns into an empty array
        /// because it has no "features".
        /// </summary>
        public static string DownloadBusStops()
        {
            return DownloadString(
                "http://www.braviren.si/webmap/lineData/stops.geojson",
                "{}");
        }

        /// <summary>
        /// Returns the "features" array of the collection, or a new empty array when that key is
        /// missing or is not an array; text that is not JSON throws.
        /// </summary>
        public static JArray ParseDownloadedBusStops(string busstops)
        {
            JObject jobj = JObject.Parse(busstops);
            return jobj["features"] as JArray ?? new JArray();
        }

        public static void SearchBusStops(List<BusStop> results, JArray stops, string queryString)
        {
            // Query words are folded the same way as the stop text, and empty entries are dropped.
            // An empty query has zero words, so every stop matches.
            List<string> queryWords = new List<string>(DecodeString(queryString).Split(' ', StringSplitOptions.RemoveEmptyEntries));

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            for (int i = 0; i < stops.Count; i++)
            {
                JObject jstop = stops[i] as JObject;
                JObject jprop = jstop["properties"] as JObject;
                // A stop matches when each query word appears as a substring in at least one of
                // these fields, not necessarily the same one. For example, "center 6" matches a
                // stop named "Center" with busroute "6,7", and also one on route "16".
                JToken[] checkProps = new JToken[]
                {
                    jprop["marker-title"],
                    jprop["name"],
                    jprop["busroute"],
                };
                // Indices of query words already found, so each word counts once however many
                // fields contain it.
                List<int> queryMatches = new List<int>();
                // Field scanning stops as soon as every word has been found.
                for (int j = 0; j < checkProps.Length && queryMatches.Count < queryWords.Count; j++)
                {
                    string val = checkProps[j]?.ToObject<string>();
                    if (val != null && val.Contains("\\"))
                        Debugger.Break();
                    // A missing field is skipped rather than ruling the stop out.
                    if (val == null)
                        continue;
                    val = DecodeString(val);
                    val = val.ToLower();

                    for (int k = 0; k < queryWords.Count; k++)
                    {
                        if (queryMatches.Contains(k))
                            continue;
                        if (val.Contains(queryWords[k]))
                        {
                            queryMatches.Add(k);
                            continue;
                        }
                    }
                }
                // Word order in the query does not matter, only that all of them were found.
                if (queryMatches.Count == queryWords.Count)
                    results.Add(new BusStop(jstop));
            }
            stopwatch.Stop();
            Console.WriteLine($"Search took: {stopwatch.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Keeps the order of features.
        /// </summary>
        public static JArray GetFavouriteBusstops(JArray features)
        {
            JArray results = new JArray();
            for (int i = 0; i < features.Count; i++)
                if (IsFavouriteBusStop(features, i))
                    results.Add(features[i]);
            return results;
        }

        /// <summary>
        /// Changes only the in-memory array; the flag lasts only if the caller saves features
        /// afterwards.
        /// </summary>
        public static void SetFavouriteBusStop(JArray features, int stopIndex)
        {
            features[stopIndex]["properties"]["favourite"] = true;
        }

        /// <summary>
        /// A stop without the "favourite" key counts as not favourite.
        /// </summary>
        public static bool IsFavouriteBusStop(JArray features, int stopIndex)
        {
            JObject jprop = features[stopIndex]["properties"] as JObject;
            return jprop.ContainsKey("favourite") && jprop["favourite"].ToObject<bool>();
        }

        /// <summary>
        /// Linear scan by the numeric "id". Returns the first match or -1, which ActivityResults
        /// treats as an invalid stop.
        /// </summary>
        public static int GetBusStopIndex(JArray features, int stopId)
        {
            for (int i = 0; i < features.Count; i++)
                if (features[i]["id"].ToObject<int>() == stopId)
                    return i;
            return -1;
        }

        public static string DownloadBusStopInfo(JArray features, int stopIndex)
        {
            // The stop's comma-separated route list is sent with commas encoded, so "6,7" becomes
            // "6%2C7".
            string busLines = features[stopIndex]["properties"]["busroute"].ToObject<string>().Replace(",", "%2C");
            string currentStop = features[stopIndex]["id"].ToObject<string>();
            // A failed request gives an empty string, which AppendDownloadedBusStopInfo treats as
            // nothing to merge.
            return DownloadString("http://www.braviren.si/webmap/website/gettimes.php?busroute=" + busLines + "&currentStop=" + currentStop, string.Empty);
        }

        /// <summary>
        /// Maps DayOfWeek (Sunday 0, Saturday 6) to the slot index in a days array, using the
        /// device's local clock.
        /// </summary>
        public static int GetDayTypeIndex() // 0-weekday,1-saturday,2-sunday
        {
            int dayOfWeekNumber = (int)DateTime.Now.DayOfWeek;
            if (dayOfWeekNumber == 0)
                dayOfWeekNumber = 2;
            else if (dayOfWeekNumber == 6)
                dayOfWeekNumber = 1;
            else
                dayOfWeekNumber = 0;
            return dayOfWeekNumber;
        }

        public static int TimeParse(string time)
        {
            // Minutes since midnight, so "07:45" gives 465; TimeSpan.Parse throws on text it
            // cannot read.
            return (int)TimeSpan.Parse(time).TotalMinutes;
        }

        public static int TimeGetNow()
        {
            // Current local time of day in whole minutes, on the same scale as TimeParse.
            return (int)(DateTime.Now - DateTime.Now.Date).TotalMinutes;
        }

        /// <summary>
        /// Reverses TimeParse for display, so 465 gives "07:45". Hours are not wrapped at 24, so
        /// 1500 gives "25:00".
        /// </summary>
        public static string TimeToString(int time)
        {
            int hours = time / 60;
            int minutes = time % 60;
            StringBuilder sb = new StringBuilder();
            if (hours < 10)
                sb.Append('0');
            sb.Append(hours);
            sb.Append(':');
            if (minutes < 10)
                sb.Append('0');
            sb.Append(minutes);
            return sb.ToString();
        }

        /// <summary>
        /// Parses timetable HTML and merges it into today's slot of jdays, so repeated downloads
        /// add to stored data rather than replace it. It walks the rows of the first table under
        /// the document root. A td with colspan 2 holding an h4 starts a line, a th starts a
        /// direction in the current line, and other tds hold comma-separated times for that
        /// direction. A pending line or direction joins its parent only when the next heading of
        /// its kind arrives, and only if it is new and non-empty; stored ones are reused by name
        /// and updated in place.
        /// </summary>
        public static bool AppendDownloadedBusStopInfo(JArray jdays, string strHtml)
        {
            // A failed download returns an empty string, so nothing is changed.
            if (strHtml == string.Empty)
                return false;
            else
            {
                bool errorSortedInfo = true;

                int index = GetDayTypeIndex();
                // Only the slot for today's day type is updated; on a Saturday that is index 1.
                JArray jlines = jdays[index] as JArray;

                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(strHtml);
                HtmlNode table = doc.DocumentNode.Element("table");
                // An empty closing heading row stores the last line and its last direction, as the
                // next line's heading row does for the others.
                table.AppendChild(HtmlNode.CreateNode("<tr><td colspan=\"2\"><h4></h4></td></tr>"));

                int rowIndex = 0;
                // Together with the flags below, these track the line and direction being filled
                // and whether each still has to be attached to its parent.
                JObject jline = null;
                bool newline = true;
                JObject jdir = null;
                bool newdir = true;
                foreach (HtmlNode node in table.Elements("tr"))
                {
                    // Each HtmlNode is a row: <tr></tr>
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        HtmlNode tableEntry = node.ChildNodes[i];
                        if (tableEntry.NodeType == HtmlNodeType.Element)
                        {
                            if (tableEntry.Name == "th") // Table Heading
                            {
                                // This dereferences jline, so a line heading row must come earlier
                                // in the table.
                                JArray jdirs = jline["directions"] as JArray;
                                // The previous direction is attached only if it was created fresh
                                // and has both times and a name; reused directions are already in
                                // the list.
                                if (jdir != null && newdir && (jdir["times"] as JArray).Count > 0 &&
                                    !string.IsNullOrEmpty(jdir["name"].ToObject<string>()))
                                {
                                    jdirs.Add(jdir);
                                }
                                string name = tableEntry.GetDirectInnerText();
                                newdir = true;
                                // Reuses a stored direction with the same heading text so its
                                // times merge; if several match, the last one wins.
                                for (int j = 0; j < jdirs.Count; j++)
                                {
                                    if (jdirs[j]["name"].ToObject<string>() == name)
                                    {
                                        newdir = false;
                                        jdir = jdirs[j] as JObject;
                                    }
                                }
                                if (newdir)
                                {
                                    jdir = new JObject();
                                    jdir["name"] = name;
                                    jdir["times"] = new JArray();
                                }
                            }
                            else if (tableEntry.Name == "td") // Table Normal Cell
                            {
                                // A two-column cell is a line heading. Before the new line starts,
                                // the direction and line collected so far are attached.
                                if (tableEntry.Attributes.Contains("colspan") && tableEntry.Attributes["colspan"].Value == "2")
                                {
                                    if (jline != null) // Check if jline has already been assigned
                                    {
                                        JArray jdirs = jline["directions"] as JArray;
                                        if (jdir != null && newdir && (jdir["times"] as JArray).Count > 0 &&
                                            !string.IsNullOrEmpty(jdir["name"].ToObject<string>()))
                                        {
                                            jdirs.Add(jdir);
                                            // Clearing jdir stops the finished direction from
                                            // being added to the next line at that line's first
                                            // th.
                                            jdir = null;
                                            newdir = true;
                                        }
                                        if (newline && (jline["directions"] as JArray).Count > 0 &&
                                            !string.IsNullOrEmpty(jline["name"].ToObject<string>()))
                                        {
                                            int busIndex = GetBusLineIndexByName(jline["name"].ToObject<string>());
                                            if (busIndex == -1)
                                            {
                                                jlines.Add(jline);
                                            }
                                            else
                                            {
                                                bool busInsertSuccessful = false;
                                                for (int k = 0; k < jlines.Count; k++)
                                                {
                                                    int storedBusIndex = GetBusLineIndexByName(jlines[k]["name"].ToObject<string>());
                                                    if (busIndex < storedBusIndex)
                                                    {
                                                        jlines.Insert(k, jline);
                                                        busInsertSuccessful = true;
                                                        break;
                                                    }
                                                }
                                                if (!busInsertSuccessful)
                                                {
                                                    jlines.Add(jline);
                                                }
                                            }
                                        }
                                    }
                                    // The line name is the last space-separated word of the h4
                                    // text, so a heading "x 6" gives "6". The closing empty
                                    // heading gives an empty name, which is never stored.
                                    string name = tableEntry.Element("h4").GetDirectInnerText(); // Find "h4" heading
                                    int nameIndex = name.LastIndexOf(' ');
                                    if (nameIndex >= 0 && nameIndex < name.Length - 1)
                                        name = name.Substring(nameIndex + 1); // Keep only the text after the last space
                                    newline = true;
                                    // Reuses a stored line with that name so that new directions
                                    // and times merge into it.
                                    for (int j = 0; j < jlines.Count; j++)
                                    {
                                        if (jlines[j]["name"].ToObject<string>() == name)
                                        {
                                            newline = false;
                                            jline = jlines[j] as JObject;
                                        }
                                    }
                                    if (newline)
                                    {
                                        jline = new JObject();
                                        jline["name"] = name;
                                        jline["directions"] = new JArray();
                                    }
                                }
                                else // Normal table cell
                                {
                                    string str = tableEntry.GetDirectInnerText();
                                    // A dash cell means no departures and adds nothing.
                                    if (str == "-")
                                        continue;
                                    // This dereferences jdir, so a th must come earlier in the
                                    // same line.
                                    JArray jtimes = jdir["times"] as JArray;
                                    string[] times = str.Split(", ");
                                    foreach (string time in times)
                                    {
                                        // Each time is merged into the direction's list, which
                                        // stays in ascending order. A time below the first goes to
                                        // the front, one above the last goes to the end, and any
                                        // other goes between the neighbours it falls strictly
                                        // between. A time equal to a stored one matches none of
                                        // these and is dropped, so re-downloading the same table
                                        // adds no duplicates. With [480, 540], 500 is inserted at
                                        // 1 and 540 is skipped.
                                        int correctedTime = TimeParse(time);
                                        if (jtimes.Count > 0)
                                        {
                                            if (correctedTime < jtimes[0].ToObject<int>())
                                            {
                                                jtimes.Insert(0, correctedTime);
                                            }
                                            else if (correctedTime > jtimes[jtimes.Count - 1].ToObject<int>())
                                            {
                                                jtimes.Add(correctedTime);
                                            }
                                            else
                                            {
                                                for (int k = 1; k < jtimes.Count; k++)
                                                {
                                                    if (correctedTime > jtimes[k - 1].ToObject<int>() &&
                                                        correctedTime < jtimes[k].ToObject<int>())
                                                    {
                                                        jtimes.Insert(k, correctedTime);
                                                        errorSortedInfo = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            jtimes.Add(correctedTime);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    rowIndex++;
                }
                return errorSortedInfo;
            }
        }
    }
}
