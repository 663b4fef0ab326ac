// Stand-in for the Unity3D simulator: keeps every entity the library creates, the field's boxes
// and the cameras; each Step moves each robot by its last SetCommand wheel speeds and answers
// in the library's own frame. No rendering, no physics beyond that.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CS.Base.Doc;
using CS.Math3D;

namespace Stubs
{
    public class U3DSimulator
    {
        public const float StepSeconds = 0.05f;
        const float MetresPerSpeedUnit = 0.003f;   // per second, speed 100 -> 0.3 m/s
        const float WheelBase = 0.15f;

        public class Entity
        {
            public int ID;
            public bool Active;
            public Vector3 Position;
            public Vector4 QRot;
            public string Mesh;
            public string AssetBundle;
            public int BoxCount;
            public Vector3 LookAt;
            public bool IsRobot;
            public short LSpeed, RSpeed, LED1, LED2;
            public bool Brake;
        }

        public struct Box
        {
            public Vector3 Position, Dimension;
            public Vector4 Color;
        }

        public readonly Dictionary<int, Entity> Entities = new Dictionary<int, Entity>();
        public readonly List<Box> FieldBoxes = new List<Box>();
        public int Ticks;
        public float SimuTime;
        readonly Stopwatch _realTime = Stopwatch.StartNew();

        static Vector3 FromU3D(Vector3 v) { return new Vector3(-v.X / 10.0f, v.Y / 10.0f, v.Z / 10.0f); }
        static Vector4 FromU3D(Vector4 q) { return new Vector4(q.X, -q.Y, -q.Z, q.W); }

        public void Step()
        {
            foreach (byte[] msg in MSG_Manager.TakeMSGs())
                Handle(msg);
            Ticks++;
            SimuTime += StepSeconds;
            foreach (Entity e in new List<Entity>(Entities.Values))
            {
                if (!e.IsRobot)
                    continue;
                Move(e);
                byte[] buf = new byte[1024];
                int idx = 0;
                MSG_Manager.AddToBuffer(ref idx, buf, e.Active);
                MSG_Manager.AddToBuffer(ref idx, buf, e.Position);
                MSG_Manager.AddToBuffer(ref idx, buf, e.QRot);
                Answer(e.ID, (int)MSGCMD.UpdateEntityState, buf, idx);
                idx = Sensors(e, buf);
                Answer(e.ID, (int)MSG_ID.MSG_Sensors, buf, idx);
                byte[] jpg = FrontCamera(e);
                Answer(e.ID, (int)MSG_ID.MSG_JPG, jpg, jpg.Length);
            }
        }

        void Answer(int id, int cmd, byte[] param, int len)
        {
            byte[] msg = new byte[len + 12];
            int idx = 0;
            MSG_Manager.AddToBuffer(ref idx, msg, id);
            MSG_Manager.AddToBuffer(ref idx, msg, cmd);
            MSG_Manager.AddToBuffer(ref idx, msg, len);
            Array.Copy(param, 0, msg, 12, len);
            MSG_Manager.DispatchMSG(msg);
        }

        Entity Get(int id)
        {
            Entity e;
            if (!Entities.TryGetValue(id, out e))
                Entities[id] = e = new Entity { ID = id };
            return e;
        }

