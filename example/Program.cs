// The platform's part: loads the library and joins its jobs the way the competition platform does,
// with the stand-ins of stubs/ for the simulator, the AI programs, the robot and winmm.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using CS.Base.Doc;
using CS.Base.RobotDesign;
using CS.Device;
using CS.Math3D;
using CSR;
using Stubs;
using ZALVETIA.Rescue.Lib;
using ZALVETIA.Rescue.Map;

/// <summary>
/// Runs the library end to end as a console walk-through. It designs a field from a fixed layout
/// and prints what the designer derives, builds the simulator scene with gems and cameras, and runs
/// two wheeled robots: red with a loaded AI library, blue driven over UDP. It then talks to a
/// physical robot over a serial link when both port variables are set, and finally exercises the
/// music player. Main calls these steps in that order because each one feeds the next: Field's
/// FieldInfo goes to Simulator and Robots, the gem list goes to Robots, and the blue robot made
/// there goes to NetAI. Every section steps the one static Sim, so all robot loops read the same
/// SimuTime clock.
/// </summary>
public static class Program
{
    /// <summary>
    /// Base directory of the running program. Every file this walk-through writes lands here:
    /// field.FI, the bitmaps, the camera data, strategy.py and music.mp3.
    /// </summary>
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// World offset of the field centre. Field coordinates are shifted by its X and Z, so a field
    /// point (x, z) becomes world (x, ·, z + 10). World, the gem placement and TreasureHuntField
    /// all use it.
    /// </summary>
    static readonly Vector3 FieldPos = new Vector3(0, 0, 10);
    /// <summary>
    /// The one simulator shared by every section; Run, Simulator and the single steps all advance
    /// it.
    /// </summary>
    static readonly U3DSimulator Sim = new U3DSimulator();

