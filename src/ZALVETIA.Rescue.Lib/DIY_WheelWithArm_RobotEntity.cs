/*
 * Turns simulator messages into a table of sensor readings and exchanges those readings and
 * actuator commands with an AI controller. The controller is either a library loaded through
 * AILoader or a remote program reached over UDP. ReceiveMSG decodes sensor, camera and
 * display-status packets into mMySensors and mSensorValues, then calls Update, which refreshes the
 * derived compass, tilt and position slots, shifts a ten-row history and sends the ID packet.
 * ExeAI packs the enabled sensor slots, delayed or current, and hands them to the AI.
 * SetActuatorCommand writes the returned commands back into the same table, clamps the wheel
 * speeds, sends them to the simulator and advances a small search state machine. CreateChidren,
 * run by the interface-taking constructors, sets bComponent and the sensor and actuator counts
 * that fix the order and length of every exchanged array.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using CS.Math3D;
using CS.Base.RobotDesign;
using CS.Base.Doc;
using CSR;

namespace ZALVETIA.Rescue.Lib
{
    [Browsable(false)]
    public class DIY_WheelWithArm_RobotEntity : BRASAREL_Entity
    {
		#region others

		//设置上传其它机器位置开关
		private bool bUpdateOppoSMS = true;
		/// <summary>
		/// Only changes what GetRoboInfo reports as this robot's state; when false, the opponent
		/// reading this robot sees 0.
		/// </summary>
		public void SetUpdateOppoSMS(bool val)
		{
			bUpdateOppoSMS = val;
		}

		//设置对手机器人
		private DIY_WheelWithArm_RobotEntity _oppoRob = null;
		/// <summary>
		/// The robot whose state UpdateRobInfo_inner copies into this robot's loader; null disables
		/// that copy.
		/// </summary>
		public void SetOpponentRob(DIY_WheelWithArm_RobotEntity rob)
		{
			_oppoRob = rob;
		}

		//将我的坐标、状态等信息保存到AILoader中;
		public void GetRoboInfo(ref int sms, ref int PosX, ref int PosY)
		{
			// Called by the opponent's UpdateRobInfo_inner, so these values are what the
			// opponent's AI sees; position comes from the GPS slots filled by UpdateGPSSensor, so
			// it is 0,0 whenever GPS updating is off or the robot is in the blind area.
			sms = this._AILoader.gGetMySMS();
			if (!bUpdateOppoSMS)
				sms = 0;
			PosX = mSensorValues[(int)COMPONENT_ENUM.GPS_X];
			PosY = mSensorValues[(int)COMPONENT_ENUM.GPS_Y];
		}


        //从AILoader中读取对手坐标状态,然后更新到对手的AILoader中;
        private void UpdateRobInfo_inner()
        {
            // Both the switch and an opponent reference are needed; either missing leaves the
            // loader's opponent data as it was.
            if (!this._bUpdateOppoInfo)
                return;

            if (this._oppoRob == null)
                return;

            int sms = 0;
            int x = 0;
            int y = 0;

            this._oppoRob.GetRoboInfo(ref sms, ref x, ref y);

            // Runs inside ExeAI before the sensor data is handed to the AI, so the loader holds
            // the opponent's latest values when the AI step uses them.
            this._AILoader.gUpdateRobInfo(sms, x, y);
        }


		//设置更新对手信息开关
		private bool _bUpdateOppoInfo = false;
		public void SetUpdateInfo_ForOppoRob(bool val)
		{
			//如果是比较对手信息，那么必须开启此开关
			_bUpdateOppoInfo = val;
		}

		public void UpdateObjectInfo(int x, int y, int state, int duration)
		{
			// Passes straight to the loader; no network-mode path exists here, so a network AI
			// never receives these values.
			this._AILoader.gUpdateObjectInfo(x, y, state, duration);
		}


		/// <summary>
		/// Overwritten by ExeAI, NewAction and Start, which also write _elapsed.
		/// </summary>
		public virtual void SetTime(int time)
		{
			_elapsed = time;
		}

		public virtual double GetTime()
		{
			return _elapsed;
		}

		//互动显示调节参数
		private readonly object jpg_lock = new object();
		/// <summary>
		/// Two on-screen rectangles, laser view and camera view, in fractions of the display, 0 to
		/// 1 on each axis, plus their visibility flags; every Inc/Dec moves by 0.01 and clamps so
		/// the rectangle stays inside the unit square.
		/// </summary>
		public struct BotPara
		{
			public bool bShowLaser;
			public bool bShowFrontCam;

			public System.Drawing.RectangleF CamPara;
			public System.Drawing.RectangleF LaserPara;
			/// <summary>
			/// Clamps on the right edge using the width: with Width 0.3, X 0.69 becomes 0.70, and
			/// the next call gives 0.71, which is cut back to 0.70.
			/// </summary>
			public void CamX_Inc()
			{
				CamPara.X += 0.01f;
				if (CamPara.X + CamPara.Width > 1.0f)
					CamPara.X = 1.0f - CamPara.Width;
			}
			/// <summary>
			/// Only the left edge is checked here; a rectangle wider than 1 is not handled.
			/// </summary>
			public void CamX_Dec()
			{
				CamPara.X -= 0.01f;
				if (CamPara.X < 0.0f)
					CamPara.X = 0.0f;
			}
			public void CamY_Inc()
			{
				CamPara.Y += 0.01f;
				if (CamPara.Y + CamPara.Height > 1.0f)
					CamPara.Y = 1.0f - CamPara.Height;
			}
			public void CamY_Dec()
			{
				CamPara.Y -= 0.01f;
				if (CamPara.Y < 0.0f)
					CamPara.Y = 0.0f;
			}
			public void SetShowCam(bool bShow)
			{
				bShowFrontCam = bShow;
			}

			public void LaserX_Inc()
			{
				LaserPara.X += 0.01f;
				if (LaserPara.X + LaserPara.Width > 1.0f)
					LaserPara.X = 1.0f - LaserPara.Width;
			}
			public void LaserX_Dec()
			{
				LaserPara.X -= 0.01f;
				if (LaserPara.X < 0.0f)
					LaserPara.X = 0.0f;
			}
			public void LaserY_Inc()
			{
				LaserPara.Y += 0.01f;
				if (LaserPara.Y + LaserPara.Height > 1.0f)
					LaserPara.Y = 1.0f - LaserPara.Height;
			}
			public void LaserY_Dec()
			{
				LaserPara.Y -= 0.01f;
				if (LaserPara.Y < 0.0f)
					LaserPara.Y = 0.0f;
			}
			public void SetShowLaser(bool bShow)
			{
				bShowLaser = bShow;
			}
		};
		/// <summary>
		/// A struct field, so GetBotPara returns a copy; edits to that copy take effect only
		/// through SetBotPara.
		/// </summary>
		private BotPara _MyBotPara;
		public BotPara GetBotPara()
		{
			return _MyBotPara;
		}
		public void SetBotPara(BotPara para)
		{
			_MyBotPara = para;
			SetBotPara_U3D();
		}

		/// <summary>
		/// The field order written here, laser flag, laser X, Y, Width, Height, then camera flag
		/// and rectangle, is the order ReceiveMSG reads back for GetBotStatus; the two must be
		/// changed together.
		/// </summary>
		public void SetBotPara_U3D()
		{
			int idx = 0;
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.bShowLaser);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.LaserPara.X);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.LaserPara.Y);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.LaserPara.Width);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.LaserPara.Height);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.bShowFrontCam);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.CamPara.X);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.CamPara.Y);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.CamPara.Width);
			MSG_Manager.AddToBuffer(ref idx, this._SendBuf, _MyBotPara.CamPara.Height);
			MSG_Manager.AddMSG(this.EntityID, (int)MSG_ID.SetBotStatus, this._SendBuf, idx, true);

		}
		/// <summary>
		/// Each Bot* wrapper changes the local copy and then resends the whole parameter block, so
		/// the simulator always gets the full state rather than a delta.
		/// </summary>
		public void BotCamX_Inc()
		{
			_MyBotPara.CamX_Inc();
			SetBotPara_U3D();
		}
		public void BotCamX_Dec()
		{
			_MyBotPara.CamX_Dec();
			SetBotPara_U3D();
		}
		public void BotCamY_Inc()
		{
			_MyBotPara.CamY_Inc();
			SetBotPara_U3D();
		}
		public void BotCamY_Dec()
		{
			_MyBotPara.CamY_Dec();
			SetBotPara_U3D();
		}
		public void BotSetShowCam()
		{
			// Toggles rather than sets, so two calls restore the original visibility.
			_MyBotPara.SetShowCam(!_MyBotPara.bShowFrontCam);
			SetBotPara_U3D();
		}

		public void BotLaserX_Inc()
		{
			_MyBotPara.LaserX_Inc();
			SetBotPara_U3D();
		}
		public void BotLaserX_Dec()
		{
			_MyBotPara.LaserX_Dec();
			SetBotPara_U3D();
		}
		public void BotLaserY_Inc()
		{
			_MyBotPara.LaserY_Inc();
			SetBotPara_U3D();
		}
		public void BotLaserY_Dec()
		{
			_MyBotPara.LaserY_Dec();
			SetBotPara_U3D();
		}
		public void BotSetShowLaser()
		{
			_MyBotPara.SetShowLaser(!_MyBotPara.bShowLaser);
			SetBotPara_U3D();
		}
		#endregion


		#region local variables

		/// <summary>
		/// sensors
		/// </summary>
		public struct Sensors
		{
			public int Ticks;
			public short CS1_R;
			public short CS1_G;
			public short CS1_B;
			public short CS2_R;
			public short CS2_G;
			public short CS2_B;
			public byte IR_L3;
			public byte IR_L2;
			public byte IR_L1;
			public byte IR_R1;
			public byte IR_R2;
			public byte IR_R3;
			public short RotationX;
			public short RotationY;
			public short RotationZ;
			public short US_Front;
			public short US_Left;
			public short US_Right;
			public short FB_LSpeed;
			public short FB_RSpeed;
			public short FB_LED1;
			public short FB_LED2;
			public float U3D_SimuTime;
			public float U3D_RealTime;
			public float Last_SimuTime;
			public float Last_RealTime;
			public CS.Math3D.Vector3 CS1_Pos;
			public CS.Math3D.Vector3 CS2_Pos;
			public int[] LaserData;
			public int JPG_Data_Len;
			public byte[] JPG_Data;
		}
		/// <summary>
		/// Filled only by ReceiveMSG; exposed by value, so callers see a snapshot, though the array
		/// fields still refer to the same laser and JPEG buffers.
		/// </summary>
		private Sensors mMySensors;
		public Sensors MySensors
		{
			get { return mMySensors; }
		}

		//actuators
		public struct Actuators
		{
			public short LSpeed;
			public short RSpeed;
			public short LED1;
			public short LED2;
		}
		private Actuators _MyActuators;
		public Actuators MyActuators
		{
			get { return _MyActuators; }
		}

		/// <summary>
		/// Reads the last simulator time decoded from a sensor packet; it stays 0 until the first
		/// one arrives.
		/// </summary>
		public float SimuTime
		{
			get
			{ return this.MySensors.U3D_SimuTime; }
		}

		/// <summary>
		/// Multiplier applied by SetActuatorCommand to every AI speed command, for example 0.5
		/// halves a command of 100 to 50.
		/// </summary>
		public float SpeedRatio;

		/// <summary>
		/// Message layout: left speed, right speed, LED1, LED2, the application ID plus 2000, then
		/// the brake flag; every speed or LED change goes through here as one SetCommand message.
		/// </summary>
		private void SetCommand_U3D(bool bBrake=false)
		{
			int idx = 0;
			CS.Base.Doc.MSG_Manager.AddToBuffer(ref idx, this._SendBuf, this._MyActuators.LSpeed);
			CS.Base.Doc.MSG_Manager.AddToBuffer(ref idx, this._SendBuf, this._MyActuators.RSpeed);
			CS.Base.Doc.MSG_Manager.AddToBuffer(ref idx, this._SendBuf, this._MyActuators.LED1);
			CS.Base.Doc.MSG_Manager.AddToBuffer(ref idx, this._SendBuf, this._MyActuators.LED2);
			CS.Base.Doc.MSG_Manager.AddToBuffer(ref idx, this._SendBuf, (int)RscSYS.GetDeafault_AppID() + 2000);
			CS.Base.Doc.MSG_Manager.AddToBuffer(ref idx, this._SendBuf, bBrake);
			CS.Base.Doc.MSG_Manager.AddMSG(this.EntityID, (int)MSG_ID.SetCommand, this._SendBuf, idx, true);
		}

		//set the speeds, these can be set by user or player or algorithms
		public void SetSpeed(int left, int right,bool bBrake=false)
		{
			// Values are truncated to short, so inputs beyond the short range wrap rather than
			// saturate.
			_MyActuators.LSpeed = (short)left;
			_MyActuators.RSpeed = (short)right;
			SetCommand_U3D(bBrake);
		}
        /// <summary>
        /// The product is truncated toward zero: left 75 with ratio 0.5 gives 37.
        /// </summary>
        public void SetSpeed(int left, int right,float ratio, bool bBrake = false)
        {
            _MyActuators.LSpeed = (short)(left*ratio);
            _MyActuators.RSpeed = (short)(right*ratio);
            SetCommand_U3D(bBrake);
        }
		//LEDs
		public virtual void SetLED(int LED, int state)
		{
			// The LED argument is not read; both LED fields take the same state and a full command
			// message is sent.
			_MyActuators.LED1 = (short)state;
			_MyActuators.LED2 = (short)state;
			SetCommand_U3D();
		}
		#endregion




		#region Receiving and Processing message from simulator
		/// <summary>
		/// The base call sets msgCmdID and its result gates everything; the compass and tilt
		/// refresh runs before that check, so it happens even for rejected messages.
		/// </summary>
		protected override int ReceiveMSG(byte[] msg, ref int msgCmdID)
		{
			int rslt = base.ReceiveMSG(msg, ref msgCmdID);
			UpdateCompassAndTiltSensor();//not from U3D, need to calculate
			if (rslt < 0)
				return -1;
			// Payload fields start 12 bytes into the message.
			int index = 12;

			if (msgCmdID == (int)MSG_ID.MSG_Sensors)
			{
				// A repeated tick count means the same sensor frame again, so it is dropped
				// without calling Update.
				int ticks = BitConverter.ToInt32(msg, index);
				if (ticks == this.mMySensors.Ticks)
					return 0;
				this.mMySensors.Ticks = ticks;
				index += 4;
				//color sensors
				int SensorIndex = (int)(CS.Base.RobotDesign.COMPONENT_ENUM.COL_SENSOR_L_RED);
                // Color values are single bytes 6 to 11 bytes past the tick; each is written both
                // to mMySensors and to the consecutive color slots starting at COL_SENSOR_L_RED.
                mSensorValues[SensorIndex++] = this.mMySensors.CS1_R = msg[index + 6];
                mSensorValues[SensorIndex++] = this.mMySensors.CS1_G = msg[index + 7];
                mSensorValues[SensorIndex++] = this.mMySensors.CS1_B = msg[index + 8];
                mSensorValues[SensorIndex++] = this.mMySensors.CS2_R = msg[index + 9];
                mSensorValues[SensorIndex++] = this.mMySensors.CS2_G = msg[index + 10];
                mSensorValues[SensorIndex++] = this.mMySensors.CS2_B = msg[index + 11];

				// Skips the 12-byte color block and then a 6-byte rotation block, since rotation
				// is computed locally from the entity's Rotation instead.
				index += 12;
				//rotation, not used: see UpdateCompassAndTiltSensor
				index += 6;


				//US sensors
				mSensorValues[25] = this.mMySensors.US_Front = BitConverter.ToInt16(msg, index);
				// Ultrasonic readings are 16-bit little-endian values stored into mSensorValues
				// slots 25, 27 and 28.
				mSensorValues[27] = this.mMySensors.US_Left = BitConverter.ToInt16(msg, index + 2);
				mSensorValues[28] = this.mMySensors.US_Right = BitConverter.ToInt16(msg, index + 4);
				index += 6;

				//actuators fb
				this.mMySensors.FB_LSpeed = BitConverter.ToInt16(msg, index);
				// Wheel and LED feedback from the simulator is kept only in mMySensors and is not
				// copied into mSensorValues.
				this.mMySensors.FB_RSpeed = BitConverter.ToInt16(msg, index + 2);
				this.mMySensors.FB_LED1 = BitConverter.ToInt16(msg, index + 4);
				this.mMySensors.FB_LED2 = BitConverter.ToInt16(msg, index + 6);
				index += 8;

				//other info
				this.mMySensors.U3D_SimuTime = BitConverter.ToSingle(msg, index);
				this.mMySensors.U3D_RealTime = BitConverter.ToSingle(msg, index + 4);
				index += 8;


				// ReadVector3D advances index itself, so these two reads must stay in this order
				// after the time fields.
				this.mMySensors.CS1_Pos = CS.Base.Doc.MSG_Manager.ReadVector3D(msg, ref index);
				this.mMySensors.CS2_Pos = CS.Base.Doc.MSG_Manager.ReadVector3D(msg, ref index);

				//get the Laser Data
				if (msg.Length > index)
				{
					// The laser array is made once with 181 entries and reused for every later
					// packet.
					if (this.mMySensors.LaserData == null)
						this.mMySensors.LaserData = new int[181];
					// A length other than 181 is logged but still used as the copy count.
					int LaserData_Len = MSG_Manager.ReadInt(msg, ref index);
					if (LaserData_Len != 181)
					{
						BRASAREL.Archive.Log("Robot Laser Sensor Error!");
					}
					// Each laser reading is one byte widened to int, so values range from 0 to
					// 255.
					for (int i = 0; i < LaserData_Len; i++)
						this.mMySensors.LaserData[i] = msg[index + i];
					index += LaserData_Len;
				}
				this.Update();
				return 0;

			}
			else if (msgCmdID == (int)MSG_ID.MSG_JPG)
			{
				// Holding jpg_lock keeps UpdateFrontCamera from decoding a frame while it is being
				// overwritten.
				lock (jpg_lock)
				{
					// A fixed 100000-byte buffer is allocated once; the base result is taken as
					// the byte count and stored as JPG_Data_Len.
					if (this.mMySensors.JPG_Data == null)
						this.mMySensors.JPG_Data = new byte[100000];
					this.mMySensors.JPG_Data_Len = rslt;
					for (int i = 0; i < rslt; i++)
						this.mMySensors.JPG_Data[i] = msg[index + i];
					index += rslt;
				}
				return 0;
			}
			else if (msgCmdID == (int)MSG_ID.GetBotStatus)
			{
				// Reads the display parameters in the same order SetBotPara_U3D writes them, but
				// only updates the local copy without resending.
				_MyBotPara.bShowLaser = CS.Base.Doc.MSG_Manager.ReadBool(msg, ref index);
				_MyBotPara.LaserPara.X = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				_MyBotPara.LaserPara.Y = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				_MyBotPara.LaserPara.Width = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				_MyBotPara.LaserPara.Height = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);

				_MyBotPara.bShowFrontCam = CS.Base.Doc.MSG_Manager.ReadBool(msg, ref index);
				_MyBotPara.CamPara.X = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				_MyBotPara.CamPara.Y = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				_MyBotPara.CamPara.Width = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				_MyBotPara.CamPara.Height = CS.Base.Doc.MSG_Manager.ReadFloat(msg, ref index);
				return 0;
			}
			else
				return rslt;
		}


		/// <summary>
		/// Folds each angle into 0 to 359 by adding 720, which keeps angles down to -720
		/// non-negative before the modulo: Rotation.Y of -30 gives 690 % 360 = 330.
		/// </summary>
		private void UpdateCompassAndTiltSensor()
		{
			mSensorValues[(int)COMPONENT_ENUM.COMPASS_Y] = mMySensors.RotationY = 
				(short)((int)(Rotation.Y + 720) % 360);

			// Tilt X becomes a signed lean: 200 degrees folds to 200, exceeds 180 so becomes -160,
			// and is then negated to 160.
			int rotationx = (int)(Rotation.X + 720) % 360;
			if (rotationx > 180) rotationx -= 360;
			rotationx = -rotationx;//front-back leaning
			mSensorValues[(int)COMPONENT_ENUM.TILT_X] = mMySensors.RotationX = (short)rotationx;

			mSensorValues[(int)COMPONENT_ENUM.TILT_Z] = mMySensors.RotationZ = 
				(short)((int)(Rotation.Z + 720) % 360);
		}


		#region 记录所有机器人铺体物与机器人的位置关系(铺体物信息、机器人位置信息、机器人里程计信息)
		/// <summary>
		/// A timestamped pose snapshot taken by SetRecPos: body position and rotation, the two
		/// color-sensor positions and the LED1 value divided by 10.
		/// </summary>
		public class RulePoses
		{
			public System.DateTime time;
			public Vector3 Pos;
			public Vector3 Rot;
			public Vector3 Left_CS_Pos;
			public Vector3 Right_CS_Pos;
			public int ObjCat;
		}

		/// <summary>
		/// States set by SetActuatorCommand; the two Start states are counting phases that lead to
		/// FindObject and UnloadObject.
		/// </summary>
		public enum SearchState
		{
			Search = 0,
			FindObjectStart = 1,
			FindObject = 2,
			UnloadObjectStart = 3,
			UnloadObject = 4
		}

		private void SetRecPos(ref RulePoses pos)
		{
			pos.time = System.DateTime.Now;
			pos.Pos = this.Position;
			pos.Rot = this.Rotation;
			// Integer division, so LED1 of 23 gives category 2.
			pos.ObjCat = this.mSensorValues[(int)COMPONENT_ENUM.LED1] / 10;
			// Competition type 1 records the second color sensor for both sides; any type other
			// than 0 or 1 leaves the sensor positions as they were.
			if (this.CompetitionType == 0)
			{
				pos.Left_CS_Pos = this.MySensors.CS1_Pos;
				pos.Right_CS_Pos = this.MySensors.CS2_Pos;
			}
			else if (this.CompetitionType == 1)
			{
				pos.Left_CS_Pos = pos.Right_CS_Pos = this.MySensors.CS2_Pos;
			}
		}

		//放置机器人
		public void SetPose(CS.Math3D.Vector3 pos)
		{
			SetPose(pos, Rotation);
		}

		private int _CompetitionType = 0;
		public int CompetitionType
		{
			get { return _CompetitionType; }
			set { _CompetitionType = value; }
		}

		private string _Archive_Str = null;
		public string Get_AI_ArchiveString()
		{
			return _Archive_Str;
		}

        private int _Team = 1;
        public int Team
        {
            get { return _Team; }
            set { _Team = value; }
        }

		protected SearchState _RobSearchState = SearchState.Search;
		public SearchState RobSearchState
		{
			get { return _RobSearchState; }
		}

		/// <summary>
		/// Resetting the state here is the only way out of FindObject or UnloadObject, because
		/// SetActuatorCommand no longer changes the state once either is reached.
		/// </summary>
		public void StartSearch()
		{
			_RobSearchState = SearchState.Search;

			// Marks the unload record with the fixed point (100, 100, 100) in place of a recorded
			// position.
			RulePos_Unload.Left_CS_Pos = new Vector3(100.0f, 100.0f, 100.0f);
			RulePos_Unload.Right_CS_Pos = new Vector3(100.0f, 100.0f, 100.0f);
			RulePos_Unload.Pos = new Vector3(100.0f, 100.0f, 100.0f);

		}

		public RulePoses RulePos_Unload = new RulePoses();

		public RulePoses RulePos_Current = new RulePoses();


		#endregion

		#endregion


		#region playing control casting, control the BotPhysics animations, also namely Play,Stop,Pause,Seek BotPhysics

		//teammate final state
		private int _TeammateState = 1;
		public int TeammateState
		{
			get { return _TeammateState; }
			set { _TeammateState = value; }
		}
		//my final state
		private int _MyState = 1;
		public int MyState
		{
			get { return _MyState; }
			set { _MyState = value; }
		}


		/// <summary>
		/// Set only by Stop, Pause, Start and Play.
		/// </summary>
		private PlayState play_state = PlayState.Stop;

		public PlayState GetPlayState()
		{
			return play_state;
		}
		#endregion

		#region AI
		private bool _bNetAI = false;
		public bool bNetAI
		{
			get { return _bNetAI; }
			set { _bNetAI = value; }
		}
		/// <summary>
		/// Used only in file mode, except that opponent, object and team-name data always go
		/// through it.
		/// </summary>
		private AILoader _AILoader=new AILoader();
		private int _MyGameID = 0;
		public int MyGameID
		{
			get { return _MyGameID; }
		}
		private string _AI_File = null;
		public string AI_File
		{
			get { return _AI_File; }
			set { _AI_File = value; }
		}
		public bool bAILoaded_Net = false;
		private bool _bAILoaded_File = false;
		public int AI_TeamID = 1;
		public string BAI_Name = "BRASAREL_Blue";
		/// <summary>
		/// Command codes carried in the AI packets; their numeric values form the wire protocol, so
		/// they must match the other side.
		/// </summary>
		enum AI_CMD
		{
			SetID = 0,
			GetID = 1,
			SetSensorData = 2,
			SetSuperObj = 3,
			GetActuatorCommand = 4,
			GetDebugInfo = 5,
			GetTeleport = 6,
			SetLaserData = 7
		};
		/// <summary>
		/// Frame layout: bytes FF D8 CC DD, the command as a 4-byte little-endian int, each data
		/// int in 4 bytes, then CC DD FF D9; a null array gives a 12-byte frame and two ints give
		/// 20 bytes.
		/// </summary>
		private void Send_AIData(int cmd, int[] data)
		{
			int length;
			if (data == null)
				length = 12;
			else
				length = data.Length * 4 + 12;
			byte[] buf = new byte[length];
			buf[0] = 0xff;
			buf[1] = 0xd8;
			buf[2] = 0xcc;
			buf[3] = 0xdd;
			buf[length - 4] = 0xcc;
			buf[length - 3] = 0xdd;
			buf[length - 2] = 0xff;
			buf[length - 1] = 0xd9;

			// BitConverter uses the machine byte order, which is little-endian on common
			// platforms.
			byte[] tp = BitConverter.GetBytes(cmd);
			buf[4] = tp[0];
			buf[5] = tp[1];
			buf[6] = tp[2];
			buf[7] = tp[3];
			if (data != null)
			{
				for (int i = 0; i < data.Length; i++)
				{
					tp = BitConverter.GetBytes(data[i]);
					buf[4 * i + 8] = tp[0];
					buf[4 * i + 9] = tp[1];
					buf[4 * i + 10] = tp[2];
					buf[4 * i + 11] = tp[3];
				}
			}
			// Sent on every call regardless of network mode.
			ZALVETIA.Rescue.Lib.AI_UDPServer.SendToBot(Team, buf);

		}




		/// <summary>
		/// Reassembles frames from a stream that may split or merge them: received bytes are
		/// appended to p_data, the whole buffer is rescanned from the start each call, and complete
		/// JPEG or command frames are handed on as they close.
		/// </summary>
		public void Receive_AIData(byte[] str)
		{
			try
			{
				if (str == null)
					return;
				p_data.AddRange(str);
				// The packet is rebuilt from scratch on every call because the scan restarts at
				// the start of p_data.
				p_packet.Clear();
				int del_len = 0;
				// Starts at 3 so the start-marker check can look three bytes back, and stops three
				// before the end so the end-marker check can look three ahead.
				for (int i = 3; i < p_data.Count - 3; i++)//4
				{
					// End of a JPEG frame, FF D9 FF D9: the image is passed on as FF D8, the body,
					// then FF D9.
					if (p_data[i] == 0xff && p_data[i + 1] == 0xd9 &&
						p_data[i + 2] == 0xff && p_data[i + 3] == 0xd9)
					{
						p_packet.Add(0xff);
						p_packet.Add(0xd9);
						ProcessJPEG(p_packet.ToArray());
						p_packet.Clear();
						del_len = i + 3;
					}
					// End of a command frame, CC DD FF D9: the packet is passed on as CC DD, the
					// body, then CC DD, so the command ID sits at offset 2 and data at offset 6.
					if (p_data[i] == 0xcc && p_data[i + 1] == 0xdd &&
						p_data[i + 2] == 0xff && p_data[i + 3] == 0xd9)
					{
						p_packet.Add(0xcc);
						p_packet.Add(0xdd);
						ProcessPackage(p_packet.ToArray());
						p_packet.Clear();
						del_len = i + 3;
					}

					// Bytes are appended before the start-marker checks, so the marker bytes that
					// precede a start are discarded when the packet is cleared.
					p_packet.Add(p_data[i]);
					// Start of a JPEG frame, FF D8 FF D8; del_len points at the marker so an
					// unfinished frame keeps its start and is found again on the next call.
					if (p_data[i - 3] == 0xff && p_data[i - 2] == 0xd8 &&
						p_data[i - 1] == 0xff && p_data[i] == 0xd8)
					{
						p_packet.Clear();
						del_len = i - 3;
						p_packet.Add(0xff);
						p_packet.Add(0xd8);
					}
					if (p_data[i - 3] == 0xcc && p_data[i - 2] == 0xdd &&
						p_data[i - 1] == 0xff && p_data[i] == 0xd8)
					{
						p_packet.Clear();
						del_len = i - 3;
						p_packet.Add(0xcc);
						p_packet.Add(0xdd);
					}
				}

				// Drops the bytes already handled up to the last marker seen; everything after it
				// stays for the next call.
				if (del_len > 0)
				{
					p_data.RemoveRange(0, del_len);
				}
				// Caps the buffer: when no frame ends within about 100 KB, everything is thrown
				// away.
				if (p_data.Count > 100240)
				{
					p_data.Clear();
				}
			}
			catch (Exception e)
			{
                RscSYS.Show("Error Info:\r\n\r\n" + e.ToString(), "出错信息:\r\n\r\n" + e.ToString());
				p_data.Clear();
				p_packet.Clear();
			}

		}
		private List<byte> p_data = new List<byte>();
		private List<byte> p_packet = new List<byte>();
		private int CurTick = 0;
		/// <summary>
		/// Reads the team name from a GetID packet using the same layout as ProcessPackage: command
		/// at offset 2, game ID at offset 6, and text from offset 10 up to the closing two bytes.
		/// </summary>
		public static string AI_Net_GetID(byte[] str)
		{
			if (str == null)
				return "";
			if (str.Length < 8)
				return "";
			if (str[0] != 0xcc && str[1] != 0xdd)
				return "";
			int CMD_ID = BitConverter.ToInt32(str, 2);
			if (CMD_ID == (int)AI_CMD.GetID)
			{
				try
				{
					// A packet shorter than 12 bytes makes the second RemoveRange throw, which is
					// caught and yields an empty string.
					List<byte> ret = new List<byte>(str);
					ret.RemoveRange(0, 10);
					ret.RemoveRange(ret.Count - 2, 2);
					return System.Text.Encoding.ASCII.GetString(ret.ToArray());
				}
				catch { }
			}
			return "";

		}








		private int[] FB_Command = null;
		private string FB_DebugInfo = "";
		private int FB_Teleport = 0;
		private int FB_GameID = -1;
		private string FB_TeamName = "";
		private string Error_Info;
		private DateTime LastRecievedTime = DateTime.Now;

		public void ProcessJPEG(byte[] str)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream(str))
				using (Bitmap bmp = new Bitmap(ms))
					FrontCamBMP = new Bitmap(bmp);
			}
			catch { }
		}
		/// <summary>
		/// Dispatches one framed command from the network AI; every accepted packet refreshes
		/// LastRecievedTime, which IsConnected uses.
		/// </summary>
		public void ProcessPackage(byte[] str)
		{
			if (str == null)
				return;
			if (str.Length < 8)
				return;
			if (str[0] != 0xcc && str[1] != 0xdd)
				return;
			LastRecievedTime = DateTime.Now;
			int CMD_ID = BitConverter.ToInt32(str, 2);
			if (CMD_ID == (int)AI_CMD.GetActuatorCommand)
			{
				// An actuator reply must hold exactly one int per enabled actuator: with 3
				// actuators that is 3*4 + 8 = 20 bytes.
				if (str.Length != ActuatorPara_Num * 4 + 8)
					return;
				if (FB_Command == null)
					FB_Command = new int[ActuatorPara_Num];
				for (int i = 0; i < ActuatorPara_Num; i++)
				{
					FB_Command[i] = BitConverter.ToInt32(str, i * 4 + 6);
				}
				// In network mode this reply is what drives the robot, because ExeAI skips
				// SetActuatorCommand there.
				if (bNetAI)
				{
					SetActuatorCommand(SpeedRatio);
				}
			}
			if (CMD_ID == (int)AI_CMD.GetDebugInfo)
			{
				try
				{
					List<byte> ret = new List<byte>(str);
					ret.RemoveRange(0, 6);
					ret.RemoveRange(ret.Count - 2, 2);
					FB_DebugInfo = System.Text.Encoding.ASCII.GetString(ret.ToArray());
				}
				catch { }
			}
			// The game ID occupies bytes 6 to 9, so the name starts at 10.
			if (CMD_ID == (int)AI_CMD.GetID)
			{
				try
				{
					if (str.Length < 12)
						return;
					FB_GameID = BitConverter.ToInt32(str, 6);
					List<byte> ret = new List<byte>(str);
					ret.RemoveRange(0, 10);
					ret.RemoveRange(ret.Count - 2, 2);
					FB_TeamName = System.Text.Encoding.ASCII.GetString(ret.ToArray());
				}
				catch (Exception e)
				{
					Error_Info = e.Message;
				}

			}
			// A teleport reply is 12 bytes: two lead bytes, the command, one int and two tail
			// bytes.
			if (CMD_ID == (int)AI_CMD.GetTeleport)
			{
				try
				{
					if (str.Length != 12)
						return;
					FB_Teleport = BitConverter.ToInt32(str, 6);
				}
				catch { }

			}
		}


		/// <summary>
		/// Sent from NewAction and on every Update, so the remote AI keeps getting this robot's
		/// team and game ID.
		/// </summary>
		public void SetID()
		{
			int[] data = { this.Team, this.MyGameID };
			Send_AIData((int)AI_CMD.SetID, data);
		}



		/// <summary>
		/// A null array is ignored; in file mode nothing happens until a library has been loaded.
		/// </summary>
		private void SetSensorData(int[] data)
		{
			if (data == null)
				return;
			if (bNetAI)
			{
				int[] buf = new int[data.Length + 2];
				// Counts 1 to 1024 and then wraps: after 1024 the next value would be 1025, so it
				// resets to 0.
				CurTick++;
				if (CurTick > 1024)
					CurTick = 0;
				buf[0] = CurTick;
				buf[1] = data.Length;
				for (int i = 0; i < data.Length; i++)
					buf[i + 2] = data[i];
				Send_AIData((int)AI_CMD.SetSensorData, buf);
			}
			else
			{
				if (this._bAILoaded_File)
					this._AILoader.SetSensorData(data);
			}

		}


		/// <summary>
		/// Goes either to the network AI or to the loaded library, never both.
		/// </summary>
		public void SetSuperObj(int x, int y, int num)
		{
			if (bNetAI)
			{
				int[] data = { x, y, num };
				Send_AIData((int)AI_CMD.SetSuperObj, data);
			}
			else
			{
				if (this._bAILoaded_File)
					this._AILoader.SetSuperObj(x, y, num);
			}
		}


		/// <summary>
		/// In network mode the reply arrives later through ProcessPackage, so this returns the last
		/// cached command rather than an answer to the request just sent.
		/// </summary>
		private bool GetActuatorCommand(int[] command)
		{
			if (bNetAI)
			{
				Send_AIData((int)AI_CMD.GetActuatorCommand, null);
				if (FB_Command == null)
					return false;
				if (command == null)
					return false;
				if (command.Length != FB_Command.Length)
					return false;
				for (int i = 0; i < command.Length; i++)
					command[i] = FB_Command[i];
				return true;
			}
			else
			{
				if (this._bAILoaded_File)
					return this._AILoader.GetActuatorCommand(command);
				return false;
			}

		}

		/// <summary>
		/// Network mode returns the ID last set by NewAction or ExeAI; file mode asks the library,
		/// or gives 0 when none is loaded.
		/// </summary>
		private int GetGameID()
		{
			if (bNetAI)
			{
				return _MyGameID;
			}
			else
			{
				if (this._bAILoaded_File)
					return this._AILoader.GetGameID();
				else
					return 0;
			}
		}
		public string Get_FB_TeamNamee()
		{
			return FB_TeamName;
		}
		/// <summary>
		/// In file mode the team name falls back to "TeamName" when the library reports null or
		/// empty.
		/// </summary>
		public string GetTeamName()
		{
			if (bNetAI)
			{
				return FB_TeamName;
			}
			else
			{
				if (this._AILoader.TeamName != null && this._AILoader.TeamName.Length > 0)
					return this._AILoader.TeamName;
				else
					return "TeamName";
			}
		}
		/// <summary>
		/// Network mode requests new text but returns what the previous reply stored, so the text
		/// trails by at least one call.
		/// </summary>
		public string GetDebugInfo()
		{
			if (bNetAI)
			{
				Send_AIData((int)AI_CMD.GetDebugInfo, null);
				return FB_DebugInfo;
			}
			else
			{
				if (this._bAILoaded_File)
					return this._AILoader.GetDebugInfo();
				else
					return "";
			}

		}
		/// <summary>
		/// Same request-then-return-cached pattern as GetDebugInfo.
		/// </summary>
		public int GetTeleport()
		{
			if (bNetAI)
			{
				Send_AIData((int)AI_CMD.GetTeleport, null);
				return FB_Teleport;
			}
			else
			{
				if (this._bAILoaded_File)
					return this._AILoader.GetTeleport();
				else
					return 0;
			}
		}

		private string _Last_AI_File = null;
		/// <summary>
		/// Starts the archive text with the team and file, so every ExeAI line that follows is
		/// appended to this header.
		/// </summary>
		private bool LoadAI()
		{
			if (this._AILoader.TeamName != null)
				this._Archive_Str = "Team ID: " + this._AILoader.TeamName + "\r\n";
			else
				this._Archive_Str = "Team ID: NULL\r\n";
			if (this.AI_File != null)
				this._Archive_Str += "AIFile: " + this.AI_File + "\r\n";
			else
				this._Archive_Str += "AIFile: NULL\r\n";

			// Network mode always reports success; bAILoaded_Net only records whether a packet
			// arrived in the last 3 seconds.
			if (bNetAI)
			{
				if (IsConnected())
					bAILoaded_Net = true;
				return true;
			}

			try
			{
				this._bAILoaded_File = false;
				this._AILoader.UnLoadAI();
				// The previous library is unloaded first, so a missing file leaves no AI loaded.
				if (!File.Exists(this._AI_File))
					return false;

				bool ret = false;

				// Checks the last three characters; a file name shorter than three characters
				// throws and ends in the catch block, returning false.
				string file_suffix = this.AI_File.Substring(this.AI_File.Length - 3);
				if (file_suffix.Equals(".py", StringComparison.CurrentCultureIgnoreCase))
				{
					// For a .py script the source is copied into the temp folder, but the library
					// actually loaded is an existing BAI_Name.dll there; if that DLL is absent,
					// loading fails.
					string filename = CSF.Get(CSFolder.Temp) + this.BAI_Name + ".dll";
					File.Copy(this.AI_File, CSF.Get(CSFolder.Temp) + this.BAI_Name + ".py", true);
					if (File.Exists(filename))
						ret = this._AILoader.LoadAI_PyDLL_RSC(filename, 1);
					else
						return false;

				}
				else
				{
					// Other files are copied over the fixed build path and loaded from there, so
					// two robots sharing one BAI_Name would share that path.
					string filename = CSF.Get(CSFolder.Logs) + "vrcc\\Build\\" + this.BAI_Name + ".dll";
					File.Copy(this._AI_File, filename, true);
					ret = this._AILoader.LoadAI(filename);
				}

				if (!ret)
				{
					this._bAILoaded_File = false;
					this._AILoader.UnLoadAI();
					return false;
				}

				// The team ID is passed only after a successful load, and the file name is
				// remembered for Get_AI_FileName.
				this._AILoader.SetTeamID(this.AI_TeamID);
				this._bAILoaded_File = true;
				this._Last_AI_File = this.AI_File;
				return true;
			}
			catch (Exception e)
			{
                RscSYS.Show("Error Info:\r\n\r\n" + e.ToString(), "出错信息:\r\n\r\n" + e.ToString());
				return false;
			}
		}
		public bool LoadAI(string AI_FileName)
		{
			_AI_File = AI_FileName;
			return LoadAI();
		}
		/// <summary>
		/// Network mode only clears flags and nothing is sent to the remote side.
		/// </summary>
		public void UnLoadAI()
		{
			if (bNetAI)
			{
				bNetAI = false;
				bAILoaded_Net = false;
			}
			else
			{
				// The library gets game ID -1 and a 60 ms wait before it is unloaded.
				this._AILoader.SetGameID(-1);
				System.Threading.Thread.Sleep(60);
				this._bAILoaded_File = false;
				this._AILoader.UnLoadAI();
				_AI_File = null;
			}
		}
		/// <summary>
		/// Connected means an accepted AI packet within the last 3 seconds, so a silent remote AI
		/// reads as disconnected after that.
		/// </summary>
		public bool IsConnected()
		{
			if ((DateTime.Now - LastRecievedTime).TotalSeconds >= 3.0)
				return false;
			return true;
		}

		private CS.Math3D.Vector3[] _CS_Pos = new CS.Math3D.Vector3[4];
		private bool _bAICam = false;
		public bool bAICam
		{
			get { return _bAICam; }
			set { _bAICam = value; }
		}

		/// <summary>
		///设置所有的传感器, SensorsList[0]存储System Time
		/// </summary>
		private bool GetSensorData(ref int[] data)
		{
			// Sensors are the enabled components after VisionBoard, packed in enum order; the
			// array must hold at least _SensorPara_Num entries, and more enabled sensors than that
			// gives false with a partly filled array.
			int data_index = -1;
			for (int i = (int)COMPONENT_ENUM.VisionBoard + 1; i < (int)COMPONENT_ENUM.COMPONENT_NUMBER; i++)
			{
				if (bComponent[i])
				{
					data_index++;
					if (data_index >= this._SensorPara_Num)
						return false;
					data[data_index] = 
						mSensorValues[i];
				}
			}
			return true;
		}


		private int StopedTimeUnits=0;

		/// <summary>
		/// 从ILeibInterface接口函数，直接获得所有的传感器数据,不通过U3D途径
		/// </summary>
		public virtual bool GetData(out int[] data)
		{
			// Allocates the array itself, so callers need not know the sensor count; otherwise it
			// matches the history-free GetSensorData.
			data = new int[this._SensorPara_Num];
			int data_index = -1;
			for (int i = (int)COMPONENT_ENUM.VisionBoard + 1; i < (int)COMPONENT_ENUM.COMPONENT_NUMBER; i++)
			{
				if (bComponent[i])
				{
					data_index++;
					if (data_index >= this._SensorPara_Num)
						return false;
					data[data_index] = 
						mSensorValues[i];
				}
			}
			return true;
		}

		/// <summary>
		/// The ELAPSED slot is replaced by the caller's time, and delay selects a history row: 0
		/// reads live values, while 1 to 9 read older snapshots from UpdateSensors; other delays
		/// throw.
		/// </summary>
		private bool GetSensorData(ref int[] data, int time, int delay)
		{
			int data_index = -1;
			for (int i = (int)COMPONENT_ENUM.VisionBoard + 1; i < (int)COMPONENT_ENUM.COMPONENT_NUMBER; i++)
			{
				if (bComponent[i])
				{
					data_index++;
					if (data_index >= this._SensorPara_Num)
						return false;//impossible, just for sure
					if (i == (int)CS.Base.RobotDesign.COMPONENT_ENUM.ELAPSED)
						data[data_index] = time;
					else
					{
						if (delay == 0)
							data[data_index] = mSensorValues[i];
						else
							data[data_index] = mSensorValuesRecord[delay, i];
					}
				}
			}
			return true;
		}

		/// <summary>
		/// 执行器数值
		/// </summary>
		private bool SetActuatorCommand(float speedRatio)
		{
			// Any failure in GetActuatorCommand leaves this array all zeros, so every enabled
			// actuator is set to 0.
			int[] command = new int[this._ActuatorPara_Num];
			GetActuatorCommand(command);
			int command_index = -1;
			// Actuators are the enabled components from SPEED_L up to VisionBoard, matched to the
			// command array in enum order.
			for (int i = (int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L; i < (int)CS.Base.RobotDesign.COMPONENT_ENUM.VisionBoard; i++)
			{
				if (bComponent[i])
				{
					command_index++;
					if (command_index >= this._ActuatorPara_Num)
						return false;
					mSensorValues[i] = command[command_index];//为了代码统一
				}
			}

			// Clamps both wheel speeds to -100 to 100: 150 and -120 become 100 and -100, and with
			// SpeedRatio 0.5 they are sent as 50 and -50.
			if (mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L] > 100)
				mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L] = 100;
			if (mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_R] > 100)
				mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_R] = 100;
			if (mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L] < -100)
				mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L] = -100;
			if (mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_R] < -100)
				mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_R] = -100;


			this.SetSpeed(mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L], 
				mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_R],
				speedRatio,
				false);

			// Stopped means both clamped speeds are exactly 0 before the ratio is applied.
			bool bSpeedIsZero = ((mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_L] == 0) &&
				(mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.SPEED_R] == 0));

			// Once FindObject or UnloadObject is reached, this block is skipped until StartSearch
			// resets the state.
			if (RobSearchState != SearchState.UnloadObject && RobSearchState != SearchState.FindObject)
			{
				//刚放下目标物瞬间
				if ((mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.LED1] % 10 == 1) && bSpeedIsZero)
				{
					// The first stopped call with LED1 ending in 1 records the pose into
					// RulePos_Unload and starts the count.
					if (RobSearchState != SearchState.FindObjectStart)
					{
						StopedTimeUnits = 0;
						_RobSearchState = SearchState.FindObjectStart;
						SetRecPos(ref RulePos_Unload);
					}
					StopedTimeUnits++;
					// The count starts at 1 on entry, so the state moves on at the 39th
					// consecutive stopped call; any moving call in between resets to Search.
					if (StopedTimeUnits > 38 && RobSearchState == SearchState.FindObjectStart)
					{
						_RobSearchState = SearchState.FindObject;
						StopedTimeUnits = -1;
					}
				}
				//l刚比完任务瞬间
				else if ((mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.LED1] == 2) && bSpeedIsZero)
				{
					if (RobSearchState != SearchState.UnloadObjectStart)
					{
						StopedTimeUnits = 0;
						_RobSearchState = SearchState.UnloadObjectStart;
						SetRecPos(ref RulePos_Unload);
					}
					StopedTimeUnits++;
					if (StopedTimeUnits > 38 && RobSearchState == SearchState.UnloadObjectStart)
					{
						StopedTimeUnits = -1;
						_RobSearchState = SearchState.UnloadObject;
					}
				}
				else
				{
					// Any other LED value, or movement, drops back to Search and discards the
					// count.
					StopedTimeUnits = -1;
					_RobSearchState = SearchState.Search;
				}
			}
			// Sends a second command message after the speed one, carrying LED1 to both LEDs.
			this.SetLED(0, mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.LED1]);
			_MyState = this.mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.DEBUG_ME];
			return true;
		}
		#endregion

		#region SimuFrame related functions

		/// <summary>
		/// Stops with the brake flag set and game ID -1; Pause and Start use ID 0 and Play uses 1,
		/// all through NewAction.
		/// </summary>
		public virtual void Stop()
		{

			this.SetLED(0,0);
			this.SetSpeed(0, 0,true);
			play_state = PlayState.Stop;
			NewAction(-1);
		}
		public virtual void Pause()
		{
			play_state = PlayState.Pause;
			NewAction(0);
		}
		/// <summary>
		/// Loads the AI again on every start; a failed load is not reported here.
		/// </summary>
		public virtual void Start()
		{
			_elapsed = 0;
			LoadAI();
			play_state = PlayState.Stop;
			NewAction(0);
		}
		public virtual void Play()
		{
			play_state = PlayState.Playing;
			NewAction(1);
		}

		/// <summary>
		/// Resets elapsed time on every state change and forwards the ID to whichever AI is active.
		/// </summary>
		public virtual void NewAction(int ActionID)
		{
			_elapsed = 0;
			_MyGameID = ActionID;
			if (_AILoader != null)
			{
				if (!bNetAI)
				{
					if (this._bAILoaded_File)
						this._AILoader.SetGameID(_MyGameID);
				}
			}
			if (bNetAI)
				SetID();
		}

		public string Get_AI_FileName()
		{
			return _Last_AI_File;
		}
		private int DLL_i = 0;
        private DateTime Frame_StartTime = DateTime.Now;
        private int Frame_Total = 0;
        private float Frame_PerSec = 1;
		/// <summary>
		/// One AI step: set the game ID, gather sensors for the requested delay, copy opponent
		/// data, send the sensors and, in file mode, apply the returned commands; any exception is
		/// shown to the user rather than thrown.
		/// </summary>
		public virtual void ExeAI(int time, int delay, int GameID)
		{
			try
			{
				if (!bNetAI && this._bAILoaded_File)
					this._AILoader.SetGameID(GameID);
				else
					_MyGameID = GameID;
				this._elapsed = time;

				// The array is always sized by the sensor count, so it lines up with what
				// GetSensorData fills.
				int[] data = new int[this._SensorPara_Num];
				bool ret = this.GetSensorData(ref data, time, delay);
				this.UpdateRobInfo_inner();
				//这个位置很重要，将传感器数据传输到AILoader中，不可移动,确保更新对手信息后再执行
				if (ret)
				{
					SetSensorData(data);
				}
				// The network path applies commands when the actuator reply arrives in
				// ProcessPackage.
				if (!bNetAI)//the actuator command will be recovered by network when in net mode
					SetActuatorCommand(SpeedRatio);

				// One semicolon-separated log line per step; positions and rotations are scaled by
				// 1000 and truncated to integers, so 0.1234 is written as 123.
				string str = "";
				str += "DT:" + DateTime.Now.ToString() + ";";
				str += "PX:" + ((int)(Position.X * 1000)).ToString() + ";";
				str += "PY:" + ((int)(Position.Y * 1000)).ToString() + ";";
				str += "PZ:" + ((int)(Position.Z * 1000)).ToString() + ";";

				str += "RX:" + ((int)(Rotation.X * 1000)).ToString() + ";";
				str += "RY:" + ((int)(Rotation.Y * 1000)).ToString() + ";";
				str += "RZ:" + ((int)(Rotation.Z * 1000)).ToString() + ";";
				for (int i = 0; i < 9; i++)
					str += "C" + i.ToString() + ":" + mSensorValues[i + (int)COMPONENT_ENUM.COL_SENSOR_L_RED].ToString() + ";";
				for (int i = 0; i < 3; i++)
					str += "U" + i.ToString() + ":" + mSensorValues[i + 25].ToString() + ";";
				str += "CP:" + mSensorValues[(int)COMPONENT_ENUM.COMPASS_Y].ToString() + ";";
				str += "T:" + mSensorValues[(int)COMPONENT_ENUM.ELAPSED].ToString() + ";";

				str += "CP:" + mSensorValues[(int)COMPONENT_ENUM.COMPASS_Y].ToString() + ";";
				str += "TX:" + mSensorValues[(int)COMPONENT_ENUM.TILT_X].ToString() + ";";
				str += "TY:" + mSensorValues[(int)COMPONENT_ENUM.TILT_Z].ToString() + ";";

				str += "W1:" + mSensorValues[(int)COMPONENT_ENUM.SPEED_L].ToString() + ";";
				str += "W2:" + mSensorValues[(int)COMPONENT_ENUM.SPEED_R].ToString() + ";";
				str += "LED1:" + mSensorValues[(int)COMPONENT_ENUM.LED1].ToString() + ";";
				str += "LED2:" + mSensorValues[19].ToString() + ";\r\n";

				// The archive text only grows while the AI runs; Get_AI_ArchiveString returns it
				// whole.
				this._Archive_Str += str;
			}
			catch (Exception e)
			{
                RscSYS.Show("Error Info:\r\n\r\n" + e.ToString(), "出错信息:\r\n\r\n" + e.ToString());
			}


		}

		/// <summary>
		/// Rebuilds the component flags and the sensor and actuator counts from the interface,
		/// which fixes the packing used by every sensor and actuator array.
		/// </summary>
		private void CreateChidren()
		{
			for (int i = 0; i < (int)COMPONENT_ENUM.COMPONENT_NUMBER; i++)
				this._bComponent[i] = false;
			this._SensorPara_Num = 0;
			this._ActuatorPara_Num = 0;
			foreach (RE_Component child in this._re_interface.Components)
			{
				// Both ranges exclude their bounds; a component listed twice is counted twice but
				// flagged once.
				if (child.Component > COMPONENT_ENUM.PhotoTransducer && child.Component < COMPONENT_ENUM.VisionBoard)
					this._ActuatorPara_Num++;
				if (child.Component > COMPONENT_ENUM.VisionBoard && child.Component < COMPONENT_ENUM.COMPONENT_NUMBER)
					this._SensorPara_Num++;
				this._bComponent[(int)child.Component] = true;
			}

		}
		#endregion





		/// <summary>
		/// Copies pixels as 32-bit ARGB ints; imageDest should hold Width*Height values, and any
		/// error is swallowed, leaving the array as it was.
		/// </summary>
		public void CopyBitmapToIntArray(Bitmap bmp, int[] imageDest)
		{
			try
			{
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				Marshal.Copy(data.Scan0, imageDest, 0, imageDest.Length);
				bmp.UnlockBits(data);
			}
			catch
			{

			}
		}



		/// <summary>
		/// Simulator coordinates of the field origin, in metres; GonvertTo_PositionOnField measures
		/// from here.
		/// </summary>
		private CS.Math3D.Vector3 FieldOffset = new Vector3(-5, 0, -5);
		public void SetFieldOffset(Vector3 offset)
		{
			FieldOffset = offset;
		}

		/// <summary>
		/// 将仿真器中的3D坐标，转换为场地坐标
		/// 即人为为场地画的坐标(单位：厘米)
		/// </summary>
		public Vector3 GonvertTo_PositionOnField(Vector3 pos)
		{
			// X is mirrored and both axes are scaled to centimetres, with Y unchanged: with offset
			// (-5, 0, -5), X -6 gives 100 and Z -3 gives 200.
			pos.X = (FieldOffset.X - pos.X) * 100.0f;
			pos.Z = (pos.Z - FieldOffset.Z) * 100.0f;
			return pos;
		}



		/// <summary>
		/// 0-no update, 1-tick based, 2-field based
		/// </summary>
		private int _UpdatePosition = 2;
		/// <summary>
		/// Values other than 1 and 2 are treated like the field mode only if positive; 0 zeroes the
		/// GPS slots.
		/// </summary>
		public void SetAIPoseUpdate(int value)
		{
			_UpdatePosition = value;
		}

		public bool bInBlindArea = false;
		public bool bTeamLED = false;
		private bool bDriverCam = false;

		/// <summary>
		///更新定位系统的传感器值
		/// 只有开发用的仿真环境才有此函数
		/// </summary>

		public void UpdateGPSSensor()
		{
			// Blind area or mode 0 writes 0,0, which the AI cannot tell apart from the field
			// origin.
			if (_UpdatePosition > 0 && !bInBlindArea)
			{
				Vector3 pos = this.GonvertTo_PositionOnField(this.Position);
				if (_UpdatePosition == 2)
				{
					// Field mode clamps each axis to 0 to 999 cm before truncating.
					pos.X = pos.X < 0 ? 0 : (pos.X > 999.0f ? 999.0f : pos.X);
					pos.Z = pos.Z < 0 ? 0 : (pos.Z > 999.0f ? 999.0f : pos.Z);
					mSensorValues[(int)COMPONENT_ENUM.GPS_X] = (int)pos.X;
					mSensorValues[(int)COMPONENT_ENUM.GPS_Y] = (int)pos.Z;
				}
				else
				{
					// Mode 1 turns centimetres into cell indices 0 to 2: X 250 gives 2.08,
					// truncated to 2; Z 100 gives 1.11, truncated to 1.
					pos.X /= 120.0f;
					pos.Z /= 90.0f;
					pos.X = pos.X < 0 ? 0 : (pos.X > 2 ? 2 : pos.X);
					pos.Z = pos.Z < 0 ? 0 : (pos.Z > 2 ? 2 : pos.Z);
					mSensorValues[(int)COMPONENT_ENUM.GPS_X] = (int)pos.X;
					mSensorValues[(int)COMPONENT_ENUM.GPS_Y] = (int)pos.Z;
				}
			}
			else
			{
				mSensorValues[(int)COMPONENT_ENUM.GPS_X] = 0;
				mSensorValues[(int)COMPONENT_ENUM.GPS_Y] = 0;
			}
			// The teammate state is copied every time, whatever the position mode.
			mSensorValues[(int)COMPONENT_ENUM.UART_TEAMMATE_STATE] = TeammateState;
		}
        /// <summary>
        /// Runs from Update after ReceiveMSG's UpdateCompassAndTiltSensor, so its unsigned 0 to 359
        /// tilt values replace the signed ones written there, and it also refreshes ELAPSED.
        /// </summary>
        private void UpdateCompassAndTiltSensors()
        {
            mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.ELAPSED] = (int)this._elapsed;
            mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.COMPASS_Y] = (int)(this.Rotation.Y + 720) % 360;
            mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.TILT_X] = (int)(this.Rotation.X + 720) % 360;
            mSensorValues[(int)CS.Base.RobotDesign.COMPONENT_ENUM.TILT_Z] = (int)(this.Rotation.Z + 720) % 360;
        }

        /// <summary>
        /// Order matters: camera, then angles, then GPS, and only then the history snapshot, so row
        /// 0 holds this frame's derived values.
        /// </summary>
        private void UpdateSensors()
        {
            if (_bAICam)
                UpdateFrontCamera();
            UpdateCompassAndTiltSensors();

            int[] data = new int[this._SensorPara_Num];

            UpdateGPSSensor();

            this.GetSensorData(ref data);
            // Shifts the ten-row history one step: row 9 is dropped and row 0 receives the live
            // values, so row n is n updates old.
            for (int i = 0; i < (int)COMPONENT_ENUM.COMPONENT_NUMBER; i++)
            {
                mSensorValuesRecord[9, i] = mSensorValuesRecord[8, i];
                mSensorValuesRecord[8, i] = mSensorValuesRecord[7, i];
                mSensorValuesRecord[7, i] = mSensorValuesRecord[6, i];
                mSensorValuesRecord[6, i] = mSensorValuesRecord[5, i];
                mSensorValuesRecord[5, i] = mSensorValuesRecord[4, i];
                mSensorValuesRecord[4, i] = mSensorValuesRecord[3, i];
                mSensorValuesRecord[3, i] = mSensorValuesRecord[2, i];
                mSensorValuesRecord[2, i] = mSensorValuesRecord[1, i];
                mSensorValuesRecord[1, i] = mSensorValuesRecord[0, i];
                mSensorValuesRecord[0, i] = this.mSensorValues[i];
            }
        }
        private double _elapsed = 0;
        protected int[] mSensorValues = new int[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
        /// <summary>
        /// Ten rows of past sensor values, one per Update, read by the delayed GetSensorData.
        /// </summary>
        private int[,] mSensorValuesRecord = new int[10, (int)COMPONENT_ENUM.COMPONENT_NUMBER];
        /// <summary>
        /// Update all the sensors and actuators,这个是实体机器人与平台的接口
        /// </summary>
        public void Update()
        {
            try
            {
                // Records the current pose into RulePos_Current every frame.
                SetRecPos(ref RulePos_Current);
                if (Team == 1)
                {
                    // Team 1 times frames 100 to 300: 200 frames over 25 seconds gives 8 frames
                    // per second, below 10, so a warning is shown once.
                    if (Frame_Total == 100)
                        Frame_StartTime = System.DateTime.Now;
                    Frame_Total++;
                    if (Frame_Total == 300)
                    {
                        Frame_PerSec = 200.0f / (float)((System.DateTime.Now - Frame_StartTime).TotalSeconds);
                        if(Frame_PerSec<10.0f)
                            RscSYS.Show("Your PC's average frame rate is  " + Frame_PerSec.ToString() + " fr/sec.\r\nThe simulator perferomance may be affected if frame rate is below 10.\r\nThe FPS can also be viewed by slecting 'View->Status bar' in the 'Microsoft Visual Simulation Enviroment' menu."
                                , "你的计算机平均为" + Frame_PerSec.ToString() + " 帧/秒.\r\n当仿真速度小于10帧/秒时，仿真效果会受到较大影响.\r\n你也可以仿真环境下的选择菜单项View下的菜单项Status bar查看机器性能.");
                    }
                }
                DLL_i++;
                // The library's game ID is polled on every 16th update.
                if (DLL_i % 16 == 0)
                {
                    if (this._bAILoaded_File)
                        this._AILoader.GetGameID();
                }
                // Errors here are swallowed, so a fault in sensor update or ID sending stops that
                // frame silently.
                this.UpdateSensors();
                this.SetID();
            }
            catch { }
        }

        public void Dispose()
        {
        }
        public CS.Base.RobotDesign.RE_Interface Get_RE_Interface()
        {
            return this._re_interface;
        }

        private CS.Base.RobotDesign.RE_Interface _re_interface = null;

        #region Open Properties
        /// <summary>
        /// Indexed by COMPONENT_ENUM; true means the robot design includes that component and its
        /// slot takes part in data exchange.
        /// </summary>
        private bool[] _bComponent = new bool[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
        [Browsable(false)]
        public bool[] bComponent
        {
            get { return this._bComponent; }
            set { this._bComponent = value; }
        }

        private float _WheelRadius = 0;

        private int _SensorPara_Num = 0;
        [ReadOnly(true)]
        public int SensorPara_Num
        {
            get { return this._SensorPara_Num; }
            set { this._SensorPara_Num = value; }
        }
        private int _ActuatorPara_Num = 0;
        [ReadOnly(true)]
        public int ActuatorPara_Num
        {
            get { return this._ActuatorPara_Num; }
            set { this._ActuatorPara_Num = value; }
        }

        private string _nickname=null;
        [ReadOnly(true)]
        public string nickname
        {
            get 
            {
                return _nickname;
            }
            set 
            {
                _nickname = value;
            }
        }


        public override string ToString()
        {
            if (_nickname != null)
                return _nickname;
            return base.ToString();
        }
        #endregion
        #region Constructors
        public DIY_WheelWithArm_RobotEntity()
        {
        }

        /// <summary>
        /// The position argument is not stored; the competition type and front-camera flag are kept
        /// and the component counts are rebuilt.
        /// </summary>
        public DIY_WheelWithArm_RobotEntity(int CT, CS.Math3D.Vector3 position, CS.Base.RobotDesign.RE_Interface re_interface, bool bFrontCam)
        {
            CompetitionType = CT;
            bDriverCam = bFrontCam;
            this._WheelRadius = 0;
            this._re_interface = re_interface;
            this.CreateChidren();
        }


        public void SetWheelRadius(float radius)
        {
            _WheelRadius = radius;
        }

        /// <summary>
        /// The wheel radius is clamped to 0.025 to 0.04, so 0.05 becomes 0.04 and 0.01 becomes
        /// 0.025.
        /// </summary>
        public DIY_WheelWithArm_RobotEntity(CS.Math3D.Vector3 position, CS.Base.RobotDesign.RE_Interface re_interface, float WheelRadius)
        {
            this._WheelRadius = WheelRadius;
            if (_WheelRadius < 0.025)
                _WheelRadius = 0.025f;
            if (_WheelRadius > 0.04)
                _WheelRadius = 0.04f;
            this._re_interface = re_interface;
            this.CreateChidren();
        }
        #endregion



        #region 此段是外框架需要执行的代码,在VISUAL EBUG MODE下不需要执行。从ILeibInterface接口函数IGetRobot_xx
        public void Initialize()
        {
            ImageProc.LoadColorRanges();
        }

        /// <summary>
        /// Writes one frame as raw ints, 240 rows of 320, and needs at least 76800 entries.
        /// </summary>
        private void SaveBMPData(int[] bmp)
        {
            if (bmp == null)
                return;
            // The flag is cleared before writing, so each request saves exactly one frame, even
            // when the write fails.
            if (bSaveBMPData)
            {
                bSaveBMPData = false;
                try
                {
                    using (BinaryWriter writer = new BinaryWriter(File.Open(BMPDataFile, FileMode.Create)))
                    {
                        for (int i = 0; i < 240; i++)
                        {
                            for (int j = 0; j < 320; j++)
                                writer.Write(bmp[(j + i * 320)]);
                        }
                        writer.Close();
                    }

                }
                catch { }
            }
        }

        private BinaryWriter MBMP_Writer = null;
        public bool bSaveBMPData = false;
        private int iSaveMotionBMPDat = 0;
        /// <summary>
        /// Counter-driven recorder: 0 closes any open file, 1 opens it and moves to 2, and each
        /// later call writes one frame.
        /// </summary>
        private void UpdateMotionBMPData(int[] bmp)
        {
            if (iSaveMotionBMPDat == 0)
            {
                if (MBMP_Writer != null)
                {
                    MBMP_Writer.Close();
                    MBMP_Writer = null;
                }
            }
            else if (iSaveMotionBMPDat == 1)
            {
                // Overwrites the file each time recording starts.
                MBMP_Writer = new BinaryWriter(File.Open(MotionBMPDataFile, FileMode.Create));
                iSaveMotionBMPDat = 2;
            }
            else
            {
                // Frames are written for counter values 2 to 2400, 2399 frames in all; the counter
                // then returns to 0 and the next call closes the file.
                iSaveMotionBMPDat++;
                for (int i = 0; i < 240; i++)
                {
                    for (int j = 0; j < 320; j++)
                        MBMP_Writer.Write(bmp[(j + i * 320)]);
                }
                if (iSaveMotionBMPDat > 2400)
                {
                    iSaveMotionBMPDat = 0;
                }
            }

        }
        public void StartSaveMotionBMPData()
        {
            iSaveMotionBMPDat = 1;
        }
        public void StopSaveMotionBMPData()
        {
            iSaveMotionBMPDat = 0;
        }
        /// <summary>
        /// The counter can be 0 while the file is still open, until the next camera frame closes
        /// it.
        /// </summary>
        public bool IsMotionBMPDataStopped()
        {
            if (iSaveMotionBMPDat > 0)
                return false;
            return true;
        }
        public string BMPDataFile = "";
        public string MotionBMPDataFile = "";

        /// <summary>
        /// Runs only in the map-editing application; decoding, display and AI image processing all
        /// happen inside jpg_lock, so ReceiveMSG cannot replace the frame midway.
        /// </summary>
        private void UpdateFrontCamera()
        {
            try
            {
                if (RscSYS.GetDeafault_AppID() != RscSYS.RSCAppID.MapEditing)
                    return;
                lock (jpg_lock)
                {
                    if (mMySensors.JPG_Data == null)
                        return;
                    NetAI_SendBMPtoClient();
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(mMySensors.JPG_Data, 0, mMySensors.JPG_Data_Len);
                    Bitmap bmpFrontCam = new Bitmap(ms);
                    int[] FrontCamBMPData = new int[bmpFrontCam.Width * bmpFrontCam.Height];
                    CopyBitmapToIntArray(bmpFrontCam, FrontCamBMPData);
                    bmpFrontCam.Dispose(); ms.Dispose();
                    if (bShowFrontCam)
                        Proc_FrontCamBMP(FrontCamBMPData);
                    // Image processing with laser data goes only to a loaded library; the network
                    // AI got the raw JPEG and laser array from NetAI_SendBMPtoClient.
                    if (!bNetAI && this._bAILoaded_File)
                    {
                        // Laser entries are copied from index 1 on, so entry 0 of the copy stays
                        // 0.
                        int[] LaserData = new int[mMySensors.LaserData.Length];
                        for (int i = 1; i < mMySensors.LaserData.Length; i++)
                            LaserData[i] = mMySensors.LaserData[i];
                        this._AILoader.ImageProcess(FrontCamBMPData, LaserData, ImgProc_Results);
                        if (bSaveBMPData)
                            SaveBMPData(FrontCamBMPData);
                        UpdateMotionBMPData(FrontCamBMPData);
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Sends the raw JPEG to the remote AI wrapped in FF D8 and FF D9 marker bytes, then sends
        /// the laser array as a separate command frame.
        /// </summary>
        private void NetAI_SendBMPtoClient()
        {
            if (!bNetAI)
                return;

            if (mMySensors.JPG_Data == null)
                return;
            // Four extra bytes: two marker bytes on each side of the JPEG data.
            byte[] buf = new byte[mMySensors.JPG_Data_Len + 4];
            buf[0] = 0xff;
            buf[1] = 0xd8;
            buf[buf.Length - 2] = 0xff;
            buf[buf.Length - 1] = 0xd9;
            for (int i = 0; i < mMySensors.JPG_Data_Len; i++)
                buf[i + 2] = mMySensors.JPG_Data[i];
            ZALVETIA.Rescue.Lib.AI_UDPServer.SendToBot(Team, buf);
            if (_bAICam)
                Send_AIData((int)AI_CMD.SetLaserData, mMySensors.LaserData);
        }
        /// <summary>
        /// 设置所有的传感器数据通过大赛相同的方式
        /// </summary>
        private void Proc_FrontCamBMP(int[] FrontCamBMPData)
        {
            // The pixel array must hold 320×240 values to match the fixed display bitmap.
            ImageProc.Process(FrontCamBMPData);
            BitmapData data = BMP_FC.LockBits(new Rectangle(0, 0, 320, 240), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(FrontCamBMPData, 0, data.Scan0, FrontCamBMPData.Length);
            BMP_FC.UnlockBits(data);
            // A clone is published so the displayed bitmap is a separate object from the buffer
            // reused on the next frame.
            this.FrontCamBMP = (Bitmap)this.BMP_FC.Clone();
        }
        public bool bShowFrontCam = false;
        private int[] ImgProc_Results = new int[128];
        public Bitmap FrontCamBMP = null;
        /// <summary>
        /// Fixed-size display buffer reused on every frame by Proc_FrontCamBMP.
        /// </summary>
        private Bitmap BMP_FC = new Bitmap(320, 240, PixelFormat.Format24bppRgb);
        public ImageProcess ImageProc = new ImageProcess();
        #endregion
    }
}
