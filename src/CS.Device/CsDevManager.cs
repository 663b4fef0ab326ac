/*
 * Shares serial ports among several robots, keyed by port name. Open creates the port and its
 * background reader only for the first robot on a port, and adds a packet handler for each
 * six-character ID. Send writes raw characters to an open port. Close removes a handler and shuts
 * the port and reader once no handler is left. The reader appends decoded text to the port's
 * buffer, and CutPackets hands each complete "<!ID...!>" packet to its handler. _ports guards the
 * port table and each Handlers dictionary has its own lock, because the reader thread looks
 * handlers up while Open and Close change them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace CS.Device
{
    /// <summary>
    /// 串口参数
    /// </summary>
    public class ComPara
    {
        public string PortName;
        public int BaudRate;

        public ComPara(string port_name, int baud_rate)
        {
            PortName = port_name;
            BaudRate = baud_rate;
        }
    }

    /// <summary>
    /// 处理一个数据包: 包头"&lt;!"和6字符ID之后、"!&gt;"之前的部分
    /// </summary>
    public delegate void ParsePacket(char[] packet);

    /// <summary>
    /// 串口设备管理: 同一串口上可有多个机器人, 数据包为 &lt;!ID...!&gt;
    /// </summary>
    public static class CsDevManager
    {
        class PortEntry
        {
            public SerialPort Port;
            /// <summary>
            /// Keyed by the six characters after "&lt;!"; the reader thread reads it while Open and
            /// Close change it, so every access locks it.
            /// </summary>
            public Dictionary<string, ParsePacket> Handlers = new Dictionary<string, ParsePacket>();
            /// <summary>
            /// Touched only by the reader thread; it holds text not yet consumed, such as a packet
            /// whose "!&gt;" has not arrived.
            /// </summary>
            public StringBuilder Received = new StringBuilder();
            public Thread Reader;
            /// <summary>
            /// Volatile so the reader loop sees the flag that Close sets from another thread.
            /// </summary>
            public volatile bool Closing;
        }

        static readonly Dictionary<string, PortEntry> _ports = new Dictionary<string, PortEntry>();

        public static bool Open(ComPara para, string id, ParsePacket handler)
        {
            lock (_ports)
            {
                PortEntry entry;
                if (!_ports.TryGetValue(para.PortName, out entry))
                {
                    entry = new PortEntry();
                    entry.Port = new SerialPort(para.PortName, para.BaudRate);
                    // Code page 28591 (ISO-8859-1) maps each byte to the char of the same value
                    // and back, so packet bytes pass through unchanged in both directions.
                    entry.Port.Encoding = Encoding.GetEncoding(28591);
                    // The 100 ms timeout wakes the reader regularly so it can check Closing;
                    // ReadLoop treats a timeout as no data.
                    entry.Port.ReadTimeout = 100;
                    try
                    {
                        entry.Port.Open();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    // The entry is registered only after the port has opened, so a failed Open
                    // leaves no trace and a later Open tries again.
                    _ports[para.PortName] = entry;
                    entry.Reader = new Thread(() => ReadLoop(entry));
                    entry.Reader.IsBackground = true;
                    entry.Reader.Start();
                }
                // Opening an ID that is already registered replaces its handler.
                lock (entry.Handlers)
                    entry.Handlers[id] = handler;
                return true;
            }
        }

        public static void Send(ComPara para, char[] cmd)
        {
            PortEntry entry;
            lock (_ports)
                if (!_ports.TryGetValue(para.PortName, out entry))
                    return;
            // The write runs outside the lock and swallows errors, including a port closed
            // meanwhile; an unknown port name sends nothing.
            try
            {
                entry.Port.Write(cmd, 0, cmd.Length);
            }
            catch (Exception) { }
        }

        /// <returns>0: 已关闭该机器人; -1: 该机器人未打开</returns>
        public static int Close(ComPara para, string id)
        {
            PortEntry entry;
            lock (_ports)
            {
                // A null para is answered like an unknown port.
                if (para == null || !_ports.TryGetValue(para.PortName, out entry))
                    return -1;
                lock (entry.Handlers)
                {
                    if (!entry.Handlers.Remove(id))
                        return -1;
                    // Other robots still use this port, so it stays open.
                    if (entry.Handlers.Count > 0)
                        return 0;
                }
                // The entry leaves the table first, so an Open after this point builds a new port
                // and reader.
                _ports.Remove(para.PortName);
                entry.Closing = true;
            }
            // A handler on the reader thread may call Close; that thread cannot join itself, and
            // its loop ends at the next check of Closing.
            if (Thread.CurrentThread != entry.Reader)
                entry.Reader.Join();
            // On other threads the port is closed only after the reader has stopped reading it.
            entry.Port.Close();
            return 0;
        }

        static void ReadLoop(PortEntry entry)
        {
            byte[] buf = new byte[256];
            while (!entry.Closing)
            {
                int n;
                try
                {
                    n = entry.Port.Read(buf, 0, buf.Length);
                }
                catch (TimeoutException)
                {
                    // A timeout only means no bytes came within 100 ms.
                    continue;
                }
                catch (Exception)
                {
                    // Any other read error ends the reader for good; the entry stays registered
                    // until Close.
                    return;
                }
                // Latin-1 gives exactly n chars for n bytes.
                entry.Received.Append(entry.Port.Encoding.GetString(buf, 0, n));
                CutPackets(entry);
            }
        }

        /// <summary>
        /// 从收到的字符中切出 &lt;!ID...!&gt; 数据包, 交给该ID的处理函数
        /// </summary>
        static void CutPackets(PortEntry entry)
        {
            string s = entry.Received.ToString();
            int used = 0;
            while (true)
            {
                int start = s.IndexOf("<!", used);
                if (start < 0)
                {
                    // Everything is consumed except a final "<", which may be the first half of a
                    // "<!" split across two reads: "ab<" keeps "<".
                    used = s.Length - (s.EndsWith("<") ? 1 : 0);
                    break;
                }
                int end = s.IndexOf("!>", start + 2);
                if (end < 0)
                {
                    // An unfinished packet is kept from its "<!", dropping whatever came before
                    // it.
                    used = start;
                    break;
                }
                used = end + 2;
                // The packet is consumed even when skipped: "<!ABCDEF!>" has end - start = 8 and
                // no payload, while "<!ABCDEFx!>" gives ID "ABCDEF" and payload "x".
                if (end - start <= 8)
                    continue;
                // The end search starts right after "<!", so the first "!>" ends the packet even
                // when it falls inside the ID.
                string id = s.Substring(start + 2, 6);
                ParsePacket handler;
                lock (entry.Handlers)
                    entry.Handlers.TryGetValue(id, out handler);
                // The handler runs on the reader thread without any lock held, so it can call Open
                // or Close; packets for unknown IDs are dropped.
                if (handler != null)
                    handler(s.Substring(start + 8, end - start - 8).ToCharArray());
            }
            // Only the consumed prefix goes; when used is 0 the buffer stays as it is.
            entry.Received.Remove(0, used);
        }
    }
}
