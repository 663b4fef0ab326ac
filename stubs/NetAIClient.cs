// Stand-in for a network AI client program: talks UDP on loopback to the library's AI_UDPServer.
// Answers SetID with its GetID packet, each sensor packet with the actuator command it computes
// from those sensors, the GetDebugInfo and GetTeleport requests with their packets, and a camera
// frame with a JPEG of its own. It does not answer the bare GetActuatorCommand request.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class NetAIClient
    {
        public string TeamName = "NetStubAI";
        readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly IPEndPoint _server;
        readonly int _actuators;
        int _gameId, _tick, _front = 255, _nearest = 255, _superX, _superY;

        /// <param name="actuators">how many actuator values the robot takes</param>
        public NetAIClient(int serverPort, int actuators)
        {
            _server = new IPEndPoint(IPAddress.Loopback, serverPort);
            _actuators = actuators;
        }

        /// <summary>Announces itself with its GetID packet, then answers on a background thread.</summary>
        public void Start()
        {
            SendGetID();
            Thread t = new Thread(Loop);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() { _udp.Close(); }

        void Loop()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] d;
                try { d = _udp.Receive(ref from); }
                catch (Exception) { return; }
                if (d.Length >= 12 && d[2] == 0xcc && d[3] == 0xdd)
                    Command(BitConverter.ToInt32(d, 4), d, (d.Length - 12) / 4);
                else if (d.Length > 4 && d[2] == 0xff && d[3] == 0xd8)
                    SendRaw(OwnPicture(d));
            }
        }

        static int Int(byte[] d, int i) { return BitConverter.ToInt32(d, 8 + 4 * i); }

        void Command(int cmd, byte[] d, int n)
        {
            switch (cmd)
            {
                case 0: // SetID: team, game id
                    _gameId = Int(d, 1);
                    SendGetID();
                    break;
                case 2: // SetSensorData: tick, count, sensors (ultrasonic front, left, right first)
                    _tick = Int(d, 0);
                    int count = Int(d, 1);
                    _front = count > 0 ? Int(d, 2) : 255;
                    int left = count > 1 ? Int(d, 3) : 255, right = count > 2 ? Int(d, 4) : 255;
                    int[] cmdOut = new int[_actuators];
                    int ls = _front < 25 ? (left > right ? -40 : 40) : 50, rs = _front < 25 ? -ls : 50;
                    int[] values = { ls, rs, 0, 1 };
                    for (int i = 0; i < _actuators && i < values.Length; i++)
                        cmdOut[i] = values[i];
                    Send(4, Ints(cmdOut));
                    break;
                case 3: // SetSuperObj
                    _superX = Int(d, 0);
                    _superY = Int(d, 1);
                    break;
                case 5: // GetDebugInfo
                    Send(5, Encoding.ASCII.GetBytes("tick=" + _tick + " front=" + _front + " laser=" + _nearest + " super=(" + _superX + "," + _superY + ")"));
                    break;
                case 6: // GetTeleport
                    Send(6, BitConverter.GetBytes(_front < 8 ? 1 : 0));
                    break;
                case 7: // SetLaserData
                    _nearest = 255;
                    for (int i = 1; i < n; i++)
                        _nearest = Math.Min(_nearest, Int(d, i));
                    break;
            }
        }

        static byte[] Ints(int[] values)
        {
            byte[] b = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(b, 4 * i);
            return b;
        }

        void SendGetID()
        {
            byte[] name = Encoding.ASCII.GetBytes(TeamName);
            byte[] data = new byte[4 + name.Length];
            BitConverter.GetBytes(_gameId).CopyTo(data, 0);
            name.CopyTo(data, 4);
            Send(1, data);
        }

        /// <summary>cc dd ff d8 [int32 cmd][data] cc dd ff d9</summary>
        void Send(int cmd, byte[] data)
        {
            byte[] buf = new byte[data.Length + 12];
            buf[0] = 0xcc; buf[1] = 0xdd; buf[2] = 0xff; buf[3] = 0xd8;
            BitConverter.GetBytes(cmd).CopyTo(buf, 4);
            data.CopyTo(buf, 8);
            buf[buf.Length - 4] = 0xcc; buf[buf.Length - 3] = 0xdd; buf[buf.Length - 2] = 0xff; buf[buf.Length - 1] = 0xd9;
            SendRaw(buf);
        }

        void SendRaw(byte[] buf)
        {
            try { _udp.Send(buf, buf.Length, _server); }
            catch (Exception) { }
        }

        /// <summary>ff d8 + a 160x120 JPEG in the mean colour of the frame it got + ff d9</summary>
        static byte[] OwnPicture(byte[] frame)
        {
            try
            {
                using (MemoryStream src = new MemoryStream(frame, 2, frame.Length - 4))
                using (Bitmap got = new Bitmap(src))
                using (Bitmap small = new Bitmap(got, 1, 1))
                using (Bitmap own = new Bitmap(160, 120))
                using (Graphics g = Graphics.FromImage(own))
                using (MemoryStream ms = new MemoryStream())
                {
                    g.Clear(small.GetPixel(0, 0));
                    ms.WriteByte(0xff);
                    ms.WriteByte(0xd8);
                    own.Save(ms, ImageFormat.Jpeg);
                    ms.WriteByte(0xff);
                    ms.WriteByte(0xd9);
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return new byte[0];
            }
        }
    }
}
