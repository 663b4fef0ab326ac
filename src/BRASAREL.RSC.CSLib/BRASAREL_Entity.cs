/*
 * Keeps an entity's active flag, pose and mesh in step with an external renderer through
 * MSG_Manager messages, and runs an optional show/hide cycle. Create (or CreateFixEntity)
 * registers the receive handler, assigns the entity ID and sets isInstant. Create also sends the
 * creation message and records the initial position through Show_Init. After that, the Position,
 * Rotation and bActive setters send a SetEntityState message whenever their value changes. Every
 * received message first runs Show_Update, which uses the blue robot's clock to hide or show the
 * entity and reports each change to both robots. The cycle only runs once SetRobots and
 * SetShowTime have been called.
 */
using System;
using CS.Base.Core;
using CS.Math3D;
using CS.Base.Doc;
using System.Windows.Forms;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// 每个实体的基类
    /// </summary>
    public class BRASAREL_Entity
    {
        /// <summary>
        /// Both default to int.MaxValue, which is above the 480 limit in Show_Update, so the
        /// show/hide cycle stays off until SetShowTime stores smaller values.
        /// </summary>
        private int ShowSeconds = int.MaxValue;
        private int HideSeconds = int.MaxValue;

        /// <summary>
        /// Shared by all instances and incremented on each SetShowTime call, so entities seeded in
        /// the same millisecond still get different random sequences.
        /// </summary>
        private static int tseed = 1;
        /// <summary>
        /// Shared counter for Create; added to EntityID_Start (7000), so the first entity created
        /// gets ID 7001, the next 7002.
        /// </summary>
        private static int curEntityID = 1;

        private DIY_WheelWithArm_RobotEntity _BlueBot;
        private DIY_WheelWithArm_RobotEntity _RedBot;

        private Vector3 _initialPos;

        public void SetRobots(DIY_WheelWithArm_RobotEntity red, DIY_WheelWithArm_RobotEntity blue)
        {
            _RedBot = red;
            _BlueBot = blue;
        }
        public void SetShowTime(int AppearTime, int DisAppearTime)
        {
            // Each duration is scaled by a random factor in [0.5, 1.5) and truncated, e.g.
            // AppearTime 60 yields 30 to 89.
            Random ran = new Random(System.DateTime.Now.Millisecond + tseed++);
            ShowSeconds = (int)((0.5 + 1.0 * ran.NextDouble()) * AppearTime);
            HideSeconds = (int)((0.5 + 1.0 * ran.NextDouble()) * DisAppearTime);
      
        }


        /// <summary>
        /// 0 means hidden, 1 means shown during a running cycle, 2 means shown at time zero, as set
        /// by Show_Update.
        /// </summary>
        private int cur_state = 0;
        private Vector3 ai_pos;
        /// <summary>
        /// Reports to the robots only when the state changes. A change from 2 to 1 is recorded
        /// silently, so the start-of-run show is not reported again. When showing in state 1, the
        /// seconds left in the show phase are sent, e.g. ShowSeconds 40 at loop 15 sends 25.
        /// Otherwise HideSeconds is sent.
        /// </summary>
        private void UpdateObjectInfo(int new_state, int cur_second = 0)
        {
            if (_RedBot == null || _BlueBot == null)
                return;

            if (cur_state == new_state)
                return;

            if (cur_state == 2 && new_state == 1)
            {
                cur_state = new_state;
                return;
            }

            cur_state = new_state;
            int hide_sec = HideSeconds;
            if (cur_state == 1)
                hide_sec = ShowSeconds - cur_second;

            // Sends the clamped field coordinates from Show_Init, with visibility 1 for states 1
            // and 2 and 0 when hidden.
            _RedBot.UpdateObjectInfo((int)ai_pos.X, (int)ai_pos.Z, cur_state > 0 ? 1 : 0,  hide_sec);
            _BlueBot.UpdateObjectInfo((int)ai_pos.X, (int)ai_pos.Z, cur_state > 0 ? 1 : 0, hide_sec);


        }
        public void Show_Update()
        {
            if (ShowSeconds > 480)
                return;

            // The blue robot's time is taken modulo the full cycle. Math.Max avoids a modulo by
            // zero when both durations are 0. Example with Show 40 and Hide 20: dura 130 gives
            // loop 10 (shown), and dura 105 gives loop 45 (hidden).
            int dura = (int)_BlueBot.GetTime();
            long loop = dura % Math.Max(1, ShowSeconds + HideSeconds);

            if (loop > ShowSeconds)
            {

                // Hiding moves the entity 2000 units away on X and Z. The Position setter only
                // sends a message the first time, because later assignments are equal.
                Position = new Vector3(_initialPos.X + 2000.0f, _initialPos.Y + 0.01f, _initialPos.Z + 2000.0f);
                UpdateObjectInfo(0);
            }
            else
            {
                // Reappears only when both robots are more than 0.33 away from the initial spot.
                // Otherwise it stays hidden and the state is not updated, so it never pops up on
                // top of a robot.
                if ((_initialPos - _BlueBot.Position).magnitude > 0.33f &&
                    (_initialPos - _RedBot.Position).magnitude > 0.33f)
                {
                    Position = _initialPos;
                    if (dura == 0)
                        UpdateObjectInfo(2);
                    else
                        UpdateObjectInfo(1, (int)loop);
                }
              
            }
        }

        public void Show_Init()
        {
            // Must run after the position is known; Create calls it after setting mPosition.
            _initialPos = Position;
            ai_pos = GonvertTo_PositionOnField(_initialPos);
            // Field coordinates are clamped to 0..999 before they are passed to the robots.
            ai_pos.X = ai_pos.X < 0 ? 0 : ai_pos.X > 999 ? 999 : ai_pos.X;
            ai_pos.Z= ai_pos.Z < 0 ? 0 : ai_pos.Z > 999 ? 999 : ai_pos.Z;


        }

        /// <summary>
        /// Chooses one of two field halves by Z. For Z=0.1 and X=0.2: X=(1.2-0.2)*100=100 and
        /// Z=(0.1+0.9)*100=100. For Z=9.0 and X=0.8: X=100 and Z=(9.0-8.65)*100=35, up to float
        /// rounding.
        /// </summary>
        Vector3 GonvertTo_PositionOnField(Vector3 pos)
        {
            if (pos.Z < 5.0)
            {
                pos.X = (1.2f - pos.X) * 100;
                pos.Z = (pos.Z + 0.9f) * 100;
            }
            else
            {
                pos.X = (1.8f - pos.X) * 100;
                pos.Z = (pos.Z - 8.65f) * 100;
            }
            return pos;
        }

        /// <summary>
        /// 模型缩放
        /// </summary>
        public Vector3 MeshScale
        {
            get { return mMeshScale; }
            set
            {
                if (mMeshScale != value)
                {
                    mMeshScale = value;
                }
            }
        }
        /// <summary>
        /// 模型偏移
        /// </summary>
        public Vector3 MeshTranslation
        {
            get { return mMeshTranslation; }
            set
            {
                if (mMeshTranslation != value)
                {
                    mMeshTranslation = value;
                }
            }
        }
        /// <summary>
        /// 模型初始朝向
        /// </summary>
        public Vector3 MeshRotation
        {
            get { return mMeshRotation; }
            set
            {
                if (mMeshRotation != value)
                {
                    mMeshRotation = value;
                }
            }
        }
        /// <summary>
        /// 实体的位置
        /// </summary>
        public Vector3 Position
        {
            get { return mPosition; }
            set
            {
                // A message is sent only on an actual change. Before isInstant is set,
                // Send_EnState ignores the call.
                if (mPosition != value)
                {
                    mPosition = value;
                 
                    Send_EnState();
                }
            }
        }
        /// <summary>
        /// 实体的方向(四元数表示)
        /// </summary>
        public Vector3 Rotation
        {
            // The getter converts the stored four-component rotation back each time, so it may not
            // return exactly the value that was set.
            get { return CMath.QuaternionToEuler(mQRot); }
            set
            {
                Vector4 rot4 = CMath.EulerToQuaternion(value);
                // The comparison uses the converted value, so assigning the same angles again
                // sends nothing.
                if (rot4 != mQRot)
                {
                    mQRot = rot4;
                  
                    Send_EnState();
                }
            }
        }
      
        string mMeshName = "MeshName";
        public string Name = "BRASAREL_Entity";
        /// <summary>
        /// 模型的名字
        /// </summary>
        public string MeshName
        {
            get { return mMeshName; }
        }
        /// <summary>
        /// 实体在仿真器中的ID号
        /// </summary>
        public int EntityID
        {
            get { return mEntityID; }
        }


        int mEntityID = 0;
        bool mbActive = true;
        /// <summary>
        /// 实体激活状态
        /// </summary>
        public bool bActive
        {
            get { return mbActive; }
            set
            {
                if (mbActive != value)
                {
                    mbActive = value;
                    Send_EnState();
                }
            }
        }

        /**
        * @brief 设置Entity的位置pos和方向rot。
        * @param Vector3 pos 三维向量，对应Entity的position
        * @param Vector3 rot 三维向量，表示Entity的rotation
        */
        public void SetPose(Vector3 pos, Vector3 rot)
        {
            // Each setter may send its own SetEntityState, so one call can produce zero, one or
            // two messages.
            Rotation = rot;
            Position = pos;
        }

        /// <summary>
        /// Uses the caller's ID without touching curEntityID, and sends no creation message itself.
        /// </summary>
        public void CreateFixEntity(int entity_id)
        {
          
            isInstant = true;
            MSG_Manager.AddMsgHandler(new MSG_Manager.ProcessMsgHandler(MSG_Manager_ReceiveMsgEvent));
            mEntityID = entity_id;

        }
        /// <summary>
        /// 创建实体
        /// </summary>
        /// <param name="u3d_mesh">模型名</param>
        /// <param name="name">实体名</param>
        /// <param name="pos">实体初始位置</param>
        /// <param name="rot">实体初始方向</param>
        public void Create(string u3d_mesh, string name, Vector3 pos, Vector3 rot)
        {
            Name = name;
            isInstant = true;
            // Each Create or CreateFixEntity call registers this instance's handler with
            // MSG_Manager.
            MSG_Manager.AddMsgHandler(new MSG_Manager.ProcessMsgHandler(MSG_Manager_ReceiveMsgEvent));
            mEntityID = EntityID_Start + curEntityID++;

            mMeshName = u3d_mesh;
            // Writes the fields directly instead of using the setters, so no SetEntityState
            // message goes out before the creation message.
            mPosition = pos;
            mQRot = CMath.EulerToQuaternion(rot);
           
            int idx = 0;
            // Creation payload order: active flag, converted position, converted rotation, mesh
            // name, asset bundle name.
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, mbActive);
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(mPosition));
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_QRot(mQRot));
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, mMeshName);
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, RscSYS.U3D_AssetBundle_Name);
            MSG_Manager.AddMSG(mEntityID, (int)MSGCMD.CreateEntity, _SendBuf, idx);

            Show_Init();
        }



        /// <summary>
        /// Sends the same first three fields as the creation payload, rebuilding _SendBuf from
        /// index 0.
        /// </summary>
        private void Send_EnState()
        {
            if (!isInstant)
            {
                return;
            }

            int idx = 0;
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, mbActive);
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(mPosition));

            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_QRot(mQRot));
            MSG_Manager.AddMSG(mEntityID, (int)MSGCMD.SetEntityState, _SendBuf, idx);
        }


        public static Vector3 ToU3D_Position(Vector3 v)
        {
            // Negates X and scales every axis by 10, e.g. (1,2,3) becomes (-10,20,30).
            return new Vector3(-v.X * 10.0f, v.Y * 10.0f, v.Z * 10.0f);
        }
        public static Vector4 ToU3D_QRot(Vector3 v)
        {
            Vector4 q = CMath.EulerToQuaternion(v);

            // Negates the Y and Z components, matching the X mirror that ToU3D_Position applies to
            // positions.
            return new Vector4(q.X, -q.Y, -q.Z, q.W);
        }
        public static Vector4 ToU3D_QRot(Vector4 v4)
        {
            return new Vector4(v4.X, -v4.Y, -v4.Z, v4.W);
        }

        #region Communication with Unity3D 3
        void MSG_Manager_ReceiveMsgEvent(byte[] msg)
        {
            int out_cmdID = 0;
            ReceiveMSG(msg, ref out_cmdID);
        }

        Vector3 mMeshScale = new Vector3(1.0f, 1.0f, 1.0f);
        Vector3 mMeshTranslation = new Vector3(0.0f, 0.0f, 0.0f);
        Vector3 mMeshRotation = new Vector3(0.0f, 0.0f, 0.0f);

        Vector3 mPosition = new Vector3(0.0f, 0.0f, 0.0f);
        Vector4 mQRot = CMath.EulerToQuaternion(new Vector3(0.0f, 0.0f, 0.0f));

        protected int EntityID_Start = 7000;
        protected bool isInstant = false;
        /// <summary>
        /// One buffer per instance, reused and overwritten for every outgoing message.
        /// </summary>
        protected byte[] _SendBuf = new byte[16384];
        /// <summary>
        /// 接收Unity3D传递来的消息
        /// </summary>
        /// <param name="msg">消息的字节流</param>
        /// <returns></returns>
        protected virtual int ReceiveMSG(byte[] msg, ref int msgCmdID)
        {

            // Runs on every received message before any check, so the show/hide cycle advances
            // with message traffic even when the message is for another entity.
            Show_Update();

            if (isInstant == false)
                return -1;
            // Header is entity ID, command and parameter length (4 bytes each), and the declared
            // length must equal the bytes after the 12-byte header.
            if (msg == null || msg.Length < 12)
                return -1;
            int msg_entity_id = BitConverter.ToInt32(msg, 0);
            if (msg_entity_id != mEntityID)
                return -1;
            msgCmdID = BitConverter.ToInt32(msg, 4);
            int paramLength = BitConverter.ToInt32(msg, 8);
            if (paramLength != msg.Length - 12)
                return -1;
            int idx = 12;  // 索引0,1,2,3 为 entity_id; 4,5,6,7 为 msgCmd; 8,9,10,11为msg长度; 从12位开始是参数部分
            // The fields are read directly without the setters, so an update from the renderer is
            // not echoed back. Returns 0 when handled, -1 when rejected, and otherwise paramLength
            // so an override can handle other commands.
            if (msgCmdID == (int)MSGCMD.UpdateEntityState)
            {
                mbActive = MSG_Manager.ReadBool(msg, ref idx);
                mPosition = MSG_Manager.ReadVector3D(msg,ref idx);
                Vector4 rot4 = MSG_Manager.ReadVector4D(msg,ref idx);
                // The stored rotation is replaced only when the new one differs by more than 1e-6.
                if (Vector4.Distance(rot4, mQRot) > 0.000001)
                    mQRot = rot4;
                return 0;
            }
            return paramLength;
        }
        #endregion

        public BRASAREL_Entity()
        {

        }
    }
}