        void Handle(byte[] msg)
        {
            int id = BitConverter.ToInt32(msg, 0), cmd = BitConverter.ToInt32(msg, 4), idx = 12;
            Entity e;
            switch (cmd)
            {
                case (int)MSGCMD.CreateEntity:
                case (int)MSGCMD.CreateArguField:
                    e = Get(id);
                    e.Active = MSG_Manager.ReadBool(msg, ref idx);
                    e.Position = FromU3D(MSG_Manager.ReadVector3D(msg, ref idx));
                    e.QRot = FromU3D(MSG_Manager.ReadVector4D(msg, ref idx));
                    e.Mesh = MSG_Manager.ReadString(msg, ref idx);
                    e.AssetBundle = MSG_Manager.ReadString(msg, ref idx);
                    if (cmd == (int)MSGCMD.CreateArguField)
                    {
                        e.BoxCount = MSG_Manager.ReadInt(msg, ref idx);
                        for (int i = 0; i < e.BoxCount; i++)
                        {
                            Vector3 local = FromU3D(MSG_Manager.ReadVector3D(msg, ref idx));
                            FieldBoxes.Add(new Box
                            {
                                Position = new Vector3(e.Position.X + local.X, e.Position.Y + local.Y, e.Position.Z + local.Z),
                                Dimension = MSG_Manager.ReadVector3D(msg, ref idx),
                                Color = MSG_Manager.ReadVector4D(msg, ref idx)
                            });
                        }
                    }
                    break;
                case (int)MSGCMD.SetEntityState:
                    if (!Entities.TryGetValue(id, out e))
                        break;
                    e.Active = MSG_Manager.ReadBool(msg, ref idx);
                    e.Position = FromU3D(MSG_Manager.ReadVector3D(msg, ref idx));
                    e.QRot = FromU3D(MSG_Manager.ReadVector4D(msg, ref idx));
                    break;
                case (int)MSGCMD.CameraSetView:
                    e = Get(id);
                    e.Position = FromU3D(MSG_Manager.ReadVector3D(msg, ref idx));
                    e.LookAt = FromU3D(MSG_Manager.ReadVector3D(msg, ref idx));
                    byte[] look = new byte[12];
                    int n = 0;
                    MSG_Manager.AddToBuffer(ref n, look, e.LookAt);
                    Answer(id, (int)MSGCMD.CameraUpdate, look, n);
                    break;
                case (int)MSG_ID.SetCommand:
                    if (!Entities.TryGetValue(id, out e))
                        break;
                    e.IsRobot = true;
                    e.LSpeed = MSG_Manager.ReadShort(msg, ref idx);
                    e.RSpeed = MSG_Manager.ReadShort(msg, ref idx);
                    e.LED1 = MSG_Manager.ReadShort(msg, ref idx);
                    e.LED2 = MSG_Manager.ReadShort(msg, ref idx);
                    MSG_Manager.ReadInt(msg, ref idx);
                    e.Brake = MSG_Manager.ReadBool(msg, ref idx);
                    break;
                case (int)MSG_ID.SetBotStatus:
                    byte[] status = new byte[msg.Length - 12];
                    Array.Copy(msg, 12, status, 0, status.Length);
                    Answer(id, (int)MSG_ID.GetBotStatus, status, status.Length);
                    break;
            }
        }

        static float Heading(Entity e) { return (float)(CMath.QuaternionToEuler(e.QRot).Y * Math.PI / 180); }

        static Vector3 Ahead(Entity e, float forward, float left)
        {
            double h = Heading(e);
            return new Vector3((float)(e.Position.X + Math.Sin(h) * forward + Math.Cos(h) * left), e.Position.Y,
                (float)(e.Position.Z + Math.Cos(h) * forward - Math.Sin(h) * left));
        }

        void Move(Entity e)
        {
            if (e.Brake || (e.LSpeed == 0 && e.RSpeed == 0))
                return;
            float v = (e.LSpeed + e.RSpeed) / 2.0f * MetresPerSpeedUnit * StepSeconds;
            float turn = (e.RSpeed - e.LSpeed) * MetresPerSpeedUnit / WheelBase * StepSeconds;
            Vector3 euler = CMath.QuaternionToEuler(e.QRot);
            euler.Y += (float)(turn * 180 / Math.PI);
            e.QRot = CMath.EulerToQuaternion(euler);
            Vector3 next = Ahead(e, v, 0);
            if (Distance(next, Heading(e), 0) > 0)
                e.Position = next;
        }

