// Stand-in for the real robot at the far end of its serial link (a socat pseudo-terminal):
// keeps the speeds, LEDs, play state, AI mode and game id it is sent, answers the game-state
// command with a 'p' packet and the sensor command with an 's' packet of the sensor values it
// has, computed from its speeds and time; its TIME is sent in the 'p' packet, not in 's'.
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using CS.Base.RobotDesign;

namespace Stubs
{
    public class RobotResponder
    {
        readonly SerialPort _port;
        readonly string _id;
        readonly COMPONENT_ENUM[] _sensors;
        readonly StringBuilder _received = new StringBuilder();
        public int LeftSpeed, RightSpeed, AIMode, GameID, PlayState;
        public readonly int[] LEDs = new int[10];
        char _myPacketId = '0', _lastPacketId = '0';
        double _x = 1.2, _z = 0.9, _heading;
        DateTime _lastMove = DateTime.Now, _playStart = DateTime.Now;
        Thread _reader;
        volatile bool _stopping;

        /// <param name="sensors">its sensors but TIME, in component order</param>
        public RobotResponder(string portName, string id, params COMPONENT_ENUM[] sensors)
        {
            _port = new SerialPort(portName, 9600);
            _port.Encoding = Encoding.GetEncoding(28591);
            _port.ReadTimeout = 100;
            _id = id;
            _sensors = sensors;
        }

        public void Start()
        {
            _port.Open();
            _reader = new Thread(Loop);
            _reader.IsBackground = true;
            _reader.Start();
        }

        public void Stop()
        {
            _stopping = true;
            _reader.Join();
            _port.Close();
        }

        void Loop()
        {
            byte[] buf = new byte[256];
            while (!_stopping)
            {
                int n;
                try { n = _port.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch (Exception) { return; }
                _received.Append(_port.Encoding.GetString(buf, 0, n));
                string s = _received.ToString();
                int start, end;
                while ((start = s.IndexOf("<!" + _id)) >= 0 && (end = s.IndexOf("!>", start)) >= 0)
                {
                    Command(s.Substring(start + 8, end - start - 8));
                    s = s.Substring(end + 2);
                }
                _received.Clear().Append(s);
            }
        }

        void Command(string c)
        {
            Move();
            if (c.Length == 5 && c[0] == 'V')
            {
                LeftSpeed = (c[1] - 53) * 10 + (c[2] - 53);
                RightSpeed = (c[3] - 53) * 10 + (c[4] - 53);
            }
            else if (c.Length == 3 && c[0] == 'L' && c[1] >= '0' && c[1] <= '9')
                LEDs[c[1] - '0'] = c[2] - '0';
            else if (c.Length == 5 && c[0] == 'P')
            {
                if (c[1] != _lastPacketId)
                {
                    _lastPacketId = c[1];
                    AIMode = c[2] - 48;
                    GameID = c[3] - 48;
                    if (PlayState != 2 && c[4] - 48 == 2)
                        _playStart = DateTime.Now;
                    PlayState = c[4] - 48;
                    _myPacketId = _myPacketId >= 'z' ? '0' : (char)(_myPacketId + 1);
                }
                int time = PlayState == 2 ? (int)((DateTime.Now - _playStart).TotalMilliseconds / 100) : 0;
                int myState = PlayState == 2 ? 1 + LEDs[1] : 0;
                Reply("p" + _myPacketId + (char)(48 + AIMode) + (char)(48 + GameID) + (char)(48 + PlayState)
                    + Number(myState) + "0" + _lastPacketId + Number(time));
            }
            else if (c == "S")
            {
                StringBuilder sb = new StringBuilder("s" + (char)(48 + _sensors.Length));
                foreach (COMPONENT_ENUM comp in _sensors)
                    sb.Append(Number(Value(comp)));
                Reply(sb.ToString());
            }
        }

        static string Number(int val)
        {
            val = Math.Max(0, Math.Min(4095, val));
            return "" + (char)(val / 64 + 48) + (char)(val % 64 + 48);
        }

        void Reply(string packet)
        {
            try { _port.Write("<!" + _id + packet + "!>"); }
            catch (Exception) { }
        }

        /// <summary>Drives at its wheel speeds (100 = 0.3 m/s) inside a 2.4 x 1.8 m field.</summary>
        void Move()
        {
            double dt = (DateTime.Now - _lastMove).TotalSeconds;
            _lastMove = DateTime.Now;
            if (PlayState != 2)
                return;
            _heading += (RightSpeed - LeftSpeed) * 0.003 / 0.15 * dt;
            double v = (LeftSpeed + RightSpeed) / 2.0 * 0.003 * dt;
            _x = Math.Max(0, Math.Min(2.4, _x + Math.Sin(_heading) * v));
            _z = Math.Max(0, Math.Min(1.8, _z + Math.Cos(_heading) * v));
        }

        int Value(COMPONENT_ENUM comp)
        {
            switch (comp)
            {
                case COMPONENT_ENUM.GPS_X: return (int)(_x * 100);
                case COMPONENT_ENUM.GPS_Y: return (int)(_z * 100);
                case COMPONENT_ENUM.COMPASS_Y: return (int)((_heading * 180 / Math.PI % 360 + 360) % 360);
                case COMPONENT_ENUM.ELAPSED: return (int)(DateTime.Now - _playStart).TotalSeconds;
                case COMPONENT_ENUM.VisionBoard + 1: // ultrasonic front: to the wall ahead, in cm
                    double dx = Math.Sin(_heading), dz = Math.Cos(_heading);
                    double tx = dx > 1e-6 ? (2.4 - _x) / dx : dx < -1e-6 ? -_x / dx : 99;
                    double tz = dz > 1e-6 ? (1.8 - _z) / dz : dz < -1e-6 ? -_z / dz : 99;
                    return (int)(Math.Min(tx, tz) * 100);
                default: return 0;
            }
        }
    }
}
