using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// The stand-in program prints to the console and Revit's state is process-wide: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixmelin.Revit.Tests
{
    /// The stand-in Revit program with the add-in loaded from its manifest and the sample model open;
    /// what it prints, the scripts sent to the page among it, is captured.
    sealed class Session : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "ixmelin-tests-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        public readonly Host Host;

        static Session()
        {
            // The licence and the shared parameter file go under the user's application data.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        }

        public Session(string model = "kitchen.json")
        {
            Console.SetOut(output);
            Host = new Host(Path.Combine(Bin, "Ixmelin.addin"), model == null ? null : Path.Combine(Bin, model));
        }

        public string Output => output.ToString();
        public Document Doc => Host.Ui.ActiveUIDocument.Document;
        public Element El(string name) => new FilteredElementCollector(Doc).First(e => e.Name == name);
        public DirectShape[] Cabinets(string id) => new FilteredElementCollector(Doc).OfType<DirectShape>().Where(d => d.ApplicationDataId == id).ToArray();

        /// Runs the typed lines; returns what they printed.
        public string Run(params string[] lines)
        {
            int from = output.GetStringBuilder().Length;
            foreach (var l in lines) Host.Run(l);
            return Output.Substring(from);
        }

        public string Page(string cmd, params object[] args) => Run("page " + JsonConvert.SerializeObject(new { cmd, args }));

        /// What the last call of the page's function fn in the printed lines was given; null if none.
        public static JToken Sent(string printed, string fn)
        {
            string head = "page <- window." + fn + " && window." + fn + "(";
            string line = printed.Split('\n').Select(l => l.TrimEnd('\r')).LastOrDefault(l => l.StartsWith(head));
            return line == null ? null : JToken.Parse(line.Substring(head.Length, line.Length - head.Length - 1));
        }

        /// Opens the pane, says ready and reads the kitchen as the page would: its room key.
        public string Kitchen()
        {
            Run("click IxmelinOpen");
            Page("ixmelin_ready");
            Run("select Kitchen");
            return (string)Sent(Page("ixmelin_pick_room"), "ixmelinHostRoom")["payload"]["room"];
        }

        public JToken Build(JObject scene) => Sent(Page("ixmelin_build_room", scene.ToString(Formatting.None)), "ixmelinRoomBuilt");

        public static JObject Cabinet(string id, double x, string rev = "1") => JObject.FromObject(new
        {
            id, code = "B" + id, label = "Base", rev, size = new[] { 600, 720, 560 },
            origin = new[] { x, 100, 0 }, xaxis = new[] { 1, 0, 0 }, yaxis = new[] { 0, 1, 0 },
            panels = new[] { new { item = 1, box = new[] { 0, 0, 0, 18, 560, 720 } }, new { item = 0, box = new[] { 0, 0, 0, 600, 560, 18 } } },
            info = new { carcass = "oak" },
        });

        public static JObject Scene(string room, params JObject[] cabinets) => JObject.FromObject(new
        {
            contract = "ixmelin-host-scene", v = 1, room, cabinets,
            slabs = new[] { new { kind = "worktop", outer = new[] { new[] { 500, 100 }, new[] { 2000, 100 }, new[] { 2000, 700 }, new[] { 500, 700 } }, z0 = 850, z1 = 888 } },
        });

        public void Dispose()
        {
            Host.Shutdown();
            Console.SetOut(console);
        }
    }
}