    /// <summary>
    /// Formats vectors with at most three decimals, so printed positions stay short.
    /// </summary>
    static string V(Vector3 v) { return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", v.X, v.Y, v.Z); }
    static string V(Vector4 v) { return string.Format("({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", v.X, v.Y, v.Z, v.W); }
    /// <summary>
    /// Maps a field pose to world space. X and Z get the FieldPos offset, Y is fixed at 0.03, and W
    /// is dropped; Robot passes W separately as the heading. For example, X = 1.4 and Z = 1.0
    /// become (1.4, 0.03, 11).
    /// </summary>
    static Vector3 World(Vector4 p) { return new Vector3(p.X + FieldPos.X, 0.03f, p.Z + FieldPos.Z); }

    /// <summary>
    /// The sections print their results rather than failing, so Main returns 0 in every case. A
    /// first argument, when given, names the music file; ROBOT_PORT and ROBOT_PEER_PORT name the
    /// serial pair.
    /// </summary>
    static int Main(string[] args)
    {
        FieldDesigner fd = Field();
        List<RE_GEM> gems = Simulator(fd.field_info);
        DIY_WheelWithArm_RobotEntity blue = Robots(fd.field_info, gems);
        NetAI(blue);
        RealRobot(Environment.GetEnvironmentVariable("ROBOT_PORT"), Environment.GetEnvironmentVariable("ROBOT_PEER_PORT"));
        Music(args.Length > 0 ? args[0] : null);
        return 0;
    }

    /// <summary>
    /// Builds the fixed test layout: a NULL entry of zero size first, then objects placed at
    /// distinct centres. Field probes each of these centres by its coordinates, so moving an object
    /// here changes what those probes report.
    /// </summary>
    public static FieldLayout Layout()
    {
        FieldLayout fl = new FieldLayout();
        fl.FieldType = FieldType.Tet;
        // add appends one FieldObject; x and y become CX and CY, and d becomes the integer
        // Direction (0 to 3 in this layout).
        Action<FieldObjectType, float, float, float, float, int> add = (t, x, y, w, h, d) =>
            fl.FieldObjects.Add(new FieldObject { ObjType = t, CX = x, CY = y, width = w, height = h, Direction = d });
        add(FieldObjectType.NULL, 0, 0, 0, 0, 0);
        add(FieldObjectType.ObjectPuzzle, -1.4f, -0.35f, 0.3f, 0.3f, 0);
        add(FieldObjectType.ObjectGemRed, -1.0f, 0.8f, 0.05f, 0.05f, 0);
        add(FieldObjectType.ObjectGemCyan, 1.0f, -0.8f, 0.05f, 0.05f, 0);
        add(FieldObjectType.ObjectGemBlack, 0.2f, -1.0f, 0.05f, 0.05f, 0);
        add(FieldObjectType.ObjectObstacle, 0, 0, 0.2f, 0.2f, 0);
        add(FieldObjectType.stpReset_Position, -0.6f, 0.3f, 0.1f, 0.1f, 1);
        add(FieldObjectType.ObjectRoad, 0.2f, 1.0f, 1.0f, 0.1f, 0);
        add(FieldObjectType.RobotStartBlue, 1.4f, 1.0f, 0.2f, 0.2f, 2);
        add(FieldObjectType.RobotStartRed, -1.4f, -1.0f, 0.2f, 0.2f, 0);
        add(FieldObjectType.TeleportBlue1, 1.5f, 0, 0.2f, 0.2f, 2);
        add(FieldObjectType.TeleportBlue2, 1.5f, -1.1f, 0.2f, 0.2f, 2);
        add(FieldObjectType.TeleportBlue3, 0.6f, 1.1f, 0.2f, 0.2f, 3);
        add(FieldObjectType.TeleportRed1, -1.5f, 0, 0.2f, 0.2f, 0);
        add(FieldObjectType.TeleportRed2, -1.5f, 1.1f, 0.2f, 0.2f, 0);
        add(FieldObjectType.TeleportRed3, -0.6f, -1.1f, 0.2f, 0.2f, 1);
        add(FieldObjectType.ObjectSpecialZone, -1.0f, 0.3f, 0.4f, 0.4f, 0);
        add(FieldObjectType.ObjectSwampLand, 1.2f, -0.2f, 0.4f, 0.4f, 0);
        add(FieldObjectType.ObjectTrap, -0.3f, -0.6f, 0.3f, 0.3f, 0);
        add(FieldObjectType.ObjectWall, 0.5f, 0, 0.05f, 0.6f, 0);
        return fl;
    }

    /// <summary>Draws a field-sized bitmap, white with one dark square around a field point.</summary>
    public static string AreaBitmap(string file, float cx, float cy, int width = 720, int height = 540)
    {
        // Pixels map to field coordinates at 200 px per metre around pixel (359, 269), with y
        // pointing up. The square is 20 px wide, centred on the point. For example, cx = 1 and cy
        // = 1 give a top-left corner of (359 + 200 − 10, 269 − 200 − 10) = (549, 59).
        using (Bitmap bmp = new Bitmap(width, height))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.FillRectangle(Brushes.Black, 359 - cx * 200 - 10, 269 - cy * 200 - 10, 20, 20);
            bmp.Save(file);
        }
        // The path is returned so the calls can be written inline as arguments to
        // InitFieldMapInfo.
        return file;
    }

