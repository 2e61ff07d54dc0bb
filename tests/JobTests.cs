/*
 * Each test drives a Session through typed commands such as click, select, pick, move, copy and
 * open, and through page messages. It then checks the scripts sent to the page, found with
 * Session.Sent, or the elements in the model. Tests that build call Kitchen first: it opens the
 * pane, says ready, picks the Kitchen room and returns its room key, which Scene embeds so the
 * build can tie the scene to that room. The last test runs Revit.exe in its own process and trades
 * files in a folder with it instead of typed lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixmelin.Revit.Tests
{
    /// One test a job of the add-in, driven as the stand-in Revit program joins it: typed commands
    /// and page messages in, page scripts and the model out.
    public class JobTests
    {
        [Fact]
        public void StartUpAddsTheTabAndPaneAndShutDownUnhooksTheEvents()
        {
            using var s = new Session();
            Assert.Contains("ribbon Ixmelin > Cabinetry: IxmelinOpen, IxmelinRoom", s.Output);
            string room = s.Kitchen();
            s.Build(Session.Scene(room, Session.Cabinet("1", 500)));
            s.Host.Shutdown();
            // The same move sends ixmelinRoomEdits at once while the add-in is running, as the
            // edits test below shows. A null here therefore shows that Shutdown removed the
            // model-change handler.
            Assert.Null(Session.Sent(s.Run("move " + s.Cabinets("1")[0].Id + " 100 0 0"), "ixmelinRoomEdits"));
        }

        [Fact]
        public void OpenThePaneAndTheHandshakeAnswersHello()
        {
            using var s = new Session();
            // Before the pane exists, the ready message gets a printed "revit: No pane" line and
            // no page script.
            Assert.Contains("revit: No pane", s.Page("ixmelin_ready"));
            string shown = s.Run("click IxmelinOpen");
            Assert.Contains("pane Ixmelin shown", shown);
            // Navigate prints the folder a mapped host name resolves to. This checks that
            // ixmelin.revit is mapped to the app folder beside the test binaries.
            Assert.Contains("page at https://ixmelin.revit/index.html = " + Path.Combine(Session.Bin, "app", "index.html"), s.Output);
            var hello = Session.Sent(s.Page("ixmelin_ready"), "ixmelinHello");
            // The name is the model's file name without its extension: kitchen.json gives
            // "kitchen" here, and other.json gives "other" in the activation test.
            Assert.Equal("1.0.0", (string)hello["adapter"]);
            Assert.Equal("kitchen", (string)hello["name"]);
        }

        [Fact]
        public void TheHandshakeBringsTheStoredJobAndTheSavedLicence()
        {
            using var s = new Session();
            s.Run("click IxmelinOpen");
            s.Page("ixmelin_save_license", "{\"key\":\"K-1\"}");
            s.Page("ixmelin_save_project", "{\"rooms\":[1]}");
            // Only the licence is written to revit.json, which lies under AppData because Session
            // points XDG_CONFIG_HOME there. The project saved just after it does not end up in
            // this file.
            Assert.Equal("{\"key\":\"K-1\"}", File.ReadAllText(Path.Combine(Session.AppData, "Ixmelin", "revit.json")));
            var hello = Session.Sent(s.Page("ixmelin_ready"), "ixmelinHello");
            Assert.Equal(1, (int)hello["job"]["rooms"][0]);
            Assert.Equal("K-1", (string)hello["license"]["key"]);
        }

        [Fact]
        public void SavingAnUnchangedJobAddsNoTransaction()
        {
            using var s = new Session();
            s.Run("click IxmelinOpen");
            int changes = 0;
            // DocumentChanged fires once per committed change, so the count shows how many saves
            // wrote to the model: the repeated {"a":1} must add nothing, and {"a":2} must add one.
            s.Doc.Application.DocumentChanged += (o, e) => changes++;
            s.Page("ixmelin_save_project", "{\"a\":1}");
            s.Page("ixmelin_save_project", "{\"a\":1}");
            Assert.Equal(1, changes);
            s.Page("ixmelin_save_project", "{\"a\":2}");
            Assert.Equal(2, changes);
        }

        [Fact]
        public void ActivatingAnotherModelSendsThatModelsJob()
        {
            string other = Path.Combine(Session.AppData, "other.json");
            Directory.CreateDirectory(Session.AppData);
            // The copy is a second model on disk, made before any job is saved, so it has a
            // different name and no stored job.
            File.Copy(Path.Combine(Session.Bin, "kitchen.json"), other, true);
            using var s = new Session();
            s.Run("click IxmelinOpen");
            s.Page("ixmelin_ready");
            s.Page("ixmelin_save_project", "{\"a\":1}");
            // The job saved at 158 went into the kitchen model, so activating the copy sends a
            // null job. Reopening kitchen.json at 162 brings back a = 1, which shows the job is
            // stored per model.
            var model = Session.Sent(s.Run("open " + other), "ixmelinModel");
            Assert.Equal("other", (string)model["name"]);
            Assert.Null(model["job"]);
            model = Session.Sent(s.Run("open " + Path.Combine(Session.Bin, "kitchen.json")), "ixmelinModel");
            Assert.Equal(1, (int)model["job"]["a"]);
        }

        [Fact]
        public void DesignThisRoomTakesTheSelectedOrPickedRoom()
        {
            // Passing null starts the program with no model open, so the room command answers with
            // an error instead of a room.
            using (var none = new Session(null))
            {
                none.Run("click IxmelinOpen");
                Assert.Equal("Open a Revit model first.", (string)Session.Sent(none.Run("click IxmelinRoom"), "ixmelinHostRoom")["error"]);
            }
            using var s = new Session();
            // A room already selected when the command runs is taken without a prompt.
            Assert.Equal("Kitchen", (string)Session.Sent(s.Run("click IxmelinOpen", "select Kitchen", "click IxmelinRoom"), "ixmelinHostRoom")["payload"]["name"]);
            // A bare "select" clears the selection. The pick typed beforehand then answers the
            // command's prompt with Hall.
            Assert.Equal("Hall", (string)Session.Sent(s.Run("select", "pick Hall", "click IxmelinRoom"), "ixmelinHostRoom")["payload"]["name"]);
            // With no pick queued, the prompt is printed and left unanswered, and no
            // ixmelinHostRoom message follows.
            string cancelled = s.Run("click IxmelinRoom");
            Assert.Contains("pick: ", cancelled);
            Assert.Null(Session.Sent(cancelled, "ixmelinHostRoom"));
            Assert.Equal("That room is not placed or not enclosed.", (string)Session.Sent(s.Run("pick Store", "click IxmelinRoom"), "ixmelinHostRoom")["error"]);
        }

        [Fact]
        public void BuildTheRoomThenKeepItOnTheSameScene()
        {
            using var s = new Session();
            // The cabinets stand at x = 500 and x = 1100. Each is 600 wide, so the second starts
            // where the first ends.
            var scene = Session.Scene(s.Kitchen(), Session.Cabinet("1", 500), Session.Cabinet("2", 1100));
            var first = s.Build(scene);
            Assert.Equal(new[] { "1", "2" }, first["built"].Values<string>());
            Assert.False((bool)first["aborted"]);
            // The second build of an identical scene keeps both cabinets, builds nothing new and
            // leaves a single element for id "2".
            var second = s.Build(scene);
            Assert.Equal(new[] { "1", "2" }, second["kept"].Values<string>());
            Assert.Empty(second["built"]);
            Assert.Single(s.Cabinets("2"));
        }

        [Fact]
        public void BuiltCabinetsCarryTheirWkParameters()
        {
            using var s = new Session();
            string room = s.Kitchen();
            s.Build(Session.Scene(room, Session.Cabinet("1", 500)));
            var c = s.Cabinets("1").Single();
            string Text(string n) => c.LookupParameter(n).AsString();
            Assert.Equal(new[] { "1", room, "Base", "B1", "1", "1", "oak" },
                new[] { "WK Cabinet ID", "WK Room", "WK Type", "WK Code", "WK Revision", "WK Parts", "WK Carcass" }.Select(Text));
            Assert.Equal(new[] { 600.0, 720.0, 560.0 },
                new[] { "WK Width", "WK Height", "WK Depth" }.Select(n => Math.Round(c.LookupParameter(n).AsDouble() * 304.8, 6)));
        }

        [Fact]
        public void EditsMadeInRevitComeBackAndStopABuildUntilForced()
        {
            using var s = new Session();
            // Four cabinets are placed at x = 600, 1200, 1800 and 2400.
            var scene = Session.Scene(s.Kitchen(), Enumerable.Range(1, 4).Select(i => Session.Cabinet(i.ToString(), 600 * i)).ToArray());
            s.Build(scene);
            var moved = Session.Sent(s.Run("move " + s.Cabinets("1")[0].Id + " 100 0 0"), "ixmelinRoomEdits");
            // Cabinet 1 started at x = 600, and the move of 100 puts the first value of its frame
            // at 700.
            Assert.Equal(700.0, (double)moved["moved"].Single()["frame"][0][0]);
            s.Run("copy " + s.Cabinets("2")[0].Id + " 0 0 900", "delete " + s.Cabinets("3")[0].Id, "set " + s.Cabinets("4")[0].Id + " WK Width 500");
            // When the page asks, the answer holds every edit made since the build, so moved still
            // lists cabinet 1 next to the later copy, delete and resize.
            var edits = Session.Sent(s.Page("ixmelin_room_edits"), "ixmelinRoomEdits");
            Assert.Equal("1", (string)edits["moved"].Single()["id"]);
            // The copy was raised by 900 from z = 0, so the third value of its frame is 900.
            Assert.Equal(900.0, (double)edits["copied"].Single(x => (string)x["id"] == "2")["frame"][0][2]);
            Assert.Equal("3", (string)edits["deleted"].Single());
            Assert.Equal(500.0, (double)edits["resized"].Single(x => (string)x["id"] == "4")["size"][0]);
            // An unchanged scene now reports edited instead of building over the changes made in
            // Revit.
            Assert.True((bool)s.Build(scene)["edited"]);
            // Forcing all four ids lets the build go ahead. Only the deleted cabinet 3 is rebuilt,
            // and the copy of cabinet 2 is cleared, leaving one element for that id.
            scene["force"] = new JArray("1", "2", "3", "4");
            var report = s.Build(scene);
            Assert.False((bool)report["aborted"]);
            Assert.Equal(new[] { "3" }, report["built"].Values<string>());
            Assert.Single(s.Cabinets("2"));
        }

        [Fact]
        public void SelectingACabinetSelectsItInRevit()
        {
            using var s = new Session();
            s.Build(Session.Scene(s.Kitchen(), Session.Cabinet("1", 500), Session.Cabinet("2", 1100)));
            // The page passes the cabinet id "2" as its argument, and Revit's selection becomes
            // exactly that cabinet's element.
            s.Page("ixmelin_select_cabinet", "2");
            Assert.Equal(s.Cabinets("2")[0].Id, s.Host.Ui.ActiveUIDocument.Selection.GetElementIds().Single());
        }

        [Fact]
        public void ConvertSendsTheForeignElementsAndSetsThemAside()
        {
            using var s = new Session();
            s.Build(Session.Scene(s.Kitchen(), Session.Cabinet("1", 500)));
            s.Run("select");
            Assert.StartsWith("Select the elements", (string)Session.Sent(s.Page("ixmelin_convert_selection"), "ixmelinConvertPieces")["error"]);
            // The selection mixes two foreign boards with a built cabinet. Only the boards come
            // back, so the add-in's own cabinets are left out of the conversion.
            s.Run("select Board-L Board-R " + s.Cabinets("1")[0].Id);
            var objects = (JArray)Session.Sent(s.Page("ixmelin_convert_selection"), "ixmelinConvertPieces")["objects"];
            Assert.Equal(new[] { "Board-L", "Board-R" }, objects.Select(o => (string)o["name"]));
            Assert.Equal(new[] { 2500.0, 2400.0, 100.0 }, objects[0]["box"]["min"].Values<double>());
            // The page answers with each piece's ref and an id. After that, both boards are hidden
            // in the active view.
            s.Page("ixmelin_converted", new JArray(objects.Select(o => new JObject { ["ref"] = o["ref"], ["id"] = "m" })).ToString());
            Assert.True(s.El("Board-L").IsHidden(s.Doc.ActiveView) && s.El("Board-R").IsHidden(s.Doc.ActiveView));
        }

        [Fact]
        public void TheSelfTestRunsInItsOwnProcessAndEndsIt()
        {
            string dir = Path.Combine(Session.AppData, "selftest");
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Session.Bin, "Revit.exe")}\" \"{Path.Combine(Session.Bin, "Ixmelin.addin")}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            // This variable names the folder the self-test exchanges files through.
            start.EnvironmentVariables["IXMELIN_REVIT_SELFTEST"] = dir;
            start.EnvironmentVariables["IXMELIN_REVIT_MODEL"] = Path.Combine(Session.Bin, "kitchen.json");
            using var p = Process.Start(start);
            // Standard output is redirected, so it is read asynchronously; otherwise a full pipe
            // could block the child before it exits.
            p.BeginOutputReadLine();
            // The app's part: a scene for the room the self-test wrote out.
            string roomJson = Path.Combine(dir, "room.json");
            // This waits up to 600 × 100 ms, or 60 s, for the room the self-test writes out.
            for (int i = 0; i < 600 && !File.Exists(roomJson); i++) System.Threading.Thread.Sleep(100);
            string room = (string)JObject.Parse(File.ReadAllText(roomJson))["room"]["room"];
            // The test plays the app's part by writing a four-cabinet scene for that room key.
            File.WriteAllText(Path.Combine(dir, "scene.json"), Session.Scene(room, Enumerable.Range(1, 4).Select(i => Session.Cabinet(i.ToString(), 600 * i)).ToArray()).ToString());
            // The process must end by itself within 60 s; nothing here stops it.
            Assert.True(p.WaitForExit(60000));
            Assert.True(File.Exists(Path.Combine(dir, "done.json")));
            Assert.False(File.Exists(Path.Combine(dir, "error.json")));
            var built = JObject.Parse(File.ReadAllText(Path.Combine(dir, "built.json")));
            // The self-test builds twice, and its second build keeps all four cabinets.
            Assert.Equal(4, built["second"]["kept"].Count());
            Assert.Equal("oak", (string)built["parameters"]["WK Carcass"]);
            var edits = JObject.Parse(File.ReadAllText(Path.Combine(dir, "edits.json")))["edits"];
            // Exactly one entry per edit kind shows that the self-test made one move, one copy,
            // one delete and one resize on its own.
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { "moved", "copied", "deleted", "resized" }.Select(k => edits[k].Count()));
        }
    }
}
