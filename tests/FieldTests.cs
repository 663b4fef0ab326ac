/*
 * Checks the field designer on fields built by Helpers.LoadField or by LoadField2016 from a
 * FieldLayout. It covers what a loaded field holds, how point queries, the reset search and the
 * placing search answer at known coordinates, and what saving, bitmap loading and OBJ export
 * write. Every file a test reads or writes lives in a fieldtests folder under the base directory.
 * One test drives a real WinForms save dialog on its own STA thread and carries the Display
 * category. The last test checks CMath's Euler and quaternion conversions on their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using CS.Base.Doc;
using CS.Math3D;
using Xunit;
using ZALVETIA.Rescue.Lib;
using ZALVETIA.Rescue.Map;

public class FieldTests
{
    static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fieldtests");

    /// <summary>
    /// xUnit builds a new instance per test, and CreateDirectory does nothing when the folder
    /// exists, so tests can run in any order.
    /// </summary>
    public FieldTests() { Directory.CreateDirectory(Dir); }

    [Fact]
    public void LoadField2016_FillsFieldInfoAndMap()
    {
        // With false the field has no blind areas; the blind-area test shows true adds 12 boxes.
        FieldInfo fi = Helpers.LoadField(false).field_info;
        Assert.Equal(FieldType.Tet, fi.type);
        Assert.Equal(3.6f, fi.Dimension.X);
        // frame-less boxes: puzzle 1, obstacle 1, road 1, zone 1, swamp 1, trap 5, wall 1
        Assert.Equal(11, fi.all_Boxs.Count);
        Assert.Equal(5, fi.all_Boxs.Count(b => b.fm == FieldMat.TrapIn || b.fm == FieldMat.TrapOut));
        Assert.Equal("Red Cyan Black", string.Join(" ", fi.all_gem.Select(g => g.type)));
        Assert.Equal(new[] { 10, 15, 20 }, fi.all_gem.Select(g => g.score));
        Assert.Equal(new Vector4(-0.6f, 0.16f, 0.3f, 90), fi.ResetPt.Single());
        Assert.Equal(new Vector4(1.4f, 0, 1, 180), fi.StartPoint_BlueA);
        // The first red teleport point is the red A start point itself.
        Assert.Equal(fi.StartPoint_RedA, fi.TeleportRed[0]);
        Assert.Equal(new Vector4(-0.6f, 0.16f, -1.1f, 90), fi.TeleportRed[3]);
        Assert.Equal(new Vector4(0.6f, 0.16f, 1.1f, 270), fi.TeleportBlue[3]);

        FieldDesigner ori = new FieldDesigner();
        FieldLayout fl = new FieldLayout { FieldType = FieldType.Ori };
        // An Ori layout with no objects gives a 2.4 x 1.8 field and no boxes.
        ori.LoadField2016(ref fl, true);
        Assert.Equal(new Vector3(2.4f, 1.8f, 0), ori.field_info.Dimension);
        Assert.Empty(ori.field_info.all_Boxs);
    }

    [Fact]
    public void PointQueries_AnswerForEachArea()
    {
        FieldDesigner fd = Helpers.LoadField(false);
        Assert.True(fd.IsInTrap(-0.3f, -0.6f));
        Assert.False(fd.IsInTrap(-0.3f, -0.45f));
        Assert.True(fd.IsInSwampLand(1.2f, -0.2f));
        Assert.True(fd.IsInSpecialZone(-1.0f, 0.3f));
        Assert.False(fd.IsInBlindArea(-1.0f, 0.3f));
        Assert.Equal(FieldObjectType.ObjectPuzzle, fd.IsInObjectBox(-1.4f, -0.35f));
        Assert.Equal(FieldObjectType.NULL, fd.IsInObjectBox(0.8f, -0.6f));
        Assert.Equal(FieldObjectType.NULL, fd.IsInObjectBox_Red(-1.4f, -0.35f));
        // GetPointType returns area bits as a byte: (0, 0) has only the obstacle bit, and 0 means
        // no area.
        Assert.Equal((byte)GameAreaType.Obstacle, fd.GetPointType(0, 0));
        Assert.Equal(0, fd.GetPointType(0.8f, -0.6f));
        Assert.True(fd.IsInArea(0.15f, 0, 0.1f, GameAreaType.Obstacle));
        Assert.False(fd.IsInArea(0.3f, 0.2f, 0.05f, GameAreaType.Obstacle));
        // Half of the 3.6 m width is 1.8, so x = 1.85 lies past the field but inside the frame; z
        // = 1.5 lies past the frame as well.
        Assert.True(fd.IsOutField_NoFrame(1.85f, 0));
        Assert.False(fd.IsOutField_WithFrame(1.85f, 0));
        Assert.True(fd.IsOutField_WithFrame(0, 1.5f));
        Assert.False(fd.IsOutField_NoFrame(1.7f, -1.3f));
    }

    [Fact]
    public void FindNearestResetPoint_MovesClearOfOpponentsAndObstacles()
    {
        FieldDesigner fd = Helpers.LoadField(false);
        // The opponent stands on the field's single reset point (-0.6, 0.3), so the result must
        // move off it by more than 0.26 on x or z while staying within 0.5 of it.
        Vector3 opponent = new Vector3(-0.6f, 0, 0.3f);
        Vector4 p = fd.FindNearestResetPoint(new Vector3(0.9f, 0, 0.9f), new Vector3(0, 45, 0), new List<Vector3> { opponent }, false);
        Assert.True(Math.Abs(p.X - opponent.X) > 0.26f || Math.Abs(p.Z - opponent.Z) > 0.26f);
        Assert.True(Math.Abs(p.X + 0.6f) < 0.5f && Math.Abs(p.Z - 0.3f) < 0.5f);
        Assert.InRange(p.W, 90 - 180, 90 + 180);
        Assert.False(fd.IsInSpecialZone(p.X, p.Z));

        // in the special zone the robot stays on that side, in the same place when asked
        Vector4 same = fd.FindNearestResetPoint(new Vector3(-1.0f, 0, 0.3f), new Vector3(0, 0, 0), new List<Vector3>(), true);
        // Y comes back as 0.032 even though 0 was passed in.
        Assert.Equal(new Vector3(-1.0f, 0.032f, 0.3f), new Vector3(same.X, same.Y, same.Z));
        // an opponent on the special zone leaves no free cell of it: the robot keeps its place
        Vector4 blocked = new Vector4();
        // The search runs on a background thread bounded by a 5 s join, so a search that finds no
        // free cell fails the test instead of hanging it.
        Thread reset = new Thread(() => blocked = fd.FindNearestResetPoint(new Vector3(-1.0f, 0, 0.3f), new Vector3(0, 0, 0), new List<Vector3> { new Vector3(-1.0f, 0, 0.3f) }, true)) { IsBackground = true };
        reset.Start();
        // Blocked by the opponent, the robot keeps its own place.
        Assert.True(reset.Join(5000));
        Assert.Equal(new Vector3(-1.0f, 0.032f, 0.3f), new Vector3(blocked.X, blocked.Y, blocked.Z));

        Vector3 placed = fd.FindNearestPoint_ForPlacing(new Vector3(0, 0, 0), new List<Vector3>());
        Assert.False(fd.IsInArea(placed.X, placed.Z, 0.12f, GameAreaType.Obstacle));
        // A point far outside the field, at x = 200, comes back unchanged.
        Assert.Equal(new Vector3(200, 0, 0), fd.FindNearestPoint_ForPlacing(new Vector3(200, 0, 0), new List<Vector3>()));
    }

    [Fact]
    public void SaveFieldInfo_WritesXmlThatReadsBack()
    {
        FieldDesigner fd = Helpers.LoadField();
        string file = Path.Combine(Dir, "field.FI");
        Assert.True(fd.SaveFieldInfo(file));
        FieldInfo back;
        using (StreamReader r = new StreamReader(file))
            back = (FieldInfo)new XmlSerializer(typeof(FieldInfo)).Deserialize(r);
        FieldInfo fi = fd.field_info;
        Assert.Equal(fi.Dimension, back.Dimension);
        // Anonymous types compare by value, so this checks each listed box field, in order.
        Assert.Equal(fi.all_Boxs.Select(b => new { b.cx, b.cz, b.width, b.height, b.thickness, b.red, b.fm, b.type }),
            back.all_Boxs.Select(b => new { b.cx, b.cz, b.width, b.height, b.thickness, b.red, b.fm, b.type }));
        Assert.Equal(fi.all_gem.Select(g => g.type), back.all_gem.Select(g => g.type));
        Assert.Equal(fi.ResetPt, back.ResetPt);
        Assert.Equal(fi.TeleportBlue, back.TeleportBlue);
        // A missing folder makes SaveFieldInfo return false instead of throwing.
        Assert.False(fd.SaveFieldInfo(Path.Combine(Dir, "no-such-folder", "f.FI")));
    }

    [Fact]
    [Trait("Category", "Display")]
    public void SaveFieldInfo_SavesWhereTheDialogSays()
    {
        string file = Path.Combine(Dir, "chosen.FI");
        File.Delete(file);
        bool saved = false;
        Thread ui = new Thread(() =>
        {
            // The parameterless SaveFieldInfo below blocks this thread in its dialog; this
            // WinForms timer ticks inside that dialog's message loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    List<Control> all = new List<Control>();
                    Action<Control> walk = null;
                    // walk is declared null first so the lambda can call itself on every child
                    // control.
                    walk = c => { all.Add(c); foreach (Control k in c.Controls) walk(k); };
                    walk(f);
                    ComboBox name = all.OfType<ComboBox>().FirstOrDefault(c => c.Text == "DFI");
                    Button save = all.OfType<Button>().FirstOrDefault(b => b.Text.Contains("Save"));
                    if (name == null || save == null)
                        continue;
                    // The timer stops before the click, so a later tick cannot fill and click the
                    // dialog again.
                    timer.Stop();
                    name.Text = file;
                    save.PerformClick();
                }
            };
            timer.Start();
            // saved is read only after the join, once this thread has finished.
            saved = Helpers.LoadField().SaveFieldInfo();
        });
        // WinForms dialogs need an STA thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60000));
        Assert.True(saved);
        Assert.Contains("<FieldInfo", File.ReadAllText(file));
    }

    [Fact]
    public void InitFieldMapInfo_MarksDarkPixels()
    {
        FieldDesigner fd = new FieldDesigner();
        FieldLayout fl = new FieldLayout { FieldType = FieldType.Tet };
        fd.LoadField2016(ref fl, false);
        // Each bitmap is made for one point, and the queries below expect the matching area there:
        // b gives a puzzle, t a trap, z a special zone, s swamp, o an obstacle, r a red puzzle.
        Func<string, float, float, string> bmp = (n, x, y) => Program.AreaBitmap(Path.Combine(Dir, n), x, y);
        Assert.True(fd.InitFieldMapInfo(bmp("b.png", 1, 1), bmp("t.png", -1, 1), bmp("z.png", -1, -1), bmp("s.png", 1, -1), bmp("o.png", 0, 0), bmp("r.png", 0.5f, 0.5f)));
        Assert.Equal(FieldObjectType.ObjectPuzzle, fd.IsInObjectBox(1, 1));
        Assert.True(fd.IsInTrap(-1, 1));
        Assert.True(fd.IsInSpecialZone(-1, -1));
        Assert.True(fd.IsInSwampLand(1, -1));
        // The obstacle mark around (0, 0) reaches (0.04, -0.04) but not (0.1, 0).
        Assert.Equal((byte)GameAreaType.Obstacle, fd.GetPointType(0.04f, -0.04f));
        Assert.Equal(FieldObjectType.ObjectPuzzle, fd.IsInObjectBox_Red(0.5f, 0.5f));
        Assert.Equal(0, fd.GetPointType(0.1f, 0));

        // a bitmap of another size than the field is refused
        Exception e = Assert.ThrowsAny<Exception>(() => fd.AddMapInfoByFile(Program.AreaBitmap(Path.Combine(Dir, "small.png"), 0, 0, 480, 360), GameAreaType.Trap));
        // A 480 x 360 bitmap does not match the field; the test matches one word of the exception
        // message.
        Assert.Contains("dimemsion", e.Message);
    }

    [Fact]
    public void GenFieldObjFiles_WriteEightVerticesAndTwelveFacesPerBox()
    {
        FieldDesigner fd = Helpers.LoadField(false);
        string dir = Dir + Path.DirectorySeparatorChar;
        fd.GenFieldObjFile(dir);
        fd.GenFieldObjFileVirtual(dir, 1, true);
        fd.GenFieldObjFileVirtual(dir, 2, false);
        int boxes = fd.field_info.all_Boxs.Count;
        // Each cube gives 8 vertices and 12 triangle faces. SField.Obj has 13 cubes beyond the
        // field boxes and each virtual file has 5. All three files share 6 normals.
        foreach (var f in new[] { Tuple.Create("SField.Obj", 13 + boxes), Tuple.Create("SField1.Obj", 5 + boxes), Tuple.Create("SField2.Obj", 5 + boxes) })
        {
            string[] lines = File.ReadAllLines(dir + f.Item1);
            Assert.Equal(8 * f.Item2, lines.Count(l => l.StartsWith("v ")));
            Assert.Equal(12 * f.Item2, lines.Count(l => l.StartsWith("f ")));
            Assert.Equal(6, lines.Count(l => l.StartsWith("vn ")));
        }
    }

    [Fact]
    public void SuperGemPositions_AreOnTheirSideAndOnFreeGround()
    {
        FieldDesigner fd = Helpers.LoadField();
        for (int i = 0; i < 20; i++)
        {
            int side, px, py;
            Vector3 p = fd.GetSuperGemPos_Primary(out side, out px, out py);
            // x = 1.65 and z = 1.2 are 0.15 in from 1.8 and from 1.35: sides 1 and 3 fix z at +1.2
            // and -1.2, side 2 fixes x at -1.65 and side 4 at +1.65.
            float x = 1.8f - 0.15f, z = 1.35f - 0.15f;
            Vector3[] edge = { new Vector3(p.X, 0.022f, z), new Vector3(-x, 0.022f, p.Z), new Vector3(p.X, 0.022f, -z), new Vector3(x, 0.022f, p.Z) };
            Assert.Equal(edge[side - 1], p);
            // Sides 2 and 4 give px 2 and 0. On sides 1 and 3, 0.33 × 1.65 ≈ 0.5445 splits x into
            // thirds: x = -0.8 gives 2, x = 0 gives 1, and x = 0.8 gives 0.
            Assert.Equal(side == 2 ? 2 : side == 4 ? 0 : p.X < -0.33f * x ? 2 : p.X < 0.33f * x ? 1 : 0, px);
            Vector3 s = fd.GetSuperGemPos_Secondary();
            foreach (Vector3 g in new[] { p, s })
            {
                Assert.False(fd.IsInSwampLand(g.X, g.Z) || fd.IsInTrap(g.X, g.Z));
                Assert.Equal(FieldObjectType.NULL, fd.IsInObjectBox(g.X, g.Z));
                Assert.False(fd.IsInArea(g.X, g.Z, 0.04f, GameAreaType.Obstacle));
            }
            // The secondary position is only checked to have |X| ≤ 1.65.
            Assert.InRange(Math.Abs(s.X), 0, x);
            Thread.Sleep(3);
        }
    }

    [Fact]
    public void MapBits_CombineWhereAreasOverlap()
    {
        FieldDesigner fd = new FieldDesigner();
        FieldLayout fl = new FieldLayout { FieldType = FieldType.Tet };
        // The swamp spans x from -0.2 to 0.2 and the zone from 0 to 0.4, so they overlap from 0 to
        // 0.2.
        fl.FieldObjects.Add(new FieldObject { ObjType = FieldObjectType.ObjectSwampLand, CX = 0, CY = 0, width = 0.4f, height = 0.4f });
        fl.FieldObjects.Add(new FieldObject { ObjType = FieldObjectType.ObjectSpecialZone, CX = 0.2f, CY = 0, width = 0.4f, height = 0.4f });
        fd.LoadField2016(ref fl, false);
        // At x = 0.1 both bits are set; at -0.1 only the swamp bit is, and at 0.3 only the zone
        // bit is.
        Assert.Equal((byte)(GameAreaType.SwampLand | GameAreaType.SpecialZone), fd.GetPointType(0.1f, 0));
        Assert.Equal((byte)GameAreaType.SwampLand, fd.GetPointType(-0.1f, 0));
        Assert.Equal((byte)GameAreaType.SpecialZone, fd.GetPointType(0.3f, 0));
    }

    [Fact]
    public void BlindAreas_OnlyOnATetFieldWithTheFlag()
    {
        Assert.Equal(Helpers.LoadField(false).field_info.all_Boxs.Count + 12, Helpers.LoadField(true).field_info.all_Boxs.Count);
        FieldDesigner fd = Helpers.LoadField(true);
        int blind = 0;
        // The 0.05 grid covers about 68 × 52 points; some, but at most 2000, must be blind.
        for (float x = -1.7f; x < 1.7f; x += 0.05f)
            for (float y = -1.3f; y < 1.3f; y += 0.05f)
                if (fd.IsInBlindArea(x, y)) blind++;
        Assert.InRange(blind, 1, 2000);
        FieldLayout ori = Program.Layout();
        ori.FieldType = FieldType.Ori;
        FieldDesigner o = new FieldDesigner();
        o.LoadField2016(ref ori, true);
        // With the flag set, an Ori field still gets 11 boxes.
        Assert.Equal(11, o.field_info.all_Boxs.Count);
    }

    [Fact]
    public void CMath_EulerAndQuaternionAreInverses()
    {
        foreach (Vector3 e in new[] { new Vector3(0, 90, 0), new Vector3(20, -135, 40), new Vector3(-60, 170, -10) })
        {
            Vector3 back = CMath.QuaternionToEuler(CMath.EulerToQuaternion(e));
            Assert.Equal(e.X, back.X, 3);
            Assert.Equal(e.Y, back.Y, 3);
            Assert.Equal(e.Z, back.Z, 3);
        }
        Vector4 q = CMath.EulerToQuaternion(new Vector3(0, 90, 0));
        // A 90 degree yaw gives the quaternion (0, sin 45°, 0, cos 45°), so Y and W are both √0.5
        // ≈ 0.70711.
        Assert.Equal(Math.Sqrt(0.5), q.Y, 5);
        Assert.Equal(Math.Sqrt(0.5), q.W, 5);
    }
}