    /// <summary>
    /// Loads the layout into a designer and prints the derived FieldInfo. It then queries points
    /// placed at the layout's object centres, exports the field file and the .Obj meshes, and
    /// builds a second designer from bitmaps. Only the first designer is returned; its field_info
    /// drives the later sections.
    /// </summary>
    static FieldDesigner Field()
    {
        Console.WriteLine("== Field design ==");
        FieldDesigner fd = new FieldDesigner();
        FieldLayout fl = Layout();
        fd.LoadField2016(ref fl, true);
        FieldInfo fi = fd.field_info;
        Console.WriteLine("field {0} {1} x {2} m: {3} boxes, {4} gems, {5} reset points", fi.type, fi.Dimension.X, fi.Dimension.Y, fi.all_Boxs.Count, fi.all_gem.Count, fi.ResetPt.Count);
        foreach (GemInfo g in fi.all_gem)
            Console.WriteLine("  gem {0} at ({1}, {2}) score {3}", g.type, g.x, g.z, g.score);
        Console.WriteLine("start red {0} blue {1}", V(fi.StartPoint_RedA), V(fi.StartPoint_BlueA));
        // TeleportRed and TeleportBlue are fixed four-slot arrays, so all four slots are printed,
        // although the layout gives three teleports per team.
        for (int i = 0; i < 4; i++)
            Console.WriteLine("teleport {0}: red {1} blue {2}", i, V(fi.TeleportRed[i]), V(fi.TeleportBlue[i]));
        Console.WriteLine("trap (-0.3,-0.6): IsInTrap {0}", fd.IsInTrap(-0.3f, -0.6f));
        Console.WriteLine("swamp (1.2,-0.2): IsInSwampLand {0}", fd.IsInSwampLand(1.2f, -0.2f));
        Console.WriteLine("special zone (-1,0.3): IsInSpecialZone {0}", fd.IsInSpecialZone(-1.0f, 0.3f));
        Console.WriteLine("object box (-1.4,-0.35): IsInObjectBox {0}, red {1}", fd.IsInObjectBox(-1.4f, -0.35f), fd.IsInObjectBox_Red(-1.4f, -0.35f));
        // The probe at (0.15, 0) lies 0.05 m beyond the edge of the 0.2 m obstacle centred at (0,
        // 0), which is inside the 0.1 gap passed here.
        Console.WriteLine("obstacle (0,0): point type {0}, IsInArea(0.15, 0, gap 0.1, Obstacle) {1}", fd.GetPointType(0, 0), fd.IsInArea(0.15f, 0, 0.1f, GameAreaType.Obstacle));
        Console.WriteLine("free point (0.8,-0.6): point type {0}, blind area {1}", fd.GetPointType(0.8f, -0.6f), fd.IsInBlindArea(0.8f, -0.6f));
        // The same point is passed to both boundary tests, so their two answers can be compared
        // directly.
        Console.WriteLine("outside (1.85,0): no frame {0}, with frame {1}", fd.IsOutField_NoFrame(1.85f, 0), fd.IsOutField_WithFrame(1.85f, 0));
        // The opponent at (-0.6, 0.3) stands on the layout's only reset position, so the query
        // runs with that point occupied.
        Vector4 reset = fd.FindNearestResetPoint(new Vector3(-0.5f, 0, 0.4f), new Vector3(0, 90, 0), new List<Vector3> { new Vector3(-0.6f, 0, 0.3f) }, false);
        Console.WriteLine("reset point next to an opponent at (-0.6,0.3): {0}", V(reset));
        Console.WriteLine("placing point for (0,0): {0}", V(fd.FindNearestPoint_ForPlacing(new Vector3(0, 0, 0), new List<Vector3>())));
        int side, px, py;
        Vector3 primary = fd.GetSuperGemPos_Primary(out side, out px, out py);
        Console.WriteLine("super gem: primary {0} side {1} ({2},{3}), secondary {4}", V(primary), side, px, py, V(fd.GetSuperGemPos_Secondary()));

        string file = Path.Combine(Dir, "field.FI");
        // C# evaluates arguments left to right, so SaveFieldInfo has run before FileInfo reads the
        // file's length. If no file was written, the length read throws.
        Console.WriteLine("SaveFieldInfo({0}): {1}, {2} bytes", file, fd.SaveFieldInfo(file), new FileInfo(file).Length);
        string objDir = Path.Combine(Dir, "fieldobj") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(objDir);
        fd.GenFieldObjFile(objDir);
        fd.GenFieldObjFileVirtual(objDir, 1, true);
        fd.GenFieldObjFileVirtual(objDir, 2, false);
        // Files are sorted by name so the output is stable. Lines starting with "v " and "f " are
        // the vertex and face records of the Wavefront OBJ format.
        foreach (string obj in Directory.GetFiles(objDir, "*.Obj").OrderBy(f => f))
        {
            string[] lines = File.ReadAllLines(obj);
            Console.WriteLine("{0}: {1} vertices, {2} faces", Path.GetFileName(obj), lines.Count(l => l.StartsWith("v ")), lines.Count(l => l.StartsWith("f ")));
        }

        // The second designer starts from an empty Tet layout and takes its areas from six
        // bitmaps: box, trap, zone, swamp, obstacle and red box, in that argument order. Each
        // bitmap has one square at a different point. The probes below query those same points,
        // plus (0.5, -0.5), where no square was drawn.
        FieldDesigner areas = new FieldDesigner();
        FieldLayout empty = new FieldLayout { FieldType = FieldType.Tet };
        areas.LoadField2016(ref empty, false);
        bool ok = areas.InitFieldMapInfo(AreaBitmap(Path.Combine(Dir, "box.png"), 1.0f, 1.0f), AreaBitmap(Path.Combine(Dir, "trap.png"), -1.0f, 1.0f),
            AreaBitmap(Path.Combine(Dir, "zone.png"), -1.0f, -1.0f), AreaBitmap(Path.Combine(Dir, "swamp.png"), 1.0f, -1.0f),
            AreaBitmap(Path.Combine(Dir, "obstacle.png"), 0, 0), AreaBitmap(Path.Combine(Dir, "boxr.png"), 0.5f, 0.5f));
        Console.WriteLine("InitFieldMapInfo from bitmaps: {0}; box {1}, trap {2}, zone {3}, swamp {4}, obstacle type {5}, red box {6}, elsewhere type {7}",
            ok, areas.IsInObjectBox(1, 1), areas.IsInTrap(-1, 1), areas.IsInSpecialZone(-1, -1), areas.IsInSwampLand(1, -1),
            areas.GetPointType(0, 0), areas.IsInObjectBox_Red(0.5f, 0.5f), areas.GetPointType(0.5f, -0.5f));
        return fd;
    }

