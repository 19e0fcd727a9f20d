/*
 * Tests two BravirenLibrary rules: word search over a JSON stop array, and merging downloaded
 * timetable HTML into per-day-type line lists.
 */
using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Braviren.Tests
{
    /// <summary>
    /// The search and merge rules of BravirenLibrary that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Fills a fresh list through SearchBusStops and joins the matched IDs with spaces, so no
        /// match compares as "".
        /// </summary>
        static string Search(JArray stops, string query)
        {
            List<BravirenLibrary.BusStop> results = new List<BravirenLibrary.BusStop>();
            BravirenLibrary.SearchBusStops(results, stops, query);
            return string.Join(" ", results.Select(stop => stop.ID));
        }

        [Fact]
        public void SearchFindsEveryWordInAnyCaseWithOrWithoutAccents()
        {
            JArray stops = JArray.Parse(@"[
                { id: 1, properties: { name: 'Šentilj', address: 'Šentilj 3', busroute: '3' } },
                { id: 2, properties: { name: 'Tabor', address: 'Ulica 1', busroute: '3,6', 'marker-title': 'Tabor, pri šoli' } }]");
            Assert.Equal("1", Search(stops, "ŠENTILJ"));
            Assert.Equal("1", Search(stops, "Sentilj"));
            // Each word may hit a different field: "Tabor" the name, "soli" the accented marker
            // title, "6" one entry of busroute.
            Assert.Equal("2", Search(stops, "Tabor soli 6"));
            // Both words must match the same stop, so neither stop qualifies.
            Assert.Equal("", Search(stops, "tabor sentilj"));
            // An empty query returns every stop.
            Assert.Equal("1 2", Search(stops, ""));
        }

        [Fact]
        public void MergeKeepsEveryLineInLineListOrderWithoutRepeats()
        {
            JArray days = new JArray { new JArray(), new JArray(), new JArray() };
            string html = "<table>\n<tr><td colspan=\"2\"><h4>Line 6</h4></td></tr>\n<tr><th>A</th><td>7:05, 12:00</td></tr>\n" +
                "<tr><th>B</th><td>-</td></tr>\n<tr><td colspan=\"2\"><h4>Line 3</h4></td></tr>\n<tr><th>C</th><td>8:00</td></tr>\n" +
                "<tr><td colspan=\"2\"><h4>Line X9</h4></td></tr>\n<tr><th>D</th><td>9:00</td></tr>\n</table>\n";
            BravirenLibrary.AppendDownloadedBusStopInfo(days, html);
            BravirenLibrary.AppendDownloadedBusStopInfo(days, html.Replace("7:05, 12:00", "6:00, 7:05, 10:00, 13:00"));

            // The merged lines are read from the slot GetDayTypeIndex returns.
            JArray lines = days[BravirenLibrary.GetDayTypeIndex()] as JArray;
            Assert.Equal("3 6 X9", string.Join(" ", lines.Select(line => line["name"])));
            // Times are minutes after midnight, sorted, with 7:05 kept once: 6:00=360, 7:05=425,
            // 10:00=600, 12:00=720, 13:00=780; direction B, holding only "-", gets no entry.
            Assert.Equal("[{\"name\":\"A\",\"times\":[360,425,600,720,780]}]", lines[1]["directions"].ToString(Formatting.None));
            Assert.Equal("[{\"name\":\"D\",\"times\":[540]}]", lines[2]["directions"].ToString(Formatting.None));
        }
    }
}
