// A small working replacement for the timetable server www.braviren.si, which can't be reached
// here. It answers requests in proxy form (the whole URL in the request line), so the app reaches
// it through http_proxy with its addresses as written. Stops and timetables are computed from
// data.json: the stops, and the lines with their directions, departures from the first stop per
// day type (weekday, Saturday, Sunday) and the minutes from the first stop to each of theirs.
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace Braviren.Server
{
    public class TimetableServer
    {
        readonly TcpListener listener;
        readonly JsonNode data;

        public TimetableServer(int port)
        {
            using (Stream stream = typeof(TimetableServer).Assembly.GetManifestResourceStream("data.json"))
                data = JsonNode.Parse(stream);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Serve);
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }

        public static void Main(string[] args)
        {
            TimetableServer server = new TimetableServer(int.Parse(args[0]));
            Console.WriteLine("Timetable server on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Answer(client));
            }
        }

        void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream);
                Uri url = new Uri(reader.ReadLine().Split(' ')[1]);
                while (reader.ReadLine() is string header && header.Length > 0)
                {
                }
                string body = Reply(url, out string type);
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "Not Found");
                string head = (body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") +
                    "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                stream.Write(bytes);
            }
        }

        /// <summary>
        /// The body for url, or null for an unknown address or stop.
        /// </summary>
        string Reply(Uri url, out string type)
        {
            type = "text/html";
            if (url.AbsolutePath == "/webmap/lineData/stops.geojson")
            {
                type = "application/geo+json";
                JsonArray features = new JsonArray();
                foreach (JsonNode stop in data["stops"].AsArray())
                {
                    JsonObject properties = new JsonObject
                    {
                        ["name"] = stop["name"].DeepClone(),
                        ["address"] = stop["address"].DeepClone(),
                        ["busroute"] = string.Join(",", Lines((int)stop["id"]).Select(line => (string)line["name"])),
                    };
                    if (stop["marker-title"] != null)
                        properties["marker-title"] = stop["marker-title"].DeepClone();
                    features.Add(new JsonObject { ["type"] = "Feature", ["id"] = (int)stop["id"], ["geometry"] = null, ["properties"] = properties });
                }
                return new JsonObject { ["type"] = "FeatureCollection", ["features"] = features }.ToJsonString();
            }
            var query = HttpUtility.ParseQueryString(url.Query);
            if (url.AbsolutePath != "/webmap/website/gettimes.php" || !int.TryParse(query["currentStop"], out int stopId) ||
                !data["stops"].AsArray().Any(stop => (int)stop["id"] == stopId))
                return null;
            StringBuilder html = new StringBuilder("<table>\n");
            List<JsonNode> lines = Lines(stopId);
            foreach (string name in (query["busroute"] ?? "").Split(','))
            {
                JsonNode line = lines.FirstOrDefault(l => (string)l["name"] == name);
                if (line == null)
                    continue;
                html.Append("<tr><td colspan=\"2\"><h4>Line " + name + "</h4></td></tr>\n");
                foreach (JsonNode direction in line["directions"].AsArray())
                {
                    List<string> times = new List<string>();
                    JsonArray stop = direction["stops"].AsArray().FirstOrDefault(s => (int)s[0] == stopId)?.AsArray();
                    if (stop != null)
                        foreach (JsonNode departure in direction["departures"][DayType()].AsArray())
                        {
                            int minutes = (int)TimeSpan.Parse((string)departure).TotalMinutes + (int)stop[1];
                            times.Add(minutes / 60 + ":" + (minutes % 60).ToString("00"));
                        }
                    html.Append("<tr><th>" + direction["name"] + "</th><td>" + (times.Count > 0 ? string.Join(", ", times) : "-") + "</td></tr>\n");
                }
            }
            return html.Append("</table>\n").ToString();
        }

        /// <summary>
        /// The lines that have a direction stopping at stopId, in the data's order.
        /// </summary>
        List<JsonNode> Lines(int stopId)
        {
            return data["lines"].AsArray().Where(line => line["directions"].AsArray().Any(
                direction => direction["stops"].AsArray().Any(stop => (int)stop[0] == stopId))).ToList();
        }

        /// <summary>
        /// 0 on weekdays, 1 on Saturday, 2 on Sunday.
        /// </summary>
        static int DayType()
        {
            DayOfWeek day = DateTime.Now.DayOfWeek;
            return day == DayOfWeek.Sunday ? 2 : day == DayOfWeek.Saturday ? 1 : 0;
        }
    }
}
