/*
 * Plays one music file through the Windows MCI command-string interface in winmm.dll. Each
 * instance sends open, play, pause, resume and close commands under its own alias. Alongside those
 * commands it keeps a play state that Start, Play, Pause, Resume and Stop update. Start opens the
 * file under the alias, so Play acts on a file only after a successful Start.
 */
using System;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;

namespace ZALVETIA.Rescue.Lib
{
	/// <summary>
	/// Plays a music file through the Windows multimedia interface.
	/// </summary>
	public class RE_MusicPlayer
	{
		private string _nickname;
		private string _MusicFileName;
		private bool _bLoop=false;
		[DllImport("winmm.dll")] 
		private static   extern   long   mciSendString(string strCommand, StringBuilder strReturn,int iReturnLength, IntPtr hwndCallback);
		private string _command;
		private static int _players=0;
		/// <summary>
		/// A shared counter, incremented atomically, gives each instance a distinct alias, so
		/// several players can hold their own open files in MCI at once.
		/// </summary>
		private string _alias="MediaFile"+System.Threading.Interlocked.Increment(ref _players);
		private int _MyActionID=-1;
		public RE_MusicPlayer(string music_filename)
		{

			_MusicFileName=music_filename;
		}

		public string nickname
		{
			get{return _nickname;}
			set{_nickname=value;}
		}

		public override string ToString()
		{
			if(_nickname!=null)return _nickname; else return base.ToString ();
		}

		[CategoryAttribute("MusicPlayer")]
		[DescriptionAttribute("The music File.")]
		public string MusicFileName
		{
			get{return _MusicFileName;}
			set{_MusicFileName=value;}
		}
		
		public bool bLoop
		{
			get{return _bLoop;}
			set{_bLoop=value;}
		}

		#region 多媒体操作

		/// <summary>
		/// close the midia_file.
		/// </summary>
		private void MClose()
		{
			_command = "close "+_alias;
			mciSendString(_command, null, 0, IntPtr.Zero);
		}
 
		/// <summary>
		/// open the midia_file
		/// </summary>
		/// <param name="sFileName"></param>
		private void MOpen(string sFileName)
		{
			// The path is quoted so that a file name with spaces stays one argument.
			_command = "open \"" + sFileName + "\" type mpegvideo alias "+_alias;
			mciSendString(_command, null, 0, IntPtr.Zero);
		}

		/// <summary>
		/// pause the player.
		/// </summary>
		private void MPause()
		{	
			_command = "pause "+_alias;
			mciSendString(_command, null, 0, IntPtr.Zero);
		}

		/// <summary>
		/// resume the player.
		/// </summary>
		private void MResume()
		{	
			_command = "resume "+_alias;
			mciSendString(_command, null, 0, IntPtr.Zero);
		}

		/// <summary>
		/// start to play.
		/// </summary>
		/// <param name="loop">roop mode.</param>
		private void Play( bool loop)
		{
			_command = "play "+_alias;
			// Repeat follows the bLoop property; REPEAT makes MCI restart playback at the end of
			// the file.
			if (_bLoop) _command += " REPEAT";
			mciSendString(_command, null, 0, IntPtr.Zero);
		}

		#endregion
		private PlayState play_state=PlayState.Stop;

		#region Player Functions

		public int MyActionID
		{
			get{return _MyActionID;}
		}

		public PlayState GetPlayState()
		{
			return play_state;
		}


		/// <summary>
		/// Marks the player as Playing and records the action ID without sending any MCI command.
		/// </summary>
		public void NewAction(int ActionID)
		{
			
			play_state=PlayState.Playing;
			_MyActionID=ActionID;
		}

		/// <summary>
		/// Returns false without touching the device if no file name is set or the file is missing.
		/// Otherwise it closes any earlier file under this alias before opening the new one, and
		/// leaves the state at Stop.
		/// </summary>
		public bool Start()
		{
			if(_MusicFileName==null) return false;
			if(!System.IO .File.Exists(_MusicFileName)) return false;
			MClose();
			MOpen(_MusicFileName);
			play_state=PlayState.Stop;
			return true;
		}
		public void Stop()
		{
			play_state=PlayState.Stop;
			MClose();
		}

		public void Pause()
		{
			MPause();
			play_state=PlayState.Pause;
		}

		/// <summary>
		/// The resume command is always sent, but the state changes only from Pause to Playing.
		/// </summary>
		public void Resume()
		{
			MResume();
			if (play_state==PlayState.Pause) play_state=PlayState.Playing;
		}

		/// <summary>
		/// A paused file is resumed rather than restarted; in any other state a play command is
		/// issued.
		/// </summary>
		public void Play()
		{
			if (play_state==PlayState.Pause) 
				MResume();
			else
				Play(_bLoop);
			play_state=PlayState.Playing;
		}
		#endregion



	}
}