    /// <summary>
    /// Builds the scene: the field entity, one RE_GEM per FieldInfo gem at world height 0.02, and a
    /// camera with a normal view and an overhead view. It moves the third gem, takes one simulator
    /// step and prints both the simulator's and the library's view of the entities.
    /// </summary>
    static List<RE_GEM> Simulator(FieldInfo fi)
    {
        Console.WriteLine();
        Console.WriteLine("== Simulator ==");
        TreasureHuntField field = new TreasureHuntField(TreasureHuntField.FieldType.Wall, fi, FieldPos);
        // Each gem is named "Gem" plus its type, for example "GemRed".
        List<RE_GEM> gems = fi.all_gem.Select(g => new RE_GEM(new Vector3(g.x + FieldPos.X, 0.02f, g.z + FieldPos.Z), new Vector3(0, 0, 0), g.type, "Gem" + g.type)).ToList();
        BRASAREL_MainCamera cam = new BRASAREL_MainCamera();
        cam.CreateFixEntity(6000);
        cam.SetCamView(new Vector3(0, 3, 7), new Vector3(0, 0, 10));
        cam.SetOverheadCamView(new Vector3(0, 4, 10), new Vector3(0, 0, 10.01f));
        // Needs at least three gems; the layout has exactly three. World (0.4, 9.2) is field point
        // (0.4, -0.8).
        gems[2].SetPose(new Vector3(0.4f, 0.02f, 9.2f));
        Sim.Step();
        foreach (U3DSimulator.Entity e in Sim.Entities.Values.OrderBy(e => e.ID))
            Console.WriteLine("simulator entity {0}: mesh {1}, position {2}, boxes {3}, look-at {4}", e.ID, e.Mesh ?? "-", V(e.Position), e.BoxCount, V(e.LookAt));
        Console.WriteLine("simulator field boxes: {0}", Sim.FieldBoxes.Count);
        foreach (RE_GEM g in gems)
            Console.WriteLine("library gem {0} ({1}): {2}", g.EntityID, g.Name, V(g.Position));
        Console.WriteLine("library field entity {0} mesh {1}; camera at {2}, look-at {3}", field.EntityID, field.MeshName, V(cam.Position), V(cam.LookAt));
        return gems;
    }

