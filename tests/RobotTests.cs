/*
 * Drives a red robot on the wall field at Z = 10 through its sensors, AI loading, AI execution,
 * network commands, play control, display controls, front camera, gem timing and component
 * counting. Command builds the short cc dd frame with command 4 that ProcessPackage accepts once
 * bNetAI is set. Place moves the robot in field coordinates, shifting Z by 10, and steps once so
 * the next GetData sees the new pose. Each test gets its own simulator and robot from the
 * constructor, and the exact sensor numbers depend on the field layout that Program.Layout gives.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using CS.Base.Doc;
using CS.Base.RobotDesign;
using CS.Math3D;
using CSR;
using Stubs;
using Xunit;
using ZALVETIA.Rescue.Lib;

public class RobotTests
{
    FieldInfo fi;
    readonly U3DSimulator sim;
    readonly DIY_WheelWithArm_RobotEntity red;

    public RobotTests()
    {
        sim = Helpers.Simulator(out fi);
        red = Helpers.Robot(1, fi.StartPoint_RedA);
        red.SetSpeed(0, 0);
    }

    /// <summary>An actuator command packet from a network AI: cc dd [4][values] cc dd</summary>
    public static byte[] Command(params int[] values)
    {
        // Example: Command(150, -150, 1, 0) is 2 + 4 + 16 + 2 = 24 bytes.
        return new byte[] { 0xcc, 0xdd }.Concat(BitConverter.GetBytes(4)).Concat(values.SelectMany(BitConverter.GetBytes)).Concat(new byte[] { 0xcc, 0xdd }).ToArray();
    }

    void Place(float x, float z, float heading)
    {
        // The height stays at 0.03, and the heading is a rotation about Y in degrees, as data[13]
        // reading 90 below shows.
        red.SetPose(new Vector3(x, 0.03f, z + 10), new Vector3(0, heading, 0));
        sim.Step();
    }

    [Fact]
    public void Sensors_ComeFromTheSimulator()
    {
        Place(-1.4f, -1.0f, 0);
        int[] data;
        red.GetData(out data);
        DIY_WheelWithArm_RobotEntity.Sensors s = red.MySensors;
        Assert.True(s.Ticks > 0);
        Assert.Equal(new[] { 233, 255, 38 }, new int[] { s.US_Front, s.US_Left, s.US_Right });
        // Data indices 3 to 8 hold six values for this spot; at the second spot, indices 3 to 5
        // change.
        Assert.Equal(new[] { 25, 76, 51, 25, 76, 51 }, data.Skip(3).Take(6));
        Assert.Equal(new[] { 319, 35, 0, 0, 0 }, data.Skip(9).Take(5));
        Assert.Equal(181, s.LaserData.Length);
        Assert.Equal(38, s.LaserData[0]);
        Assert.Equal(new byte[] { 0xff, 0xd8 }, s.JPG_Data.Take(2));
        Assert.Equal(sim.SimuTime, s.U3D_SimuTime);

        Place(-1.4f, -0.43f, 90);
        red.GetData(out data);
        Assert.Equal(new[] { 255, 153, 0 }, data.Skip(3).Take(3));
        // Index 13 follows the heading: 0 at the first spot and 90 here.
        Assert.Equal(90, data[13]);
        Assert.Equal(-1.32f, red.MySensors.CS1_Pos.X, 4);
        Assert.Equal(9.53f, red.MySensors.CS1_Pos.Z, 4);
        // After SetAIPoseUpdate(1), indices 9 and 10 read 2 and 1; inside a blind area, both drop
        // to 0.
        red.SetAIPoseUpdate(1);
        sim.Step();
        red.GetData(out data);
        Assert.Equal(new[] { 2, 1 }, data.Skip(9).Take(2));
        red.bInBlindArea = true;
        sim.Step();
        red.GetData(out data);
        Assert.Equal(new[] { 0, 0 }, data.Skip(9).Take(2));
    }

    [Fact]
    public void LoadAI_CopiesAndLoadsTheLibraryOrThePythonHost()
    {
        Assert.Equal("TeamName", red.GetTeamName());
        // Loading copies the library into the logs build folder under the robot's BAI_Name and
        // takes the team name from the AI.
        Assert.True(red.LoadAI(Helpers.AILibrary));
        Assert.True(File.Exists(CSF.Get(CSFolder.Logs) + "vrcc\\Build\\" + red.BAI_Name + ".dll"));
        Assert.Equal("StubAI", red.GetTeamName());
        Assert.StartsWith("team=1 game=0", red.GetDebugInfo());

        string py = Path.Combine(CSF.Get(CSFolder.Temp), "team.py");
        File.WriteAllText(py, "# AI\n");
        File.Delete(CSF.Get(CSFolder.Temp) + red.BAI_Name + ".dll");
        // A .py file loads only when a library named after BAI_Name is in the temp folder: it
        // fails with the file deleted and succeeds once the stub is copied there.
        Assert.False(red.LoadAI(py));
        File.Copy(Helpers.AILibrary, CSF.Get(CSFolder.Temp) + red.BAI_Name + ".dll", true);
        Assert.True(red.LoadAI(py));
        Assert.Equal(py, red.Get_AI_FileName());
        Assert.StartsWith("team=1", red.GetDebugInfo());

        // A failed load leaves no debug text, and UnLoadAI clears it along with AI_File.
        Assert.False(red.LoadAI(Path.Combine(CSF.Get(CSFolder.Temp), "missing.dll")));
        Assert.Equal("", red.GetDebugInfo());
        Assert.True(red.LoadAI(Helpers.AILibrary));
        red.UnLoadAI();
        Assert.Equal("", red.GetDebugInfo());
        Assert.Null(red.AI_File);
    }

    [Fact]
    public void ExeAI_RunsTheAIAndAppliesItsCommands()
    {
        DIY_WheelWithArm_RobotEntity blue = Helpers.Robot(2, fi.StartPoint_BlueA);
        red.LoadAI(Helpers.AILibrary);
        red.SetOpponentRob(blue);
        red.SetUpdateInfo_ForOppoRob(true);
        red.Start();
        red.Play();
        red.SetSuperObj(120, 80, 3);
        red.SpeedRatio = 0.5f;
        Helpers.Run(sim, 3, red, blue);
        // At SpeedRatio 0.5, the stub's wheel values of 60 (shown in the archive) end up as 30 on
        // the robot and on its simulator entity.
        Assert.Equal(new[] { 30, 30, 0 }, new int[] { red.MyActuators.LSpeed, red.MyActuators.RSpeed, red.MyActuators.LED1 });
        Assert.Equal(new[] { 30, 30 }, new int[] { Helpers.Entity(sim, red).LSpeed, Helpers.Entity(sim, red).RSpeed });
        Assert.Equal(1, red.MyState);
        Assert.StartsWith("team=1 game=1 sms=1 oppo=(0,39,235) object=(0,0,0,0) super=(120,80,3)", red.GetDebugInfo());
        Assert.Equal("StubAI", red.GetTeamName());
        Assert.Equal(0, red.GetTeleport());
        // Three runs leave five non-empty archive lines; the last one holds the wheel, LED and
        // ultrasonic values.
        string[] archive = red.Get_AI_ArchiveString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, archive.Length);
        Assert.Contains("W1:60;W2:60;LED1:0;", archive[4]);
        Assert.Contains("U1:0;U2:255;", archive[4]);
    }

    [Fact]
    public void SearchStates_FollowLedAndStops()
    {
        red.bNetAI = true;
        red.SpeedRatio = 1;
        // The fourth value of each command becomes MyState, as the 7 below shows.
        Action<int, int, int> commands = (n, speed, led) => { for (int i = 0; i < n; i++) red.ProcessPackage(Command(speed, speed, led, 7)); };
        commands(1, 0, 1);
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObjectStart, red.RobSearchState);
        // Entering FindObjectStart records the current position as the unload point, with category
        // 0 for LED 1.
        Assert.Equal(red.Position, red.RulePos_Unload.Pos);
        Assert.Equal(0, red.RulePos_Unload.ObjCat);
        Assert.Equal(7, red.MyState);
        // After 38 packets standing still with LED 1, the robot is still in FindObjectStart; the
        // 39th moves it to FindObject.
        commands(37, 0, 1);
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObjectStart, red.RobSearchState);
        commands(1, 0, 1);
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObject, red.RobSearchState);
        commands(1, 50, 0);
        // Moving with the LED off leaves FindObject unchanged.
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObject, red.RobSearchState);

        red.StartSearch();
        commands(1, 0, 2);
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.UnloadObjectStart, red.RobSearchState);
        commands(38, 0, 2);
        // StartSearch resets the state; with LED 2 it runs UnloadObjectStart and then, by the 39th
        // still packet, UnloadObject.
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.UnloadObject, red.RobSearchState);

        red.StartSearch();
        commands(1, 0, 11);
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObjectStart, red.RobSearchState);
        // LED 11 also starts FindObjectStart, but with category 1, and driving at 50 then switches
        // to Search.
        Assert.Equal(1, red.RulePos_Unload.ObjCat);
        commands(1, 50, 11);
        Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.Search, red.RobSearchState);
    }

    [Fact]
    public void SpeedsAreClampedThenScaled()
    {
        red.bNetAI = true;
        red.SpeedRatio = 0.5f;
        red.ProcessPackage(Command(150, -150, 1, 0));
        // Each speed is clamped first and then scaled: 150 becomes 50 and −150 becomes −50 at
        // ratio 0.5.
        Assert.Equal(new[] { 50, -50, 1 }, new int[] { red.MyActuators.LSpeed, red.MyActuators.RSpeed, red.MyActuators.LED1 });
        red.ProcessPackage(Command(80, -99, 1));
        // A command with only three values is not applied, so LSpeed stays at 50 instead of 40.
        Assert.Equal(50, red.MyActuators.LSpeed);
    }

    [Fact]
    public void PlayControl_StartPlayPauseStop()
    {
        red.LoadAI(Helpers.AILibrary);
        red.Start();
        Assert.Equal(PlayState.Stop, red.GetPlayState());
        Assert.StartsWith("team=1 game=0", red.GetDebugInfo());
        red.Play();
        // Play sets game ID 1, Pause sets 0, and Stop sets −1.
        Assert.Equal(new object[] { PlayState.Playing, 1 }, new object[] { red.GetPlayState(), red.MyGameID });
        red.Pause();
        Assert.Equal(new object[] { PlayState.Pause, 0 }, new object[] { red.GetPlayState(), red.MyGameID });
        red.SetSpeed(40, 40);
        red.SetLED(0, 3);
        red.Stop();
        sim.Step();
        U3DSimulator.Entity e = Helpers.Entity(sim, red);
        // After Stop and one step, the entity is braked with speeds and LED at 0, even though
        // SetSpeed and SetLED came just before.
        Assert.Equal(new object[] { PlayState.Stop, -1, true, (short)0, (short)0, (short)0 }, new object[] { red.GetPlayState(), red.MyGameID, e.Brake, e.LSpeed, e.RSpeed, e.LED1 });
        Assert.StartsWith("team=1 game=-1", red.GetDebugInfo());
        red.NewAction(4);
        // NewAction sets the game ID shown in the debug text.
        Assert.StartsWith("team=1 game=4", red.GetDebugInfo());
    }

    [Fact]
    public void DisplayControls_StayInsideTheViewAndAreSent()
    {
        DIY_WheelWithArm_RobotEntity.BotPara para = red.GetBotPara();
        para.CamPara = new RectangleF(0.65f, 0.02f, 0.3f, 0.3f);
        para.LaserPara = new RectangleF(0.01f, 0.69f, 0.4f, 0.3f);
        red.SetBotPara(para);
        // Each move is clamped so the rectangle stays inside the unit view: camera X stops at 1 −
        // 0.3 = 0.7 and laser Y at 0.7, while camera Y and laser X stop at 0.
        for (int i = 0; i < 10; i++)
        {
            red.BotCamX_Inc();
            red.BotCamY_Dec();
            red.BotLaserX_Dec();
            red.BotLaserY_Inc();
        }
        // One step up from 0 leaves camera Y at 0.01, the step size these checks imply.
        red.BotCamY_Inc();
        red.BotSetShowCam();
        red.BotSetShowLaser();
        para = red.GetBotPara();
        Assert.Equal(0.7f, para.CamPara.X, 5);
        Assert.Equal(0.01f, para.CamPara.Y, 5);
        Assert.Equal(0f, para.LaserPara.X, 5);
        Assert.Equal(0.7f, para.LaserPara.Y, 5);
        Assert.True(para.bShowFrontCam && para.bShowLaser);
        // All of the moves and show toggles above leave exactly one SetBotStatus message, whose ID
        // sits at offset 4.
        Assert.Single(MSG_Manager.TakeMSGs(), m => BitConverter.ToInt32(m, 4) == (int)MSG_ID.SetBotStatus);

        // the simulator's GetBotStatus answer is what the robot keeps
        red.BotCamX_Dec();
        // These local moves are overwritten by the simulator's reply that follows.
        red.BotLaserX_Inc();
        red.BotCamX_Inc();
        red.BotLaserX_Dec();
        red.BotCamY_Dec();
        para = red.GetBotPara();
        para.CamPara.Width = 0.5f;
        byte[] buf = new byte[64];
        int idx = 0;
        // The reply payload is a flag with four floats for the laser, then a flag with four floats
        // for the camera; the first flag sets bShowLaser.
        MSG_Manager.AddToBuffer(ref idx, buf, false);
        foreach (float f in new[] { 0.1f, 0.2f, 0.3f, 0.4f })
            MSG_Manager.AddToBuffer(ref idx, buf, f);
        MSG_Manager.AddToBuffer(ref idx, buf, true);
        foreach (float f in new[] { 0.5f, 0.6f, 0.2f, 0.1f })
            MSG_Manager.AddToBuffer(ref idx, buf, f);
        // Message layout: entity ID, message ID, payload length, then the payload.
        MSG_Manager.DispatchMSG(BitConverter.GetBytes(red.EntityID).Concat(BitConverter.GetBytes((int)MSG_ID.GetBotStatus)).Concat(BitConverter.GetBytes(idx)).Concat(buf.Take(idx)).ToArray());
        para = red.GetBotPara();
        Assert.Equal(new RectangleF(0.1f, 0.2f, 0.3f, 0.4f), para.LaserPara);
        Assert.Equal(new RectangleF(0.5f, 0.6f, 0.2f, 0.1f), para.CamPara);
        Assert.False(para.bShowLaser);
    }

    [Fact]
    public void FrontCamera_ShowsWhatTheRobotSeesAndFeedsTheAI()
    {
        red.LoadAI(Helpers.AILibrary);
        Place(-1.4f, -0.75f, 0);
        red.bAICam = true;
        red.bShowFrontCam = true;
        red.Initialize();
        red.BMPDataFile = Path.Combine(CSF.Get(CSFolder.Temp), "front.dat");
        red.bSaveBMPData = true;
        red.MotionBMPDataFile = Path.Combine(CSF.Get(CSFolder.Temp), "motion.dat");
        red.StartSaveMotionBMPData();
        Helpers.Run(sim, 4, red);
        Assert.False(red.IsMotionBMPDataStopped());
        red.StopSaveMotionBMPData();
        Helpers.Run(sim, 1, red);
        // The motion recording stops only on the run after StopSaveMotionBMPData, and its file
        // holds whole frames.
        Assert.True(red.IsMotionBMPDataStopped());
        Assert.Equal(new Size(320, 240), red.FrontCamBMP.Size);
        // Below the middle the image shows the field color 255, 128, 0, while higher up it does
        // not.
        Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), red.FrontCamBMP.GetPixel(160, 200).ToArgb());
        Assert.NotEqual(Color.FromArgb(255, 128, 0).ToArgb(), red.FrontCamBMP.GetPixel(160, 50).ToArgb());
        // The red pixel count in the debug text must fit in the lower half: at most 320 × 120 =
        // 38400.
        int redPixels = int.Parse(red.GetDebugInfo().Split(new[] { "image=(" }, StringSplitOptions.None)[1].Split(',')[0]);
        Assert.InRange(redPixels, 30000, 320 * 120);
        // Saving the front image is one-shot, so the flag clears after a single frame of 320 × 240
        // × 4 = 307200 bytes.
        Assert.False(red.bSaveBMPData);
        Assert.Equal(320 * 240 * 4, new FileInfo(red.BMPDataFile).Length);
        long motion = new FileInfo(red.MotionBMPDataFile).Length;
        Assert.True(motion > 0 && motion % (320 * 240 * 4) == 0);
    }

    [Fact]
    public void Gems_HideAndShowAsTheRobotsTimeRuns()
    {
        DIY_WheelWithArm_RobotEntity blue = Helpers.Robot(2, fi.StartPoint_BlueA);
        red.LoadAI(Helpers.AILibrary);
        GemInfo g = fi.all_gem[2];
        RE_GEM gem = new RE_GEM(new Vector3(g.x, 0.02f, g.z + 10), new Vector3(0, 0, 0), g.type, "GemBlack");
        gem.SetRobots(red, blue);
        // With four-unit show and hide times, blue's clock from 0 to 29 must see the gem both
        // hidden and shown.
        gem.SetShowTime(4, 4);
        string told = "";
        int hidden = 0, shown = 0;
        for (int t = 0; t < 30; t++)
        {
            blue.SetTime(t);
            sim.Step();
            // A hidden gem is moved far off the field, beyond X = 100.
            if (gem.Position.X > 100) hidden++; else shown++;
            // Collects the object values from the debug text; the third value reads both 0 and 1
            // over the run.
            told += red.GetDebugInfo().Split(new[] { "object=(" }, StringSplitOptions.None)[1].Split(')')[0] + " ";
        }
        Assert.True(hidden > 0 && shown > 0);
        Assert.Contains("159,35,0,", told);
        Assert.Contains("159,35,1,", told);
        red.SetPose(new Vector3(g.x, 0.03f, g.z + 10.1f));
        blue.SetTime(0);
        sim.Step();
        // With red standing on the gem, it ends up either hidden or at its starting place.
        Assert.True(gem.Position.X > 100 || gem.Position == new Vector3(g.x, 0.02f, g.z + 10));

        // times so short that both durations round to zero
        RE_GEM flash = new RE_GEM(new Vector3(g.x, 0.02f, g.z + 10), new Vector3(0, 0, 0), g.type, "GemBlack");
        // This only checks that a step with zero show times runs without throwing.
        flash.SetRobots(red, blue);
        flash.SetShowTime(0, 0);
        sim.Step();
    }

    [Fact]
    public void ComponentsAreCountedByTheirRanges()
    {
        RE_Interface ri = Program.Interface();
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.PhotoTransducer });
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.VisionBoard });
        DIY_WheelWithArm_RobotEntity rob = new DIY_WheelWithArm_RobotEntity(0, new Vector3(0, 0, 0), ri, false);
        // The default interface plus a photo transducer and a vision board gives 4 actuator and 16
        // sensor parameters.
        Assert.Equal(new[] { 4, 16 }, new[] { rob.ActuatorPara_Num, rob.SensorPara_Num });
        Assert.True(rob.bComponent[(int)COMPONENT_ENUM.DEBUG_ME] && !rob.bComponent[(int)COMPONENT_ENUM.TIME]);
        // FindComponent returns the instance stored in the interface, here its first component,
        // and returns null when no component of that kind is present.
        Assert.Same(ri.Components[0], DIY_Helper.FindComponent(ri, COMPONENT_ENUM.Wheel1));
        Assert.Null(DIY_Helper.FindComponent(ri, COMPONENT_ENUM.TIME));
    }
}
