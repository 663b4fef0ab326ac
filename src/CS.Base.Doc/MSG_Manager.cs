/*
 * Message queue between entities and the simulator. Callers encode parameters into a byte array
 * with AddToBuffer, and AddMSG wraps that array in a 12-byte header and queues it. TakeMSGs drains
 * the whole queue in one call. Messages coming the other way go through DispatchMSG to every
 * registered handler, which decodes them with the Read methods. One lock guards both the queue and
 * the handler list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CS.Math3D;

namespace CS.Base.Doc
{
    /// <summary>
    /// 实体与仿真器之间的命令
    /// </summary>
    public enum MSGCMD
    {
        CreateEntity = 1,
        SetEntityState = 2,
        UpdateEntityState = 3,
        CameraSetView = 4,
        CameraUpdate = 5,
        CreateArguField = 6
    }

    /// <summary>
    /// 机器人与仿真器之间的命令
    /// </summary>
    public enum MSG_ID
    {
        SetCommand = 101,
        SetBotStatus = 102,
        GetBotStatus = 103,
        MSG_Sensors = 104,
        MSG_JPG = 105
    }

    /// <summary>
    /// 消息: [int32 实体ID][int32 命令][int32 参数长度][参数], 小端
    /// </summary>
    public static class MSG_Manager
    {
        /// <summary>
        /// Handlers receive the whole message, header included.
        /// </summary>
        public delegate void ProcessMsgHandler(byte[] msg);

        static readonly object _lock = new object();
        static readonly List<byte[]> _queue = new List<byte[]>();
        static readonly List<ProcessMsgHandler> _handlers = new List<ProcessMsgHandler>();

        public static void AddMsgHandler(ProcessMsgHandler handler)
        {
            lock (_lock)
                _handlers.Add(handler);
        }

        public static void AddMSG(int entity_id, int cmd, byte[] buf, int len)
        {
            AddMSG(entity_id, cmd, buf, len, false);
        }

        /// <summary>
        /// 加入发给仿真器的消息; bReplace为真时替换队列中同一实体同一命令的消息
        /// </summary>
        public static void AddMSG(int entity_id, int cmd, byte[] buf, int len, bool bReplace)
        {
            // A message is 12 header bytes followed by the first len bytes of buf. For example,
            // entity 5, command 3 and len 8 give a 20-byte message with the parameters starting at
            // offset 12. buf must hold at least len bytes, or Array.Copy throws.
            byte[] msg = new byte[len + 12];
            int idx = 0;
            AddToBuffer(ref idx, msg, entity_id);
            AddToBuffer(ref idx, msg, cmd);
            AddToBuffer(ref idx, msg, len);
            Array.Copy(buf, 0, msg, 12, len);
            lock (_lock)
            {
                // Replacement reads the entity and command back from each queued header. Only the
                // newest message for that pair survives, and it goes to the end of the queue;
                // other messages keep their order.
                if (bReplace)
                    _queue.RemoveAll(m => BitConverter.ToInt32(m, 0) == entity_id && BitConverter.ToInt32(m, 4) == cmd);
                _queue.Add(msg);
            }
        }

        /// <summary>
        /// 仿真器取走队列中的全部消息
        /// </summary>
        public static List<byte[]> TakeMSGs()
        {
            lock (_lock)
            {
                // The queue is copied and cleared under the lock, so callers walk the list without
                // holding the lock. Anything queued later goes to the next call.
                List<byte[]> msgs = new List<byte[]>(_queue);
                _queue.Clear();
                return msgs;
            }
        }

        /// <summary>
        /// 仿真器传来的消息交给每个处理函数
        /// </summary>
        public static void DispatchMSG(byte[] msg)
        {
            ProcessMsgHandler[] handlers;
            lock (_lock)
                handlers = _handlers.ToArray();
            foreach (ProcessMsgHandler h in handlers)
                h(msg);
        }

        /// <summary>
        /// Put copies the bytes and advances idx past them; only Array.Copy checks bounds, so the
        /// caller must size buf.
        /// </summary>
        static void Put(ref int idx, byte[] buf, byte[] bytes)
        {
            Array.Copy(bytes, 0, buf, idx, bytes.Length);
            idx += bytes.Length;
        }

        public static void AddToBuffer(ref int idx, byte[] buf, bool val)
        {
            buf[idx++] = (byte)(val ? 1 : 0);
        }

        public static void AddToBuffer(ref int idx, byte[] buf, short val)
        {
            // BitConverter uses the machine's byte order, which is little-endian on common
            // hardware, matching the format stated above.
            Put(ref idx, buf, BitConverter.GetBytes(val));
        }

        public static void AddToBuffer(ref int idx, byte[] buf, int val)
        {
            Put(ref idx, buf, BitConverter.GetBytes(val));
        }

        public static void AddToBuffer(ref int idx, byte[] buf, float val)
        {
            Put(ref idx, buf, BitConverter.GetBytes(val));
        }

        public static void AddToBuffer(ref int idx, byte[] buf, string val)
        {
            // A string is a 4-byte byte count followed by its UTF-8 bytes; "abc" takes 7 bytes.
            // ReadString reads it back in the same shape.
            byte[] bytes = Encoding.UTF8.GetBytes(val);
            AddToBuffer(ref idx, buf, bytes.Length);
            Put(ref idx, buf, bytes);
        }

        public static void AddToBuffer(ref int idx, byte[] buf, Vector3 val)
        {
            // Vectors are written as consecutive floats in X, Y, Z (and W) order: 12 bytes for a
            // Vector3, 16 for a Vector4.
            AddToBuffer(ref idx, buf, val.X);
            AddToBuffer(ref idx, buf, val.Y);
            AddToBuffer(ref idx, buf, val.Z);
        }

        public static void AddToBuffer(ref int idx, byte[] buf, Vector4 val)
        {
            AddToBuffer(ref idx, buf, val.X);
            AddToBuffer(ref idx, buf, val.Y);
            AddToBuffer(ref idx, buf, val.Z);
            AddToBuffer(ref idx, buf, val.W);
        }

        public static bool ReadBool(byte[] buf, ref int idx)
        {
            return buf[idx++] != 0;
        }

        public static short ReadShort(byte[] buf, ref int idx)
        {
            // Each Read method advances idx first and then reads behind it, so idx ends just past
            // the value. A buffer that is too short makes BitConverter throw.
            idx += 2;
            return BitConverter.ToInt16(buf, idx - 2);
        }

        public static int ReadInt(byte[] buf, ref int idx)
        {
            idx += 4;
            return BitConverter.ToInt32(buf, idx - 4);
        }

        public static float ReadFloat(byte[] buf, ref int idx)
        {
            idx += 4;
            return BitConverter.ToSingle(buf, idx - 4);
        }

        public static string ReadString(byte[] buf, ref int idx)
        {
            int len = ReadInt(buf, ref idx);
            idx += len;
            return Encoding.UTF8.GetString(buf, idx - len, len);
        }

        public static Vector3 ReadVector3D(byte[] buf, ref int idx)
        {
            // C# evaluates arguments left to right, so the components are read in the order
            // AddToBuffer wrote them.
            return new Vector3(ReadFloat(buf, ref idx), ReadFloat(buf, ref idx), ReadFloat(buf, ref idx));
        }

        public static Vector4 ReadVector4D(byte[] buf, ref int idx)
        {
            return new Vector4(ReadFloat(buf, ref idx), ReadFloat(buf, ref idx), ReadFloat(buf, ref idx), ReadFloat(buf, ref idx));
        }
    }
}
