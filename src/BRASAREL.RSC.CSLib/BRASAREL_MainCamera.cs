/*
 * Keeps the camera's eye point (the inherited Position) and its look-at point, and sends view
 * changes out as CameraSetView messages built in the shared _SendBuf. Incoming CameraUpdate
 * messages refresh only the look-at point; other messages return the base result unchanged.
 */
using CS.Base.Core;
using CS.Math3D;
using CS.Base.Doc;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// 主摄像机
    /// </summary>
    public class BRASAREL_MainCamera : BRASAREL_Entity
    {
        Vector3 mLookAt;
        /// <summary>
        /// 主摄像机观察点
        /// </summary>
        public Vector3 LookAt
        {
            get { return mLookAt; }
            set
            {
                if (mLookAt != value)
                {
                    mLookAt = value;
                }
            }
        }


        public MyVector3 GetMCLookAt()
        {
            return new MyVector3(mLookAt.X, mLookAt.Y, mLookAt.Z);
        }

        public MyVector3 GetMCPosition()
        {
            return new MyVector3(Position.X, Position.Y, Position.Z);
        }

        /// <summary>
        /// 设置主摄像机的视角
        /// </summary>
        /// <param name="eye">视点位置</param>
        /// <param name="look_at">观察点</param>
        public void SetCamView(Vector3 eye, Vector3 look_at)
        {
            Position = eye;
            mLookAt = look_at;
           
            int idx = 0;
            
            
            // The eye and look-at are written into _SendBuf in that order, with idx advancing past
            // each, so the final idx is the parameter length passed to AddMSG.
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(Position));
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(look_at));
            MSG_Manager.AddMSG(EntityID, (int)MSGCMD.CameraSetView, _SendBuf, idx);

        }

        public void SetOverheadCamView(Vector3 eye, Vector3 look_at)
        {
           
            int idx = 0;
            // An eye height under 0.01 makes this resend the current main view; for example, eye.Y
            // = 0 sends Position and mLookAt. This view goes to EntityID + 1 and is not stored.
            if (eye.Y < 0.01f)
            {
                eye = Position;
                look_at = mLookAt;
            }
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(eye));
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(look_at));
            MSG_Manager.AddMSG(EntityID + 1, (int)MSGCMD.CameraSetView, _SendBuf, idx);

        }




        #region Communication with Unity3D 3
        protected override int ReceiveMSG(byte[] msg, ref int msgCmdID)
        {
            int paramLength = base.ReceiveMSG(msg, ref msgCmdID);
            if (paramLength <= 0)
                return paramLength;
            if (msgCmdID != (int)MSGCMD.CameraUpdate)
                return paramLength;
            // The look-at vector is read from byte 12 onward, and this path returns 0 instead of
            // the parameter length.
            int idx = 12;
            mLookAt = MSG_Manager.ReadVector3D(msg, ref idx);
            return 0;
        }
        #endregion
    }
}