    /// <summary>
    /// Component list for the simulated robot; every entry gets the range -100 to 100. us and its
    /// offsets give 25, 27 and 28, and col to col + 5 gives 33 to 38. Values with no enum name
    /// print as their number, for example "25".
    /// </summary>
    public static RE_Interface Interface()
    {
        RE_Interface ri = new RE_Interface();
        COMPONENT_ENUM us = COMPONENT_ENUM.VisionBoard + 1, col = COMPONENT_ENUM.COL_SENSOR_L_RED;
        foreach (COMPONENT_ENUM c in new[] { COMPONENT_ENUM.Wheel1, COMPONENT_ENUM.Wheel2, COMPONENT_ENUM.LED1, COMPONENT_ENUM.DEBUG_ME,
            us, us + 2, us + 3, col, col + 1, col + 2, col + 3, col + 4, col + 5, COMPONENT_ENUM.GPS_X, COMPONENT_ENUM.GPS_Y,
            COMPONENT_ENUM.TILT_X, COMPONENT_ENUM.TILT_Z, COMPONENT_ENUM.COMPASS_Y, COMPONENT_ENUM.UART_TEAMMATE_STATE, COMPONENT_ENUM.ELAPSED })
            ri.Components.Add(new RE_Component { Component = c, Name1 = c.ToString(), Max = 100, Min = -100 });
        return ri;
    }

    /// <summary>
    /// Places the robot at World(start) and uses start.W as its Y rotation. BAI_Name becomes, for
    /// example, "BRASAREL_Red"; Robots reuses that name for the DLL it copies into the temp folder.
    /// The field offset works out to (1.8, 0, 8.65).
    /// </summary>
    public static DIY_WheelWithArm_RobotEntity Robot(int team, Vector4 start, string name)
    {
        DIY_WheelWithArm_RobotEntity rob = new DIY_WheelWithArm_RobotEntity(0, World(start), Interface(), true);
        rob.Team = team;
        rob.SpeedRatio = 1;
        rob.BAI_Name = "BRASAREL_" + name;
        rob.Create("WheelBot", name, World(start), new Vector3(0, start.W, 0));
        rob.SetFieldOffset(new Vector3(FieldPos.X + 1.8f, 0, FieldPos.Z - 1.35f));
        return rob;
    }

