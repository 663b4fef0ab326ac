/*
 * Represents one physical wheeled robot reached through a port managed by CsDevManager. The
 * constructor reads the component list of an RE_Interface and records which components exist,
 * their limits and names, how many count as actuators and sensors, and which motor index each
 * wheel uses. Commands are built as short char frames that share a header and are sent through
 * CsDevManager. Replies arrive in MyParsePacket, the callback that Connect registers, and update
 * the play state, the AI values and the sensor table that GetData reads. ReSendCmd, when called
 * repeatedly, repeats the game-state packet and tracks whether replies keep coming.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using CS.Base.RobotDesign;
using CS.Device;
using CS.Base.Param;


namespace ZALVETIA.Rescue.Lib
{
	/// <summary>
	/// The Class of a basic robot moving by wheels.
	/// </summary>
	public class WheelBot_Real : BRASAREL_Entity
	{
		#region Robot-Defined Members

		string _nickname;
		string _MyID;
		CS.Device.ComPara _portPara;
		int _GameID= 0;
		int _AI_Mode = 1;//master/second

		
		bool _bLogoMotor=false;
		/// <summary>
		/// Per-component tables indexed by the COMPONENT_ENUM value, filled by the constructor for
		/// each component the interface lists.
		/// </summary>
		int[] _CompMax = new int[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
		int[] _CompMin = new int[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
		string[] _CompName = new string[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
		string[] _CompPicturName = new string[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
		System.Guid _IntefaceID;
		RE_Interface _re_interface=null;
		bool[] _bComponent = new bool[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
		/// <summary>
		/// Actuators are components strictly between PhotoTransducer and VisionBoard, and sensors
		/// are those after VisionBoard; the sensor count sizes GetData's output and is checked
		/// against incoming 's' packets.
		/// </summary>
		int _SensorPara_Num;
		int _ActuatorPara_Num;
		/// <summary>
		/// Motor index per wheel, derived from its pins in the constructor; it stays 0 when the
		/// wheel is absent or its Pin1 is outside the handled ranges.
		/// </summary>
		int _WheelID_1=0;
		int _WheelID_2=0;
		int _WheelID_3=0;
		int _WheelID_4=0;
		/// <summary>
		/// Last packet ID received and last ID sent in 'P' packets; both start at 48, the character
		/// '0', and send_px_id cycles through 48..122.
		/// </summary>
		public byte recv_pk_id=48;
		public byte send_px_id=48;
		/// <summary>
		/// Latest readings indexed by COMPONENT_ENUM; 's' packets fill the sensor slots and 'p'
		/// packets fill the TIME slot.
		/// </summary>
		int[] mSensorValues = new Int32[(int)COMPONENT_ENUM.COMPONENT_NUMBER];
		/// <summary>
		/// Remaining transmissions of the current game-state packet; see SetAIGameState.
		/// </summary>
		int iReSendCount=0;
		int BotTime;

		public WheelBot_Real()
		{
		}

		public WheelBot_Real(string NickName, CS.Device.ComPara PortPara, string ID,RE_Interface re_interface)
		{
			_re_interface=re_interface;
			for (int i=0;i<(int)COMPONENT_ENUM.COMPONENT_NUMBER;i++)	_bComponent[i]=false;
			_SensorPara_Num = 0;
			_ActuatorPara_Num = 0;
			foreach (RE_Component comp in re_interface.Components)
			{
				// A Pin1 in pin13..pin16 on any actuator sets bLogoMotor.
				if (comp.Component>COMPONENT_ENUM.PhotoTransducer && comp.Component<COMPONENT_ENUM.VisionBoard)
				{
					_ActuatorPara_Num++;
					if(comp.Pin1>=LOGIC_PIN.pin13 && comp.Pin1<=LOGIC_PIN.pin16) _bLogoMotor=true;
					// For pin13..pin16 the wheel index is the offset from pin13; for pin1..pin7 it
					// is the offset from pin1, halved when Pin2 lies after pin1 up to pin8, so a
					// Pin1 four values past pin1 with such a Pin2 gives 4/2 = 2.
					if(comp.Component==COMPONENT_ENUM.Wheel1)
					{
						if(comp.Pin1>=LOGIC_PIN.pin13 && comp.Pin1<=LOGIC_PIN.pin16) _WheelID_1=comp.Pin1-LOGIC_PIN.pin13;
						if(comp.Pin1>=LOGIC_PIN.pin1 && comp.Pin1<=LOGIC_PIN.pin7)
						{
							_WheelID_1=comp.Pin1-LOGIC_PIN.pin1;
							if(comp.Pin2>LOGIC_PIN.pin1 && comp.Pin2<=LOGIC_PIN.pin8) _WheelID_1=_WheelID_1/2;
						}
					}
					if(comp.Component==COMPONENT_ENUM.Wheel2)
					{
						if(comp.Pin1>=LOGIC_PIN.pin13 && comp.Pin1<=LOGIC_PIN.pin16) _WheelID_2=comp.Pin1-LOGIC_PIN.pin13;
						if(comp.Pin1>=LOGIC_PIN.pin1 && comp.Pin1<=LOGIC_PIN.pin7)
						{
							_WheelID_2=comp.Pin1-LOGIC_PIN.pin1;
							if(comp.Pin2>LOGIC_PIN.pin1 && comp.Pin2<=LOGIC_PIN.pin8) _WheelID_2=_WheelID_2/2;
						}
					}
					if(comp.Component==COMPONENT_ENUM.Wheel3)
					{
						if(comp.Pin1>=LOGIC_PIN.pin13 && comp.Pin1<=LOGIC_PIN.pin16) _WheelID_3=comp.Pin1-LOGIC_PIN.pin13;
						if(comp.Pin1>=LOGIC_PIN.pin1 && comp.Pin1<=LOGIC_PIN.pin7)
						{
							_WheelID_3=comp.Pin1-LOGIC_PIN.pin1;
							if(comp.Pin2>LOGIC_PIN.pin1 && comp.Pin2<=LOGIC_PIN.pin8) _WheelID_3=_WheelID_3/2;
						}
					}
					if(comp.Component==COMPONENT_ENUM.Wheel4)
					{
						if(comp.Pin1>=LOGIC_PIN.pin13 && comp.Pin1<=LOGIC_PIN.pin16) _WheelID_4=comp.Pin1-LOGIC_PIN.pin13;
						if(comp.Pin1>=LOGIC_PIN.pin1 && comp.Pin1<=LOGIC_PIN.pin7)
						{
							_WheelID_4=comp.Pin1-LOGIC_PIN.pin1;
							if(comp.Pin2>LOGIC_PIN.pin1 && comp.Pin2<=LOGIC_PIN.pin8) _WheelID_4=_WheelID_4/2;
						}
					}

				}
				// Every listed component of any class is then marked present, and its limits, name
				// and picture are stored; a component listed twice overwrites the earlier values.
				if (comp.Component>COMPONENT_ENUM.VisionBoard && comp.Component<COMPONENT_ENUM.COMPONENT_NUMBER)_SensorPara_Num++;
				_bComponent[(int)comp.Component]=true;
				_CompMax[(int)comp.Component]=comp.Max;
				_CompMin[(int)comp.Component]=comp.Min;
				_CompName[(int)comp.Component]=comp.Name1;
				_CompPicturName[(int)comp.Component]=comp.PictureFile;
			}

			_nickname = NickName;		
			_portPara = PortPara;
			MyID = ID;
		}

		[ReadOnly(true)]
		public string nickname
		{
			get{return _nickname;}
			set{_nickname=value;}
		}

		public override string ToString()
		{
			if(_nickname!=null)return _nickname;
			else return base.ToString ();
		}
		[ReadOnly(true)]
		public string MyID
		{
			get{return _MyID;}
			set{_MyID=value;}
		}

		[ReadOnly(true)]
        public ComPara portPara
		{
			get{return _portPara;}
			set{_portPara=value;}
		}

		[ReadOnly(true)]
		public int GameID
		{
			get{return _GameID;}
			set{_GameID=value;}
		}

		[ReadOnly(true)]
		public int AI_Mode
		{
			get{return _AI_Mode;}
			set{_AI_Mode=value;}
		}

		[ReadOnly(false)]
		public bool bLogoMotor
		{
			get{return _bLogoMotor;}
			set{_bLogoMotor=value;}
		}
		
		[Browsable(false)]
		public System.Int32[] CompMax
		{
			get{return _CompMax;}
			set{_CompMax=value;}
		}

		[Browsable(false)]
		public System.Int32[] CompMin
		{
			get{return _CompMin;}
			set{_CompMin=value;}
		}
		[Browsable(false)]
		public System.String[] CompName
		{
			get{return _CompName;}
			set{_CompName=value;}
		}
		[Browsable(false)]
		public System.String[] CompPicturName
		{
			get{return _CompPicturName;}
			set{_CompPicturName=value;}
		}
		public System.Guid IntefaceID
		{
			get{return _IntefaceID;}
			set{_IntefaceID=value;}
		}
		public RE_Interface Get_RE_Interface()
		{
			return _re_interface;
		}
		[Browsable(false)]
		public System.Boolean[] bComponent
		{
			get{return _bComponent;}
			set{_bComponent=value;}
		}
		[Browsable(false)]
		public System.Int32 SensorPara_Num
		{
			get{return _SensorPara_Num;}
			set{_SensorPara_Num=value;}
		}
		[Browsable(false)]
		public System.Int32 ActuatorPara_Num
		{
			get{return _ActuatorPara_Num;}
			set{_ActuatorPara_Num=value;}
		}
		[Browsable(false)]
		public System.Int32 WheelID_1
		{
			get{return _WheelID_1;}
			set{_WheelID_1=value;}
		}
		[Browsable(false)]
		public System.Int32 WheelID_2
		{
			get{return _WheelID_2;}
			set{_WheelID_2=value;}
		}

		[Browsable(false)]
		public System.Int32 WheelID_3
		{
			get{return _WheelID_3;}
			set{_WheelID_3=value;}
		}
		[Browsable(false)]
		public System.Int32 WheelID_4
		{
			get{return _WheelID_4;}
			set{_WheelID_4=value;}
		}

		/// <summary>
		/// Copies the readings of present sensor components, in enum order after VisionBoard, into
		/// an array of SensorPara_Num entries. Returns false and stops early if more components are
		/// marked present than that count, which can happen once bComponent or SensorPara_Num is
		/// replaced through its setter.
		/// </summary>
		public bool GetData(out int[] data)
		{
			int j=-1;
			data=new int[_SensorPara_Num];
			for (int i=(int)COMPONENT_ENUM.VisionBoard+1;i<(int)COMPONENT_ENUM.COMPONENT_NUMBER;i++)
			{
				if (bComponent[i])
				{
					j++;
					if(j>=_SensorPara_Num) return false;
					data[j]=mSensorValues[i];
				}
			}
			return true;
		}

		#endregion

		#region Driver I/O

		void SendCommand( char[] cmd)
		{
			CsDevManager.Send(_portPara,cmd);
		}

		/// <summary>
		/// Writes '&lt;', '!' and the first six characters of MyID into slots 0-7, so every command
		/// payload starts at index 8. MyID must have at least six characters or this throws.
		/// </summary>
		void SetHead(ref char[] ch)
		{
			ch[0]='<';
			ch[1]='!';
			ch[2]=MyID[0];
			ch[3]=MyID[1];
			ch[4]=MyID[2];
			ch[5]=MyID[3];
			ch[6]=MyID[4];
			ch[7]=MyID[5];
		}


		/// <summary>
		/// Encodes each speed as two characters, tens then units, each offset by 53, between the
		/// 'V' and the closing '!&gt;'. For a left speed of 37 and a right speed of 5, the four
		/// payload characters are 53+3, 53+7, 53+0 and 53+5.
		/// </summary>
		public void SetSpeed( int left_speed, int right_speed)
		{
			char[] cmd_buf=new char[15];
			SetHead(ref cmd_buf);
			cmd_buf[8]='V';

			cmd_buf[9]=(char)(53+left_speed/10);
			cmd_buf[10]=(char)(53+left_speed%10);

			cmd_buf[11]=(char)(53+right_speed/10);
			cmd_buf[12]=(char)(53+right_speed%10);
			cmd_buf[13]='!';
			cmd_buf[14]='>';
			CS.Device.CsDevManager.Send(_portPara,cmd_buf);
		}


		/// <summary>
		/// The LED number and the state are each sent as one character offset by 48, so values 0-9
		/// become the digits '0'-'9'.
		/// </summary>
		public void SetLED(int LED,int state)
		{
			char[] cmd_buf=new char[13];
            //<!L20!>
			SetHead(ref cmd_buf);
			cmd_buf[8]='L';
			cmd_buf[9]=(char)(48+LED);
            cmd_buf[10]=(char)(48+state);
			cmd_buf[11]='!';
			cmd_buf[12]='>';
			CS.Device.CsDevManager.Send(_portPara,cmd_buf);
		}


		/// <summary>
		/// With bNew the packet ID advances, wrapping from 122 back to 48, and the resend counter
		/// is set to 12. Each call decrements the counter and sends only while it stays above zero.
		/// One new state plus ten later calls from ReSendCmd therefore give eleven transmissions,
		/// and after that the packet stops.
		/// </summary>
		public void SetAIGameState(bool bNew)
		{
			char[] cmd_buf=new char[17];
			SetHead(ref cmd_buf);
			if(bNew)
			{	iReSendCount=12;
				send_px_id++;
				if(send_px_id>122) send_px_id=48;
			}
			iReSendCount--;
			if (iReSendCount <=0) return;

			cmd_buf[8]='P';
			cmd_buf[9]=(char)send_px_id;
			cmd_buf[10]=(char)(48+AI_Mode);//AI_MODE
			// GameID, AI_Mode and play_state each take one character offset by 48, so single-digit
			// values map to '0'-'9'.
			cmd_buf[11]=(char)(GameID+48);
			cmd_buf[12]=(char)(48+(int)play_state);//play_state
			cmd_buf[13]='!';
			cmd_buf[14]='>';

			CS.Device.CsDevManager.Send(_portPara,cmd_buf);
		}


		public void UpdateSensors()
		{
			char[] cmd_buf=new char[11];
			SetHead(ref cmd_buf);
			cmd_buf[8]='S';
            cmd_buf[9]='!';
            cmd_buf[10]='>';
			CS.Device.CsDevManager.Send(_portPara,cmd_buf);
		}

		
		bool _bConnected=false;
		
		public bool bConnected{get{return _bConnected;}}//for show info only
		bool _bCommunicating=false;
		public bool bCommunicating{get{return _bCommunicating;}}//for show info only
		

		/// <summary>
		/// Opens the port for this ID and registers MyParsePacket as the callback for incoming
		/// packets; bConnected mirrors the result.
		/// </summary>
		public bool Connect()
		{
			bool bRet= CS.Device.CsDevManager.Open(_portPara, MyID, new CS.Device.ParsePacket( MyParsePacket ) );
			if(bRet) _bConnected=true;
			else _bConnected=false;
			return bRet;
		}

        /// <summary>
        /// Same as Connect(), after the stored port and ID are replaced.
        /// </summary>
        public bool Connect(ComPara port,string ID)
		{
			_portPara=port;
            MyID = ID;
            bool bRet= CS.Device.CsDevManager.Open(_portPara, MyID, new CS.Device.ParsePacket( MyParsePacket ) );
			if(bRet) _bConnected=true;
			else _bConnected=false;
			return bRet;
		}

	

		/// <summary>
		/// Clears both status flags before closing and returns CsDevManager's result unchanged.
		/// </summary>
		public int Close()
		{
			_bConnected=false;_bCommunicating=false;
			return CS.Device.CsDevManager.Close(_portPara,MyID);
		}

		public void GetPortInfo(out string ID, out CS.Device.ComPara Port)
		{
			ID=MyID;
			Port=portPara;
		}

		public string GetID()
		{
			return MyID;
		}

		public int WaitCount=0;
		/// <summary>
		/// Counts consecutive calls made while the state is Wating and resets the count on any
		/// other state; the count is also passed back through wait_count.
		/// </summary>
		public PlayState GetPlayState(ref int wait_count)
		{
			if(play_state==PlayState.Wating)
			{
				WaitCount++;
			}
			else WaitCount=0;
			wait_count=WaitCount;
			return play_state;
		}

		public int AI_Teleport=0;
		public int GetTeleport()
		{
			return AI_Teleport;
		}

		
		public int AI_LED=0;

		public int AI_LSpeed=0;
		public int AI_RSpeed=0;
		public int AI_MyState=0;
		public int AI_TeammateInfo=0;
		/// <summary>
		/// MyParsePacket bumps the receive counter on a new packet ID or a changed AI_MyState, and
		/// bumps the send counter on a new feedback ID.
		/// </summary>
		public int AI_SendPactet_Num=0;
		public int AI_RecvPactet_Num=0;
		public bool bIsInfoChanged=false;
		public byte Feedback_RecvPacketID=0;
		PlayState play_state=PlayState.Stop;

		/// <summary>
		/// Decodes a two-character base-64 number in which each character is offset by 48: '1','2'
		/// gives 1*64+2 = 66. Pairs in '0'..'o' cover 0..4095.
		/// </summary>
		int GenNumber(char high,char low)//char pair to int
		{
			return (high-48)*64+(low-48);
		}
	
		/// <summary>
		/// Inverse of GenNumber: 66 becomes '1','2'. Only values 0..4095 round-trip.
		/// </summary>
		void SetNumber(int val,ref char high,ref char low)
		{
			high=(char)(val/64+48);
			low=(char)(val%64+48);
		}

		/// <summary>
		/// Any packet marks the link as communicating and resets the silence counter that ReSendCmd
		/// uses; the first character selects the handler.
		/// </summary>
		public void MyParsePacket( char[] packet )
		{
			_bCommunicating=true;
			NoPacketCount=0;
			switch (packet[0]) 
			{
				case 'p': // packet!
					#region
					try	
					{
						// A 'p' packet needs at least nine characters: type, packet ID, AI mode, a
						// slot not read here, play state, two state characters, teleport and
						// feedback ID.
						if(packet.Length<9) 
						{
							break;
						}

						// Mode and play state are taken only from a packet whose ID differs from
						// the last one, so repeats don't overwrite them; out-of-range values are
						// ignored.
						if(recv_pk_id!= packet[1])
						{
							int iTemp;
							iTemp=packet[2]-48;//AI_Mode
							if(iTemp>=0 && iTemp<=2)
								_AI_Mode=iTemp;

							iTemp=packet[4]-48;//play_state
							if(iTemp>=0 && iTemp<=3)
								play_state=(PlayState)iTemp;

							recv_pk_id=(byte)packet[1];
							AI_RecvPactet_Num++;
						}
						
						// AI_MyState and the teleport value are refreshed from every 'p' packet; a
						// changed state also raises bIsInfoChanged.
						if(AI_MyState!=GenNumber(packet[5],packet[6]))	
						{	
							AI_RecvPactet_Num++;
							bIsInfoChanged=true;
						}
						AI_MyState=GenNumber(packet[5],packet[6]);
						AI_Teleport=packet[7]-48;						

						if(Feedback_RecvPacketID!=packet[8]) AI_SendPactet_Num++;
						// The time pair in slots 9-10 is stored in the TIME sensor slot scaled by
						// 100, so '0','5' gives 5 and a reading of 500.
						if(packet.Length>10)//also refresh time
						{
							BotTime=GenNumber(packet[9],packet[10]);
							mSensorValues[(int)COMPONENT_ENUM.TIME]= BotTime*100;
						}
						Feedback_RecvPacketID=(byte)packet[8];
					}
					catch
					{
						System.Windows.Forms.MessageBox.Show("Command P");
					}
					#endregion
                    break;
                    #region
                    case 's':

					try	
					{
						// The count character must equal SensorPara_Num minus one, and two
						// characters follow per value, so the total length must be exactly
						// 2*SensorPara_Num. With 4 sensors the count is '3' and the length is 8.
						// Packets that don't match are dropped silently.
						int PackageCompNum=packet[1]-48;
						if(PackageCompNum!=_SensorPara_Num-1)
						{							
							break;
						}

						if(packet.Length !=2*_SensorPara_Num)
						{
							break;
						}

						int[] Temp_mSensorValues=new int[_SensorPara_Num];
						for (int i=0;i<PackageCompNum;i++)
						{
							Temp_mSensorValues[i]=GenNumber(packet[2*i+2],packet[2*i+3]);
						}

						// Values go in enum order to the present sensor slots after VisionBoard;
						// TIME is skipped here because 'p' packets update it.
						int j=-1;
						for (int i=(int)COMPONENT_ENUM.VisionBoard+1;i<(int)COMPONENT_ENUM.COMPONENT_NUMBER;i++)
						{
							if(i==(int)COMPONENT_ENUM.TIME)
							{
								continue;
							}
							if (bComponent[i])
							{							
								j++;									
                                mSensorValues[i] = Temp_mSensorValues[j];
							}
						}
					}
					catch
					{
					}
                    #endregion
                    break;

			}

		}

		#endregion
		
		/// <summary>
		/// Stop, Pause, Start and Play each set the local play state and push it at once as a new
		/// game-state packet; Start leaves the robot in Pause and, like Stop, clears AI_Teleport.
		/// </summary>
		public void Stop()
		{
			AI_Teleport=0;
			play_state=PlayState.Stop;
			SetAIGameState(true);
		}
		public void Pause()
		{
			play_state=PlayState.Pause;
			SetAIGameState(true);
		}

		public void Start()
		{
			AI_Teleport=0;			
			play_state=PlayState.Pause;
			SetAIGameState(true);
		}

		public void Play()
		{
			play_state=PlayState.Playing;
			SetAIGameState(true);
		}
		#region Movement Functions

		/// <summary>
		/// Action ID recorded by NewAction; it is -1 until one is set.
		/// </summary>
		private int _MyActionID=-1;
		public int MyActionID
		{
			get{return _MyActionID;}
		}
		public void NewAction(int ActionID)
		{
			_MyActionID=ActionID;
		}

		#endregion

		/// <summary>
		/// Time of the last periodic resend, and the number of resend ticks since the last received
		/// packet.
		/// </summary>
		DateTime preTime=DateTime.Now;
        int NoPacketCount=0;
		/// <summary>
		/// Does nothing while disconnected. At most once per 100 ms it counts a tick and calls
		/// SetAIGameState(false), which transmits only while the resend counter lasts. More than
		/// six ticks without a packet, about 0.7 s when called often, clear bCommunicating until
		/// MyParsePacket sets it again.
		/// </summary>
		public void ReSendCmd() //regularly resend the game info even when unchanged
		{
			if(!bConnected) return;
			if((DateTime.Now-preTime).TotalMilliseconds>100) //100ms
			{
                NoPacketCount++;
				SetAIGameState(false);
                preTime=DateTime.Now;
			}
            if(NoPacketCount>6) _bCommunicating = false;
		}
	}
}
