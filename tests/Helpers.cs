/*
 * Builds the fixtures the tests share: a 2016 field layout, a simulator with a wall field placed
 * at Z = 10, robots with distinct AI library names, a loop that steps the simulator and runs each
 * robot's AI, and a bounded poll. Test parallelization is off for the whole assembly, so the
 * static counter and the static message manager are used by one test at a time.
 */
using System.Linq;
using CS.Base.Doc;
using CS.Math3D;
using Stubs;
using Xunit;
using ZALVETIA.Rescue.Lib;
using ZALVETIA.Rescue.Map;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>
    /// Gives each robot made through Robot its own BAI_Name suffix; it is never reset, so names
    /// keep counting up across every test in a run.
    /// </summary>
    static int _aiCount;

    public static FieldDesigner LoadField(bool bBlindArea = true)
    {
        FieldDesigner fd = new FieldDesigner();
        FieldLayout fl = Program.Layout();
        fd.LoadField2016(ref fl, bBlindArea);
        return fd;
    }

    /// <summary>A Tet field at Z = 10 in a new simulator, as the example builds it.</summary>
    public static U3DSimulator Simulator(out FieldInfo fi)
    {
        U3DSimulator sim = new U3DSimulator();
        // Drains and discards whatever messages earlier code queued, so later checks such as the
        // single SetBotStatus message in RobotTests only see messages from the current test.
        MSG_Manager.TakeMSGs();
        fi = LoadField(false).field_info;
        // Built only for what its constructor does; the reference is not kept.
        new TreasureHuntField(TreasureHuntField.FieldType.Wall, fi, new Vector3(0, 0, 10));
        return sim;
    }

    /// <summary>A robot as the example creates it, with an AI library file of its own.</summary>
    public static DIY_WheelWithArm_RobotEntity Robot(int team, Vector4 start)
    {
        DIY_WheelWithArm_RobotEntity rob = Program.Robot(team, start, "T" + team);
        rob.BAI_Name = "BRASAREL_Test" + _aiCount++;
        return rob;
    }

    public static void Run(U3DSimulator sim, int steps, params DIY_WheelWithArm_RobotEntity[] robots)
    {
        for (int i = 0; i < steps; i++)
        {
            // The simulator steps first, and then every listed robot runs its AI with the
            // simulator time truncated to an int and its own game ID.
            sim.Step();
            foreach (DIY_WheelWithArm_RobotEntity rob in robots)
                rob.ExeAI((int)sim.SimuTime, 0, rob.MyGameID);
        }
    }

    public static U3DSimulator.Entity Entity(U3DSimulator sim, BRASAREL_Entity e)
    {
        return sim.Entities[e.EntityID];
    }

    /// <summary>
    /// Polls at most 100 times with 30 ms sleeps, about 3 s in all, and returns quietly on timeout;
    /// callers assert afterwards, so a timeout shows up as a failed assert.
    /// </summary>
    public static void WaitFor(System.Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
            System.Threading.Thread.Sleep(30);
    }

    /// <summary>
    /// The stub AI library is expected next to the test assembly.
    /// </summary>
    public static string AILibrary { get { return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "libai_stub.so"); } }
}