    /// <summary>
    /// Each step advances the shared simulator once, then runs each robot's AI with the simulator
    /// time truncated to whole units. The 2 ms sleep means 50 steps take at least 100 ms of wall
    /// time.
    /// </summary>
    static void Run(int steps, params DIY_WheelWithArm_RobotEntity[] robots)
    {
        for (int i = 0; i < steps; i++)
        {
            Sim.Step();
            foreach (DIY_WheelWithArm_RobotEntity rob in robots)
                rob.ExeAI((int)Sim.SimuTime, 0, rob.MyGameID);
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Red loads the AI library and is given blue as its opponent, and every gem is tied to both
    /// robots. Eight rounds of 50 steps then print red's telemetry. After that the section
    /// exercises the camera and laser display, BMP data capture and two further AI loads, and stops
    /// red. Blue is returned for NetAI.
    /// </summary>
    static DIY_WheelWithArm_RobotEntity Robots(FieldInfo fi, List<RE_GEM> gems)
    {
        Console.WriteLine();
        Console.WriteLine("== Simulated robots ==");
        string ai = Path.Combine(Dir, "libai_stub.so");
        DIY_WheelWithArm_RobotEntity red = Robot(1, fi.StartPoint_RedA, "Red"), blue = Robot(2, fi.StartPoint_BlueA, "Blue");
        Console.WriteLine("red: {0} actuators, {1} sensors; LoadAI: {2}", red.ActuatorPara_Num, red.SensorPara_Num, red.LoadAI(ai));
        red.SetOpponentRob(blue);
        red.SetUpdateInfo_ForOppoRob(true);
        foreach (RE_GEM g in gems)
        {
            g.SetRobots(red, blue);
            g.SetShowTime(3, 2);
        }
        red.Start();
        red.Play();
        red.SetSuperObj(120, 80, 1);
        for (int i = 0; i < 8; i++)
        {
            Run(50, red, blue);
            int[] data;
            // Indices 9, 10 and 13 of the data are printed as GPS X, GPS Y and compass, so GetData
            // must return at least 14 values.
            red.GetData(out data);
            Console.WriteLine("t={0,4:0.0}s red at {1} heading {2:0}, GPS ({3},{4}) compass {5}, speeds {6}/{7}, LED {8}, search {9}; gems {10}",
                Sim.SimuTime, V(red.Position), red.Rotation.Y, data[9], data[10], data[13], red.MyActuators.LSpeed, red.MyActuators.RSpeed,
                red.MyActuators.LED1, red.RobSearchState, string.Join(" ", gems.Select(g => g.Position.X > 100 ? "hidden" : "shown")));
        }
        Console.WriteLine("team {0}, debug: {1}", red.GetTeamName(), red.GetDebugInfo());
        foreach (string line in red.Get_AI_ArchiveString().Split('\n').Take(3))
            Console.WriteLine("archive: " + line.TrimEnd());

        // Round trip of the display parameters: set both rectangles, nudge the camera X up and the
        // laser Y down 30 times, then read them back after one simulator step.
        DIY_WheelWithArm_RobotEntity.BotPara para = red.GetBotPara();
        para.CamPara = new RectangleF(0.5f, 0.5f, 0.3f, 0.3f);
        para.LaserPara = new RectangleF(0, 0, 0.4f, 0.2f);
        red.SetBotPara(para);
        for (int i = 0; i < 30; i++)
        {
            red.BotCamX_Inc();
            red.BotLaserY_Dec();
        }
        red.BotCamY_Inc();
        red.BotSetShowLaser();
        red.BotSetShowCam();
        Sim.Step();
        para = red.GetBotPara();
        Console.WriteLine("display from GetBotStatus: cam {0} shown {1}, laser {2} shown {3}", para.CamPara, para.bShowFrontCam, para.LaserPara, para.bShowLaser);

        red.bAICam = true;
        red.bShowFrontCam = true;
        red.Initialize();
        red.BMPDataFile = Path.Combine(Dir, "frontcam.dat");
        red.bSaveBMPData = true;
        red.MotionBMPDataFile = Path.Combine(Dir, "motion.dat");
        red.StartSaveMotionBMPData();
        Run(5, red);
        red.StopSaveMotionBMPData();
        Run(1, red);
        Console.WriteLine("front camera {0}x{1}; BMP data {2} bytes, motion data {3} bytes; AI: {4}", red.FrontCamBMP.Width, red.FrontCamBMP.Height,
            new FileInfo(red.BMPDataFile).Length, new FileInfo(red.MotionBMPDataFile).Length, red.GetDebugInfo());

        string py = Path.Combine(Dir, "strategy.py");
        File.WriteAllText(py, "# the team's Python AI\n");
        // Copies the AI library into the temp folder as BAI_Name + ".dll", here
        // "BRASAREL_Red.dll", replacing any earlier copy. The Python file is then loaded after
        // that copy exists.
        File.Copy(ai, CSF.Get(CSFolder.Temp) + red.BAI_Name + ".dll", true);
        Console.WriteLine("LoadAI({0}) through the Python host library: {1}, team {2}", Path.GetFileName(py), red.LoadAI(py), red.GetTeamName());
        Console.WriteLine("LoadAI(missing.dll): {0}", red.LoadAI(Path.Combine(Dir, "missing.dll")));
        // The step after Stop comes before the print, so the printed speeds and LED are the values
        // after stopping.
        red.Stop();
        Sim.Step();
        Console.WriteLine("stopped: {0}, speeds {1}/{2}, LED {3}", red.GetPlayState(), red.MyActuators.LSpeed, red.MyActuators.RSpeed, red.MyActuators.LED1);
        return blue;
    }

    /// <summary>
    /// Blue is put into network mode before the UDP server starts on port 47012. The client is
    /// sized to blue's actuator count. Blue then plays for 60 steps driven by the client.
    /// </summary>
    static void NetAI(DIY_WheelWithArm_RobotEntity blue)
    {
        Console.WriteLine();
        Console.WriteLine("== Network AI ==");
        const int port = 47012;
        blue.bNetAI = true;
        AI_UDPServer.Start(blue, port);
        NetAIClient client = new NetAIClient(port, blue.ActuatorPara_Num);
        client.Start();
        Console.WriteLine("LoadAI in net mode: {0}, loaded {1}", blue.LoadAI("net"), blue.bAILoaded_Net);
        blue.bAICam = true;
        blue.Play();
        Run(60, blue);
        // Results of these first calls are discarded; the printed values come from calls made
        // after a 200 ms pause.
        blue.GetDebugInfo();
        blue.GetTeleport();
        Thread.Sleep(200);
        Console.WriteLine("team {0}, debug: {1}, teleport {2}", blue.GetTeamName(), blue.GetDebugInfo(), blue.GetTeleport());
        Console.WriteLine("blue at {0}, speeds {1}/{2}, connected {3}, picture from the client {4}",
            V(blue.Position), blue.MyActuators.LSpeed, blue.MyActuators.RSpeed, blue.IsConnected(), blue.FrontCamBMP == null ? "none" : blue.FrontCamBMP.Width + "x" + blue.FrontCamBMP.Height);
        // The AI is unloaded before the client stops, and bNetAI is printed afterwards to show the
        // mode after unloading.
        blue.UnLoadAI();
        client.Stop();
        Console.WriteLine("after UnLoadAI: net mode {0}", blue.bNetAI);
    }

    /// <summary>
    /// Wheels use pin pairs 1–2 and 3–4 and the LED uses pin 9. The five sensors have no range set;
    /// VisionBoard + 1 is 25.
    /// </summary>
    public static RE_Interface RealInterface()
    {
        RE_Interface ri = new RE_Interface();
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.Wheel1, Pin1 = LOGIC_PIN.pin1, Pin2 = LOGIC_PIN.pin2 });
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.Wheel2, Pin1 = LOGIC_PIN.pin3, Pin2 = LOGIC_PIN.pin4 });
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.LED1, Pin1 = LOGIC_PIN.pin9 });
        foreach (COMPONENT_ENUM c in new[] { COMPONENT_ENUM.VisionBoard + 1, COMPONENT_ENUM.GPS_X, COMPONENT_ENUM.GPS_Y, COMPONENT_ENUM.COMPASS_Y, COMPONENT_ENUM.TIME })
            ri.Components.Add(new RE_Component { Component = c, Name1 = c.ToString() });
        return ri;
    }

    /// <summary>
    /// Needs both ports; otherwise it prints a note and returns. The responder listens on the peer
    /// port as "BOT001" with four of the robot's sensors. The robot connects at 9600 baud, waits
    /// 300 ms after Start before Play, then sends speed 50/40 and LED1 on for 30 cycles of 50 ms.
    /// Finally it compares what the responder kept with what the robot reports.
    /// </summary>
    static void RealRobot(string port, string peer)
    {
        Console.WriteLine();
        Console.WriteLine("== Real robot over a serial port ==");
        if (port == null || peer == null)
        {
            Console.WriteLine("no serial link: ROBOT_PORT and ROBOT_PEER_PORT are set by 'make run'");
            return;
        }
        RobotResponder robot = new RobotResponder(peer, "BOT001", COMPONENT_ENUM.VisionBoard + 1, COMPONENT_ENUM.GPS_X, COMPONENT_ENUM.GPS_Y, COMPONENT_ENUM.COMPASS_Y);
        robot.Start();
        WheelBot_Real bot = new WheelBot_Real("Real", new ComPara(port, 9600), "BOT001", RealInterface());
        Console.WriteLine("{0}: {1} actuators, {2} sensors, wheels {3}/{4}", bot, bot.ActuatorPara_Num, bot.SensorPara_Num, bot.WheelID_1, bot.WheelID_2);
        Console.WriteLine("Connect: {0}", bot.Connect());
        bot.Start();
        Thread.Sleep(300);
        bot.Play();
        for (int i = 0; i < 30; i++)
        {
            bot.SetSpeed(50, 40);
            bot.SetLED(1, 1);
            bot.UpdateSensors();
            bot.ReSendCmd();
            Thread.Sleep(50);
        }
        // GetPlayState takes wait by reference.
        int wait = 0;
        int[] data;
        bot.GetData(out data);
        Console.WriteLine("connected {0}, communicating {1}, play state {2}, AI state {3}, robot keeps speeds {4}/{5} LED1 {6}",
            bot.bConnected, bot.bCommunicating, bot.GetPlayState(ref wait), bot.AI_MyState, robot.LeftSpeed, robot.RightSpeed, robot.LEDs[1]);
        // The values appear in RealInterface's sensor order.
        Console.WriteLine("sensors (US front, GPS X, GPS Y, compass, TIME ms): {0}", string.Join(", ", data));
        bot.Stop();
        Thread.Sleep(300);
        Console.WriteLine("after Stop: robot play state {0}; Close: {1}, connected {2}", robot.PlayState, bot.Close(), bot.bConnected);
        robot.Stop();
    }

    /// <summary>
    /// Without a file argument, writes 1024 zero bytes as music.mp3. It first shows Start on a path
    /// that does not exist, and returns early if Start fails on the real file. It then walks Play,
    /// Pause, Resume, Play, a second Start, looping Play and Stop, printing the state after each.
    /// </summary>
    static void Music(string file)
    {
        Console.WriteLine();
        Console.WriteLine("== Music player ==");
        if (file == null)
        {
            file = Path.Combine(Dir, "music.mp3");
            File.WriteAllBytes(file, new byte[1024]);
        }
        Console.WriteLine("Start on a missing file: {0}", new RE_MusicPlayer(Path.Combine(Dir, "no-such.mp3")).Start());
        RE_MusicPlayer player = new RE_MusicPlayer(file);
        player.nickname = "Theme";
        bool started = player.Start();
        Console.WriteLine("{0}: Start {1} -> {2}", player, started, player.GetPlayState());
        if (!started)
            return;
        player.Play();
        Console.WriteLine("Play -> {0}", player.GetPlayState());
        player.Pause();
        Console.WriteLine("Pause -> {0}", player.GetPlayState());
        player.Resume();
        Console.WriteLine("Resume -> {0}", player.GetPlayState());
        player.Play();
        Console.WriteLine("Play -> {0}", player.GetPlayState());
        player.Start();
        player.bLoop = true;
        player.Play();
        Console.WriteLine("Start, Play with bLoop -> {0}", player.GetPlayState());
        player.Stop();
        Console.WriteLine("Stop -> {0}", player.GetPlayState());
    }
}
