/*
 * Each test builds or reads through the Session helpers, imported with using static so Scene,
 * Cabinet, Sent, Bin and AppData appear unqualified, then checks the report sent to the page or
 * the elements left in the model. The first three tests cover what a rebuild does with earlier
 * cabinets, copies and slabs, and a cabinet with bad data. The fourth checks what is read from the
 * Kitchen room: walls, openings and obstacles. The last checks the errors sent back for payloads
 * the build cannot use.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixmelin.Revit.Tests.Session;

namespace Ixmelin.Revit.Tests
{
    /// The rules the jobs rest on: how a build treats what it built before, what is read of a room,
    /// and what the bridge answers to messages it can't use.
    public class RuleTests
    {
        [Fact]
        public void ABuildKeepsMovesRebuildsRemovesAndCreates()
        {
            using var s = new Session();
            string room = s.Kitchen();
            // The first build places cabinets 1, 2, 3 and 5 at x = 500, 1100, 1700 and 2300.
            s.Build(Scene(room, Cabinet("1", 500), Cabinet("2", 1100), Cabinet("3", 1700), Cabinet("5", 2300)));
            ElementId type1 = s.Cabinets("1")[0].GetTypeId(), type2 = s.Cabinets("2")[0].GetTypeId(), type3 = s.Cabinets("3")[0].GetTypeId();
            // Between builds, cabinet 1 shifts to x = 600 with the same revision, cabinet 2 gets
            // revision "2", cabinet 3 is dropped, cabinet 4 is new and cabinet 5 is unchanged.
            var r = s.Build(Scene(room, Cabinet("1", 600), Cabinet("2", 1100, "2"), Cabinet("4", 2900), Cabinet("5", 2300)));
            Assert.Equal(new[] { "1" }, r["moved"].Values<string>());
            Assert.Equal(new[] { "2", "4" }, r["built"].Values<string>());
            Assert.Equal(new[] { "3" }, r["removed"].Values<string>());
            Assert.Equal(new[] { "5" }, r["kept"].Values<string>());
            var moved = s.Cabinets("1").Single();
            // A moved cabinet keeps its type element, while the rebuilt and removed cabinets' old
            // types are deleted.
            Assert.Equal(type1, moved.GetTypeId());
            // The origin of the instance transform is in feet, and 600 mm is its new x.
            Assert.Equal(600, moved.get_Geometry(new Options()).OfType<GeometryInstance>().Single().Transform.Origin.X * 304.8, 6);
            Assert.Null(s.Doc.GetElement(type2));
            Assert.Null(s.Doc.GetElement(type3));
            Assert.Empty(s.Cabinets("3"));
        }

        [Fact]
        public void CopiesOfACabinetGoButTheLowestIdAndSlabsAreRebuiltAsASet()
        {
            using var s = new Session();
            var scene = Scene(s.Kitchen(), Cabinet("1", 500));
            s.Build(scene);
            var original = s.Cabinets("1")[0].Id;
            var worktop = s.El("Ixmelin worktop").Id;
            // Two copies of cabinet 1 are made at 900 and 1800 above it, and the forced build must
            // sort them out.
            s.Run("copy " + original + " 0 0 900", "copy " + original + " 0 0 1800");
            scene["force"] = new JArray("1");
            Assert.Equal(new[] { "1" }, s.Build(scene)["kept"].Values<string>());
            // The original element, which has the lowest id, survives and both copies go.
            Assert.Equal(original, s.Cabinets("1").Single().Id);
            var slabs = new FilteredElementCollector(s.Doc).Where(e => e.Name == "Ixmelin worktop").ToList();
            // The worktop is replaced by a new element instead of being left as it was, and
            // exactly one remains.
            Assert.NotEqual(worktop, slabs.Single().Id);
            Assert.True(slabs[0].get_BoundingBox(null).Max.Z * 304.8 > 3887);
        }

        [Fact]
        public void ABadCabinetIsReportedWhileTheRestAreBuilt()
        {
            using var s = new Session();
            var bad = Cabinet("2", 1100);
            // Taking away size makes cabinet 2 unbuildable.
            bad.Remove("size");
            var r = s.Build(Scene(s.Kitchen(), Cabinet("1", 500), bad));
            // The error is prefixed with the cabinet's code. Cabinet 1 is still built, the build
            // is not aborted and nothing is left for id "2".
            Assert.StartsWith("B2: ", (string)r["errors"].Single());
            Assert.Equal(new[] { "1" }, r["built"].Values<string>());
            Assert.False((bool)r["aborted"]);
            Assert.Empty(s.Cabinets("2"));
        }

        [Fact]
        public void TheRoomIsReadFromItsOuterLoopWithItsOwnOpeningsAndColumns()
        {
            using var s = new Session();
            s.Run("click IxmelinOpen", "select Kitchen");
            var sent = Sent(s.Page("ixmelin_pick_room"), "ixmelinHostRoom");
            var room = sent["payload"];
            string Uid(string name) => s.El(name).UniqueId;

            var walls = room["walls"].ToList();
            // The wall hosted by Pillar does not appear in the room's walls.
            Assert.DoesNotContain(walls, w => (string)w["host"] == Uid("Pillar"));
            var arc = walls.Where(w => (bool?)w["arc"] == true).ToList();
            // The curved North wall arrives as more than two straight pieces. Each one is marked
            // arc and carries the wall's 300 width.
            Assert.True(arc.Count > 2 && arc.All(w => (string)w["host"] == Uid("North") && (double)w["width"] == 300));
            Assert.Equal(new[] { 4000.0, 3000.0 }, arc.First()["a"].Values<double>());
            Assert.Equal(new[] { 0.0, 3000.0 }, arc.Last()["b"].Values<double>());
            // The pieces run from (4000, 3000) to (0, 3000) and peak at about y = 3600, within 1.
            Assert.Equal(3600, arc.Max(w => (double)w["b"][1]), 1);

            var openings = room["openings"].ToDictionary(o => s.Doc.GetElement((string)o["host"]).Name,
                o => new[] { (double)o["width"], (double)o["height"], (double)o["sill"] });
            Assert.Equal(new[] { "Door-1", "Window-1", "Window-2", "Window-3" }, openings.Keys);
            // Each opening gives width, height and sill: the door is 900 wide, 2100 high and sits
            // at 0.
            Assert.Equal(new[] { 900.0, 2100, 0 }, openings["Door-1"]);
            Assert.Equal(new[] { 1200.0, 1000, 900 }, openings["Window-1"]);
            Assert.Equal(new[] { 800.0, 600, 1200 }, openings["Window-2"]);
            Assert.Equal(new[] { 1000.0, 1200, 900 }, openings["Window-3"]);
            // Window-4 does not appear among the openings; it is named in skipped instead.
            Assert.Contains(sent["skipped"], n => ((string)n).Contains("Window-4"));

            Assert.Equal(new[] { "Post", "Edge" }, room["obstacles"].Select(o => (string)o["name"]));
            // The obstacles come in the order Post, then Edge, and the first runs from 0 to 2600.
            Assert.Equal(new[] { 0.0, 2600 }, new[] { (double)room["obstacles"][0]["from"], (double)room["obstacles"][0]["to"] });
        }

        [Fact]
        public void TheBridgeAnswersMessagesItCannotUse()
        {
            string other = Path.Combine(AppData, "elsewhere.json");
            Directory.CreateDirectory(AppData);
            File.Copy(Path.Combine(Bin, "kitchen.json"), other, true);
            using var s = new Session();
            string room = s.Kitchen();
            // A message that is not complete JSON prints nothing at all: no page script and no
            // error line.
            Assert.Equal("", s.Run("page {\"cmd\":"));
            string Error(string printed) => (string)Sent(printed, "ixmelinRoomBuilt")["errors"].Single();
            // A build with no scene argument is answered with an error on ixmelinRoomBuilt.
            Assert.Equal("The room sent to Revit was empty.", Error(s.Page("ixmelin_build_room")));
            // A scene declaring contract version 2 is refused.
            Assert.StartsWith("This Ixmelin sent a room Revit's add-in cannot read", Error(s.Page("ixmelin_build_room", "{\"contract\":\"ixmelin-host-scene\",\"v\":2}")));
            s.Run("open " + other);
            // The room key came from the kitchen model, so once another model is active, its scene
            // is refused.
            Assert.StartsWith("This room did not come from this Revit model", Error(s.Page("ixmelin_build_room", Scene(room, Cabinet("1", 500)).ToString())));
        }
    }
}
