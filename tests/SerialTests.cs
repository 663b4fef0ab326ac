/*
 * Drives WheelBot_Real over a serial link and checks both ends. The bot writes to ROBOT_PORT,
 * while a RobotResponder stub or a raw SerialPort on ROBOT_PEER_PORT reads and answers on the peer
 * side. xUnit builds a fresh instance for each test, so each test gets a new bot, and Dispose
 * closes that bot's port and the responder if the test started one. Tests with live traffic poll
 * or sleep between ReSendCmd and UpdateSensors calls, because replies arrive asynchronously. The
 * construction and packet tests exchange no traffic.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CS.Base.RobotDesign;
using CS.Device;
using Stubs;
using Xunit;
using ZALVETIA.Rescue.Lib;

/// <summary>Runs on the socat pseudo-terminals that 'make test' links: ROBOT_PORT and ROBOT_PEER_PORT.</summary>
public class SerialTests : IDisposable
{
    static readonly string Port = Environment.GetEnvironmentVariable("ROBOT_PORT");
    static readonly string Peer = Environment.GetEnvironmentVariable("ROBOT_PEER_PORT");
    /// <summary>
    /// Built with the ROBOT_PORT name at 9600 baud but not opened here; tests that need traffic
    /// call Connect themselves.
    /// </summary>
    readonly WheelBot_Real bot = new WheelBot_Real("Real", new ComPara(Port, 9600), "BOT001", Program.RealInterface());
    RobotResponder robot;

    void StartRobot()
    {
        // The responder listens on the peer end under BOT001, the same ID as the bot field, so
        // commands from that bot reach it.
        robot = new RobotResponder(Peer, "BOT001", COMPONENT_ENUM.VisionBoard + 1, COMPONENT_ENUM.GPS_X, COMPONENT_ENUM.GPS_Y, COMPONENT_ENUM.COMPASS_Y);
        robot.Start();
    }

    public void Dispose()
    {
        bot.Close();
        if (robot != null) robot.Stop();
    }

    /// <summary>
    /// Packs v into two characters, v / 64 then v % 64, each offset by the character '0'; Num(70)
    /// gives '1' then '6', and Num(15) gives '0' then '?'.
    /// </summary>
    static string Num(int v) { return "" + (char)(v / 64 + 48) + (char)(v % 64 + 48); }

    [Fact]
    public void Construction_CountsComponentsAndFindsWheels()
    {
        // The bot built from Program.RealInterface reports 3 actuators, 5 sensors and wheels at
        // IDs 0 and 1.
        Assert.Equal(new[] { 3, 5, 0, 1 }, new[] { bot.ActuatorPara_Num, bot.SensorPara_Num, bot.WheelID_1, bot.WheelID_2 });
        Assert.False(bot.bLogoMotor);
        Assert.Equal("GPS_X", bot.CompName[(int)COMPONENT_ENUM.GPS_X]);
        Assert.True(bot.bComponent[(int)COMPONENT_ENUM.TIME] && !bot.bComponent[(int)COMPONENT_ENUM.Wheel3]);

        RE_Interface ri = new RE_Interface();
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.Wheel1, Pin1 = LOGIC_PIN.pin13 });
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.Wheel2, Pin1 = LOGIC_PIN.pin16 });
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.Wheel3, Pin1 = LOGIC_PIN.pin5 });
        // Wheel4 is the only entry with a second pin and a Max/Min range; its 90 and -90 are read
        // back from CompMax[9] and CompMin[9] below.
        ri.Components.Add(new RE_Component { Component = COMPONENT_ENUM.Wheel4, Pin1 = LOGIC_PIN.pin7, Pin2 = LOGIC_PIN.pin8, Max = 90, Min = -90 });
        WheelBot_Real logo = new WheelBot_Real("Logo", null, "BOT002", ri);
        Assert.Equal(new[] { 0, 3, 4, 3 }, new[] { logo.WheelID_1, logo.WheelID_2, logo.WheelID_3, logo.WheelID_4 });
        Assert.True(logo.bLogoMotor);
        Assert.Equal(new[] { 4, 0, 90, -90 }, new[] { logo.ActuatorPara_Num, logo.SensorPara_Num, logo.CompMax[9], logo.CompMin[9] });
        Assert.Equal("Logo", logo.ToString());
    }

    [Fact]
    public void ConnectAndClose_ShareThePortBetweenRobots()
    {
        StartRobot();
        Assert.True(bot.Connect());
        WheelBot_Real second = new WheelBot_Real();
        // A second robot joins the same port under another ID; after it closes, the first bot can
        // still send, as the SetLED check shows.
        Assert.True(second.Connect(new ComPara(Port, 9600), "BOT009"));
        string id;
        ComPara port;
        second.GetPortInfo(out id, out port);
        Assert.Equal(new[] { "BOT009", Port }, new[] { id, port.PortName });
        Assert.Equal("BOT009", second.GetID());
        // Close returns 0 the first time and -1 once already closed.
        Assert.Equal(0, second.Close());
        Assert.False(second.bConnected);
        Assert.Equal(-1, second.Close());
        bot.SetLED(2, 1);
        Helpers.WaitFor(() => robot.LEDs[2] == 1);
        Assert.Equal(1, robot.LEDs[2]);
        Assert.Equal(0, bot.Close());
        // Connect reports false rather than throwing when the port does not exist.
        Assert.False(new WheelBot_Real().Connect(new ComPara("/dev/no-such-port", 9600), "BOT003"));
    }

    [Fact]
    public void Commands_ReachTheRobotAndItAnswers()
    {
        StartRobot();
        bot.Connect();
        bot.SetSpeed(50, -25);
        bot.SetLED(1, 1);
        // Start puts the responder into Pause; Play then moves it on and carries GameID and the AI
        // mode with it.
        bot.Start();
        Helpers.WaitFor(() => robot.PlayState == (int)PlayState.Pause);
        bot.GameID = 2;
        bot.Play();
        // Twelve rounds about 60 ms apart let requests and replies cross the link before both
        // sides' state is compared.
        for (int i = 0; i < 12; i++)
        {
            bot.UpdateSensors();
            bot.ReSendCmd();
            Thread.Sleep(60);
        }
        Assert.Equal(new[] { 50, -25, 1, 2, 2, 1 }, new[] { robot.LeftSpeed, robot.RightSpeed, robot.LEDs[1], robot.PlayState, robot.GameID, robot.AIMode });
        int wait = 0;
        Assert.Equal(PlayState.Playing, bot.GetPlayState(ref wait));
        Assert.True(bot.bCommunicating);
        Assert.Equal(2, bot.AI_MyState);
        int[] data;
        Assert.True(bot.GetData(out data));
        Assert.Equal(5, data.Length);
        // The responder's sensor values are checked by range, not by exact value: the second lies
        // in 1 to 240, and the last is a multiple of 100 between 100 and 2000.
        Assert.InRange(data[1], 1, 240);
        Assert.InRange(data[4], 100, 2000);
        Assert.Equal(0, data[4] % 100);

        bot.Pause();
        Helpers.WaitFor(() => robot.PlayState == (int)PlayState.Pause);
        bot.Stop();
        Helpers.WaitFor(() => robot.PlayState == (int)PlayState.Stop);
        Assert.Equal((int)PlayState.Stop, robot.PlayState);
        // With the responder stopped, nine resends over about a second get no answer, so
        // bCommunicating must drop to false.
        robot.Stop();
        for (int i = 0; i < 9; i++)
        {
            bot.ReSendCmd();
            Thread.Sleep(110);
        }
        Assert.False(bot.bCommunicating);
    }

    [Fact]
    public void GameState_IsSentElevenTimesThenQuiet()
    {
        // Code page 28591 is Latin-1, so each byte read becomes one character and the NUL padding
        // survives into the string; the 200 ms read timeout ends the read loop below.
        using (SerialPort peer = new SerialPort(Peer, 9600) { ReadTimeout = 200, Encoding = Encoding.GetEncoding(28591) })
        {
            peer.Open();
            // Drops bytes left on the peer so only this test's frames are counted.
            peer.DiscardInBuffer();
            bot.Connect();
            bot.AI_Mode = 2;
            bot.Play();
            // Sixteen resends about 110 ms apart, of which only eleven may put the game-state
            // frame on the wire.
            for (int i = 0; i < 16; i++)
            {
                bot.ReSendCmd();
                Thread.Sleep(110);
            }
            byte[] buf = new byte[4096];
            int n = 0;
            try { while (true) n += peer.Read(buf, n, buf.Length - n); }
            catch (TimeoutException) { }
            string sent = Encoding.GetEncoding(28591).GetString(buf, 0, n);
            Assert.Equal(11, Regex.Matches(sent, "<!BOT001P1202!>\0\0").Count);
            // Each frame is 17 characters, two of them NUL, so a total of 17 * 11 proves nothing
            // else was written.
            Assert.Equal(17 * 11, sent.Length);
        }
    }

    [Fact]
    public void Close_WhileAHandlerRepliesOrClosesItsRobot()
    {
        ComPara para = new ComPara(Port, 9600);
        using (SerialPort peer = new SerialPort(Peer, 9600) { Encoding = Encoding.GetEncoding(28591) })
        {
            peer.Open();
            // -2 marks that the handler has not run yet, distinct from the 0 and -1 that Close
            // returns.
            int closed = -2;
            // The handler closes its own robot from inside the receive callback; that call must
            // return 0 rather than hang.
            Assert.True(CsDevManager.Open(para, "BOT008", p => closed = CsDevManager.Close(para, "BOT008")));
            peer.Write("<!BOT008x!>");
            Helpers.WaitFor(() => closed != -2);
            Assert.Equal(0, closed);

            ManualResetEventSlim inHandler = new ManualResetEventSlim();
            // This handler holds the callback for 200 ms and then sends, so the Close below runs
            // while a handler is still busy on the port.
            Assert.True(CsDevManager.Open(para, "BOT007", p => { inHandler.Set(); Thread.Sleep(200); CsDevManager.Send(para, "<!BOT007A!>".ToCharArray()); }));
            peer.Write("<!BOT007x!>");
            Assert.True(inHandler.Wait(3000));
            // Close runs on a background thread so that, if it never returns, Join fails after 3 s
            // instead of leaving the process hanging.
            Thread close = new Thread(() => CsDevManager.Close(para, "BOT007")) { IsBackground = true };
            close.Start();
            Assert.True(close.Join(3000));
        }
    }

    [Fact]
    public void Packets_SetStateAndSensors()
    {
        // Num(70) reads back as AI_MyState 70 and the '4' as the teleport value; the receive
        // counter ends at 2 and the send counter at 1.
        bot.MyParsePacket(("p12" + "03" + Num(70) + "4" + "x" + Num(15)).ToCharArray());
        Assert.Equal(new[] { 2, 70, 4, 1, 1 }, new[] { bot.AI_Mode, bot.AI_MyState, bot.GetTeleport(), bot.AI_RecvPactet_Num - 1, bot.AI_SendPactet_Num });
        int wait = 0;
        // While waiting, each GetPlayState call adds one to wait: it becomes 1 here, 2 after the
        // next call, and 3 after the call following the second packet.
        Assert.Equal(PlayState.Wating, bot.GetPlayState(ref wait));
        bot.GetPlayState(ref wait);
        Assert.Equal(2, wait);
        bot.MyParsePacket(("p10" + "01" + Num(70) + "0" + "x").ToCharArray());
        Assert.Equal(PlayState.Wating, bot.GetPlayState(ref wait));
        Assert.Equal(3, wait);
        bot.MyParsePacket("p2".ToCharArray());
        Assert.Equal(2, bot.AI_Mode);

        // Only this first s4 packet lands; the s3 and s4 packets after it carry three values each
        // and leave data unchanged. The fifth value, 1500, comes from none of these packets.
        bot.MyParsePacket(("s4" + Num(33) + Num(120) + Num(95) + Num(270)).ToCharArray());
        bot.MyParsePacket(("s3" + Num(1) + Num(1) + Num(1)).ToCharArray());
        bot.MyParsePacket(("s4" + Num(1) + Num(1) + Num(1)).ToCharArray());
        int[] data;
        bot.GetData(out data);
        Assert.Equal(new[] { 33, 120, 95, 270, 1500 }, data);
        // Once the state reaches Playing, GetPlayState resets wait to 0.
        bot.MyParsePacket(("p22" + "02" + Num(70) + "0" + "x").ToCharArray());
        Assert.Equal(PlayState.Playing, bot.GetPlayState(ref wait));
        Assert.Equal(0, wait);
    }
}