        /// <summary>The field box on top at a point (walls and obstacles are tall boxes).</summary>
        Box? BoxAt(Vector3 p)
        {
            Box? top = null;
            foreach (Box b in FieldBoxes)
            {
                if (Math.Abs(p.X - b.Position.X) > b.Dimension.X / 2 || Math.Abs(p.Z - b.Position.Z) > b.Dimension.Z / 2)
                    continue;
                if (top == null || b.Position.Y + b.Dimension.Y / 2 >= top.Value.Position.Y + top.Value.Dimension.Y / 2)
                    top = b;
            }
            return top;
        }

        static byte Channel(float c) { return (byte)Math.Max(0, Math.Min(255, c * 255)); }

        Color ColorAt(Vector3 p)
        {
            Box? b = BoxAt(p);
            return b == null ? Color.Black : Color.FromArgb(Channel(b.Value.Color.X), Channel(b.Value.Color.Y), Channel(b.Value.Color.Z));
        }

        /// <summary>Distance in cm from p along a heading (+90 degrees: to the left) to the nearest wall or obstacle, at most 255.</summary>
        short Distance(Vector3 p, double heading, double angle)
        {
            double dx = Math.Sin(heading + angle), dz = Math.Cos(heading + angle), best = 2.55;
            foreach (Box b in FieldBoxes)
            {
                if (b.Dimension.Y < 0.05f)
                    continue;
                double t0 = 0, t1 = best;
                if (!Slab(p.X, dx, b.Position.X, b.Dimension.X, ref t0, ref t1) || !Slab(p.Z, dz, b.Position.Z, b.Dimension.Z, ref t0, ref t1))
                    continue;
                best = t0;
            }
            return (short)Math.Round(best * 100);
        }

        static bool Slab(double o, double d, double c, double size, ref double t0, ref double t1)
        {
            double lo = c - size / 2 - o, hi = c + size / 2 - o;
            if (Math.Abs(d) < 1e-9)
                return lo <= 0 && hi >= 0;
            double a = lo / d, b = hi / d;
            t0 = Math.Max(t0, Math.Min(a, b));
            t1 = Math.Min(t1, Math.Max(a, b));
            return t0 <= t1;
        }

        int Sensors(Entity e, byte[] buf)
        {
            int idx = 0;
            double h = Heading(e);
            Vector3 left = Ahead(e, 0.08f, 0.04f), right = Ahead(e, 0.08f, -0.04f);
            MSG_Manager.AddToBuffer(ref idx, buf, Ticks);
            idx += 6;
            foreach (Color c in new Color[] { ColorAt(left), ColorAt(right) })
            {
                buf[idx++] = c.R;
                buf[idx++] = c.G;
                buf[idx++] = c.B;
            }
            idx += 6;
            MSG_Manager.AddToBuffer(ref idx, buf, Distance(e.Position, h, 0));
            MSG_Manager.AddToBuffer(ref idx, buf, Distance(e.Position, h, Math.PI / 2));
            MSG_Manager.AddToBuffer(ref idx, buf, Distance(e.Position, h, -Math.PI / 2));
            foreach (short s in new short[] { e.LSpeed, e.RSpeed, e.LED1, e.LED2 })
                MSG_Manager.AddToBuffer(ref idx, buf, s);
            MSG_Manager.AddToBuffer(ref idx, buf, SimuTime);
            MSG_Manager.AddToBuffer(ref idx, buf, (float)_realTime.Elapsed.TotalSeconds);
            MSG_Manager.AddToBuffer(ref idx, buf, left);
            MSG_Manager.AddToBuffer(ref idx, buf, right);
            MSG_Manager.AddToBuffer(ref idx, buf, 181);
            for (int i = 0; i < 181; i++)
                buf[idx++] = (byte)Math.Min(255, (int)Distance(e.Position, h, (i - 90) * Math.PI / 180));
            return idx;
        }

        /// <summary>A 320x240 picture: the floor 0.3 m ahead in the lower half, grey above.</summary>
        byte[] FrontCamera(Entity e)
        {
            using (Bitmap bmp = new Bitmap(320, 240))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.Gray);
                using (SolidBrush floor = new SolidBrush(ColorAt(Ahead(e, 0.3f, 0))))
                    g.FillRectangle(floor, 0, 120, 320, 120);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }
}
