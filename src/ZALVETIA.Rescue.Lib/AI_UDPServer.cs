/*
 * Binds one UDP socket per team. A background thread hands each datagram to the robot given at
 * Start and records the sender as that team's client. SendToBot replies to that last sender
 * through the same socket. Starting a team again closes its previous socket, which ends the
 * previous thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// 网络AI的UDP服务: 每个队的机器人一个端口, 收到的数据交给该队的机器人, 发给最后与该端口通信的客户端
    /// </summary>
    public static class AI_UDPServer
    {
        class TeamLink
        {
            public UdpClient Socket;
            public IPEndPoint Client;
        }

        static readonly Dictionary<int, TeamLink> _links = new Dictionary<int, TeamLink>();

        /// <summary>
        /// 在端口port上为机器人rob(按其Team)接收网络AI的数据
        /// </summary>
        public static void Start(DIY_WheelWithArm_RobotEntity rob, int port)
        {
            TeamLink link = new TeamLink();
            lock (_links)
            {
                TeamLink old;
                if (_links.TryGetValue(rob.Team, out old))
                    old.Socket.Close();
                link.Socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                _links[rob.Team] = link;
            }
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    try
                    {
                        data = link.Socket.Receive(ref from);
                    }
                    catch (Exception)
                    {
                        // A receive error while the socket is still open is retried; once Close
                        // has cleared Client the thread ends.
                        if (link.Socket.Client != null)
                            continue;
                        return;
                    }
                    // Only the latest sender is kept, so replies go to whichever client spoke
                    // last; Receive_AIData runs on this thread.
                    link.Client = from;
                    rob.Receive_AIData(data);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public static void SendToBot(int team, byte[] buf)
        {
            TeamLink link;
            lock (_links)
                if (!_links.TryGetValue(team, out link))
                    return;
            // Until some datagram has arrived there is no client and nothing is sent.
            IPEndPoint client = link.Client;
            if (client == null)
                return;
            try
            {
                link.Socket.Send(buf, buf.Length, client);
            }
            catch (Exception) { }
        }
    }
}
