/*
 * Tests a robot's network AI path: a UDP server bound to the robot, a client stub that answers it,
 * and the robot's own cutting and parsing of the bytes that come in. Package builds the long
 * framed packets (four-byte markers around a command int and its data), and Jpeg wraps an encoded
 * image in an extra start and end marker pair. xUnit builds a new instance for each test, so each
 * test gets a fresh simulator and a blue robot standing still with bNetAI set. Each server test
 * uses its own port, and GetIDAndConnection relies on a timeout of about three seconds.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CS.Base.Doc;
using CS.Math3D;
using Stubs;
using Xunit;
using ZALVETIA.Rescue.Lib;

public class NetAITests
{
    FieldInfo fi;
    readonly U3DSimulator sim;
    readonly DIY_WheelWithArm_RobotEntity blue;

    public NetAITests()
    {
        sim = Helpers.Simulator(out fi);
        blue = Helpers.Robot(2, fi.StartPoint_BlueA);
        blue.SetSpeed(0, 0);
        blue.bNetAI = true;
    }

    /// <summary>
    /// Example: command 1 with 9 data bytes gives 4 + 4 + 9 + 4 = 21 bytes.
    /// </summary>
    static byte[] Package(int cmd, byte[] data)
    {
        return new byte[] { 0xcc, 0xdd, 0xff, 0xd8 }.Concat(BitConverter.GetBytes(cmd)).Concat(data).Concat(new byte[] { 0xcc, 0xdd, 0xff, 0xd9 }).ToArray();
    }

    /// <summary>
    /// The encoded JPEG already has its own markers, so the stream carries one extra ff d8 at the
    /// start and one extra ff d9 at the end.
    /// </summary>
    static byte[] Jpeg(int w, int h)
    {
        using (Bitmap bmp = new Bitmap(w, h))
        using (MemoryStream ms = new MemoryStream())
        {
            bmp.Save(ms, ImageFormat.Jpeg);
            return new byte[] { 0xff, 0xd8 }.Concat(ms.ToArray()).Concat(new byte[] { 0xff, 0xd9 }).ToArray();
        }
    }

    [Fact]
    public void NetworkAI_DrivesTheRobotThroughTheServer()
    {
        AI_UDPServer.Start(blue, 47101);
        NetAIClient client = new NetAIClient(47101, blue.ActuatorPara_Num);
        client.Start();
        // Loading "net" needs a live connection (see GetIDAndConnection), so this depends on the
        // client having sent its ID after Start.
        Assert.True(blue.LoadAI("net"));
        Assert.True(blue.bAILoaded_Net);
        blue.bAICam = true;
        blue.Play();
        for (int i = 0; i < 10; i++)
        {
            // Single steps with 20 ms gaps give the client time to answer each sensor packet
            // before the next one.
            Helpers.Run(sim, 1, blue);
            Thread.Sleep(20);
        }
        // Waits for the client's speed command, its 160 × 120 camera image and its team name to
        // arrive before asserting.
        Helpers.WaitFor(() => blue.MyActuators.LSpeed == 50 && blue.FrontCamBMP != null && blue.GetTeamName() == "NetStubAI");
        Assert.Equal(new[] { 50, 50 }, new int[] { blue.MyActuators.LSpeed, blue.MyActuators.RSpeed });
        Assert.Equal("NetStubAI", blue.GetTeamName());
        Assert.Equal(new Size(160, 120), blue.FrontCamBMP.Size);
        blue.GetDebugInfo();
        // The debug text comes from the client too, so it is polled until it starts with the
        // expected prefix.
        Helpers.WaitFor(() => blue.GetDebugInfo().StartsWith("tick="));
        Assert.Matches(@"^tick=\d+ front=\d+ laser=\d+ super=\(0,0\)$", blue.GetDebugInfo());
        Assert.Equal(0, blue.GetTeleport());
        Assert.True(blue.IsConnected());
        blue.UnLoadAI();
        // UnLoadAI clears both network flags.
        Assert.False(blue.bNetAI || blue.bAILoaded_Net);
        client.Stop();
    }

    [Fact]
    public void SendToBot_FramesTheRobotsDataOnlyOnceTheClientHasSpoken()
    {
        AI_UDPServer.Start(blue, 47102);
        using (UdpClient raw = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            raw.Client.ReceiveTimeout = 500;
            IPEndPoint from = null;
            blue.SetID();
            // No datagram has come from this socket yet, so SetID reaches nothing and Receive
            // times out after 500 ms with a SocketException.
            Assert.Throws<SocketException>(() => raw.Receive(ref from));

            // A single byte is enough for the server to learn where to send from now on.
            raw.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 47102));
            Thread.Sleep(100);
            blue.NewAction(3);
            // The frame is ff d8 cc dd, then the ints 0, 2 and 3, then cc dd ff d9.
            Assert.Equal(new byte[] { 0xff, 0xd8, 0xcc, 0xdd, 0, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 0xcc, 0xdd, 0xff, 0xd9 }, raw.Receive(ref from));

            blue.SetPose(new Vector3(1.0f, 0.03f, 10.5f));
            sim.Step();
            int[] before;
            blue.GetData(out before);
            blue.SetPose(new Vector3(0.5f, 0.03f, 10.5f));
            sim.Step();
            sim.Step();
            while (raw.Available > 0) raw.Receive(ref from);
            // Stale datagrams from the steps above were drained first, so the next Receive gets
            // the sensor packet this call sends.
            blue.ExeAI(9, 2, 3);
            byte[] sensors = raw.Receive(ref from);
            // Skips the four-byte marker and the command int at offset 4 and drops the four-byte
            // trailer, so a packet of n bytes holds (n − 12) / 4 ints.
            int[] ints = Enumerable.Range(0, (sensors.Length - 12) / 4).Select(i => BitConverter.ToInt32(sensors, 8 + 4 * i)).ToArray();
            Assert.Equal(2, BitConverter.ToInt32(sensors, 4));
            Assert.Equal(new[] { 1, 16 }, ints.Take(2));
            // The fifteen values after the first two match the GetData snapshot taken before the
            // second move, and the last int is 9, the first argument given to ExeAI.
            Assert.Equal(before.Take(15), ints.Skip(2).Take(15));
            Assert.Equal(9, ints.Last());

            blue.SetSuperObj(12, 34, 2);
            byte[] super = raw.Receive(ref from);
            // The super-object packet carries command 3 followed by the three arguments in order.
            Assert.Equal(new[] { 3, 12, 34, 2 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(super, 4 + 4 * i)));
        }
    }

    [Fact]
    public void ReceiveAIData_CutsPackagesAndImagesFromTheStream()
    {
        byte[] getId = Package(1, BitConverter.GetBytes(7).Concat(Encoding.ASCII.GetBytes("Team7")).ToArray());
        // Leading junk (including a lone 0xcc) and only the first 9 of 21 bytes: no name yet, so
        // partial packages must be kept until the next call.
        blue.Receive_AIData(new byte[] { 1, 2, 0xcc, 3 }.Concat(getId.Take(9)).ToArray());
        Assert.Equal("", blue.GetTeamName());
        // The remaining 12 bytes complete the package, and the name is applied.
        blue.Receive_AIData(getId.Skip(9).ToArray());
        Assert.Equal("Team7", blue.GetTeamName());

        blue.SpeedRatio = 1;
        // Two command-4 packages in one buffer; the first holds only three ints, and the final
        // speeds are 30 and 20 from the second, at SpeedRatio 1.
        blue.Receive_AIData(Package(4, new byte[12]).Concat(Package(4, new[] { 30, 20, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray())).ToArray());
        Assert.Equal(new[] { 30, 20 }, new int[] { blue.MyActuators.LSpeed, blue.MyActuators.RSpeed });

        // A command-6 payload of five bytes leaves teleport at 0; the four-byte one below sets it
        // to 2.
        blue.Receive_AIData(Package(6, new byte[] { 5, 0, 0, 0, 0 }));
        blue.Receive_AIData(Package(5, Encoding.ASCII.GetBytes("looking")));
        Assert.Equal(0, blue.GetTeleport());
        blue.Receive_AIData(Package(6, BitConverter.GetBytes(2)));
        Assert.Equal(2, blue.GetTeleport());
        Assert.Equal("looking", blue.GetDebugInfo());

        byte[] jpeg = Jpeg(64, 48);
        // The image is sent in three chunks, and FrontCamBMP stays null until the chunk with the
        // closing marker arrives.
        blue.Receive_AIData(jpeg.Take(100).ToArray());
        blue.Receive_AIData(jpeg.Skip(100).Take(200).ToArray());
        Assert.Null(blue.FrontCamBMP);
        blue.Receive_AIData(jpeg.Skip(300).ToArray());
        Assert.Equal(new Size(64, 48), blue.FrontCamBMP.Size);
    }

    [Fact]
    public void GetIDAndConnection()
    {
        // Short frame: cc dd, command int 1, an int 7, the ASCII name, then cc dd.
        byte[] getId = new byte[] { 0xcc, 0xdd, 1, 0, 0, 0, 7, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("Team7")).Concat(new byte[] { 0xcc, 0xdd }).ToArray();
        Assert.Equal("Team7", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(getId));
        // Byte 2 is the low byte of the command, so this makes it command 5, which is not a GetID
        // and gives an empty name.
        getId[2] = 5;
        Assert.Equal("", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(getId));
        getId[2] = 1;
        Assert.Equal("", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(new byte[] { 0xcc, 0xdd, 1 }));

        // A GetID package marks the robot connected; with no package for 3.1 s it counts as
        // disconnected, and "net" then fails to load until another GetID arrives.
        blue.ProcessPackage(getId);
        Assert.True(blue.IsConnected());
        Thread.Sleep(3100);
        Assert.False(blue.IsConnected());
        blue.LoadAI("net");
        Assert.False(blue.bAILoaded_Net);
        blue.ProcessPackage(getId);
        blue.LoadAI("net");
        Assert.True(blue.bAILoaded_Net);
    }
}
