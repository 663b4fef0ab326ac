/*
 * Loads a native robot AI library at run time and binds its exported functions to cdecl delegates,
 * using LoadLibrary/GetProcAddress on Windows and dlopen/dlsym elsewhere. LoadAI first unloads any
 * previous library, then looks up each export by name, and any export that is missing leaves its
 * delegate null. Every public wrapper checks its delegate, so calls before loading, after
 * UnLoadAI, or to an absent export do nothing and return 0, an empty string or false. Each
 * instance holds one library handle, and the team name is read once, at load time.
 */
using System;
using System.Runtime.InteropServices;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// 装载机器人的AI动态库(Windows: LoadLibrary, 其它: dlopen); 未装载时各调用不做事, 返回默认值
    /// </summary>
    public class AILoader
    {
        /// <summary>
        /// These delegate shapes must match the native export signatures exactly; int[] parameters
        /// are marshalled as pointers to the array data.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void IntArg(int val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int IntRet();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr StrRet();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ArrayArg(int[] data, int n);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ThreeInt(int a, int b, int c);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void FourInt(int a, int b, int c, int d);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void ImageArg(int[] bmp, int[] laser, int[] results);

        [DllImport("kernel32", EntryPoint = "LoadLibrary")] static extern IntPtr WinLoad(string file);
        [DllImport("kernel32", EntryPoint = "GetProcAddress")] static extern IntPtr WinSym(IntPtr lib, string name);
        [DllImport("kernel32", EntryPoint = "FreeLibrary")] static extern bool WinFree(IntPtr lib);
        [DllImport("libdl.so.2", EntryPoint = "dlopen")] static extern IntPtr DlOpen(string file, int flags);
        [DllImport("libdl.so.2", EntryPoint = "dlsym")] static extern IntPtr DlSym(IntPtr lib, string name);
        [DllImport("libdl.so.2", EntryPoint = "dlclose")] static extern int DlClose(IntPtr lib);

        /// <summary>
        /// This is decided once per process, and any platform other than Win32NT goes through
        /// libdl.so.2.
        /// </summary>
        static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        IntPtr _lib = IntPtr.Zero;
        IntArg _SetTeamID, _SetGameID;
        IntRet _GetGameID, _GetTeleport, _gGetMySMS;
        StrRet _GetTeamName, _GetDebugInfo;
        ArrayArg _SetSensorData, _GetActuatorCommand;
        ThreeInt _SetSuperObj, _gUpdateRobInfo;
        FourInt _gUpdateObjectInfo;
        ImageArg _ImageProcess;

        public string TeamName = null;

        /// <summary>
        /// Resolves an export by name in the current library and returns null instead of throwing
        /// when it is absent, which lets each wrapper skip a missing function.
        /// </summary>
        T Get<T>(string name) where T : class
        {
            IntPtr p = IsWindows ? WinSym(_lib, name) : DlSym(_lib, name);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        public bool LoadAI(string file)
        {
            UnLoadAI();
            // Flag 2 is RTLD_NOW for dlopen, so symbols are resolved when the library is opened.
            _lib = IsWindows ? WinLoad(file) : DlOpen(file, 2);
            // By this point the old library is already released and every delegate is null, so a
            // failed load leaves the instance behaving as if nothing were loaded.
            if (_lib == IntPtr.Zero)
                return false;
            _SetTeamID = Get<IntArg>("SetTeamID");
            _SetGameID = Get<IntArg>("SetGameID");
            _GetGameID = Get<IntRet>("GetGameID");
            _GetTeleport = Get<IntRet>("GetTeleport");
            _gGetMySMS = Get<IntRet>("gGetMySMS");
            _GetTeamName = Get<StrRet>("GetTeamName");
            _GetDebugInfo = Get<StrRet>("GetDebugInfo");
            _SetSensorData = Get<ArrayArg>("SetSensorData");
            _GetActuatorCommand = Get<ArrayArg>("GetActuatorCommand");
            _SetSuperObj = Get<ThreeInt>("SetSuperObj");
            _gUpdateRobInfo = Get<ThreeInt>("gUpdateRobInfo");
            _gUpdateObjectInfo = Get<FourInt>("gUpdateObjectInfo");
            _ImageProcess = Get<ImageArg>("ImageProcess");
            // The returned pointer is read as an ANSI string up to its terminating zero; a library
            // without GetTeamName leaves TeamName null.
            TeamName = _GetTeamName == null ? null : Marshal.PtrToStringAnsi(_GetTeamName());
            return true;
        }

        /// <summary>
        /// 装载Python宿主库, 它运行同名的.py文件
        /// </summary>
        public bool LoadAI_PyDLL_RSC(string file, int mode)
        {
            // Passes straight to LoadAI, so it follows the same unload-then-bind steps and returns
            // the same result.
            return LoadAI(file);
        }

        public void UnLoadAI()
        {
            // Only a nonzero handle is released, so repeated calls, or calls before any load, just
            // clear the fields.
            if (_lib != IntPtr.Zero)
            {
                if (IsWindows) WinFree(_lib); else DlClose(_lib);
            }
            // The delegates must be cleared because their function pointers point into the freed
            // library, and the wrappers' null checks depend on them being null.
            _lib = IntPtr.Zero;
            _SetTeamID = _SetGameID = null;
            _GetGameID = _GetTeleport = _gGetMySMS = null;
            _GetTeamName = _GetDebugInfo = null;
            _SetSensorData = _GetActuatorCommand = null;
            _SetSuperObj = _gUpdateRobInfo = null;
            _gUpdateObjectInfo = null;
            _ImageProcess = null;
        }

        public void SetTeamID(int id) { if (_SetTeamID != null) _SetTeamID(id); }
        public void SetGameID(int id) { if (_SetGameID != null) _SetGameID(id); }
        /// <summary>
        /// A missing export reads as 0 here and in the next two getters.
        /// </summary>
        public int GetGameID() { return _GetGameID == null ? 0 : _GetGameID(); }
        public int GetTeleport() { return _GetTeleport == null ? 0 : _GetTeleport(); }
        public int gGetMySMS() { return _gGetMySMS == null ? 0 : _gGetMySMS(); }

        public string GetDebugInfo()
        {
            return _GetDebugInfo == null ? "" : Marshal.PtrToStringAnsi(_GetDebugInfo());
        }

        /// <summary>
        /// data.Length is evaluated only inside the check, so a null array throws only when the
        /// export is bound.
        /// </summary>
        public void SetSensorData(int[] data) { if (_SetSensorData != null) _SetSensorData(data, data.Length); }

        /// <summary>
        /// The native side fills command in place, given command.Length as the count; false means
        /// no export is bound and command is left untouched.
        /// </summary>
        public bool GetActuatorCommand(int[] command)
        {
            if (_GetActuatorCommand == null)
                return false;
            _GetActuatorCommand(command, command.Length);
            return true;
        }

        public void SetSuperObj(int x, int y, int num) { if (_SetSuperObj != null) _SetSuperObj(x, y, num); }
        public void gUpdateRobInfo(int sms, int x, int y) { if (_gUpdateRobInfo != null) _gUpdateRobInfo(sms, x, y); }
        public void gUpdateObjectInfo(int x, int y, int state, int duration) { if (_gUpdateObjectInfo != null) _gUpdateObjectInfo(x, y, state, duration); }
        /// <summary>
        /// All three arrays go straight to the native export, which works on them in place; no
        /// lengths are passed with them.
        /// </summary>
        public void ImageProcess(int[] bmp, int[] laser, int[] results) { if (_ImageProcess != null) _ImageProcess(bmp, laser, results); }
    }
}
