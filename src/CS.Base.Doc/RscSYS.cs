/*
 * Process-wide settings held in mutable static fields: the running app id and the asset bundle
 * name. Show picks the English or Chinese text by the UI culture's two-letter language code and
 * displays it in a message box.
 */
using System.Globalization;
using System.Windows.Forms;

namespace CS.Base.Doc
{
    public static class RscSYS
    {
        public enum RSCAppID
        {
            MapEditing = 0
        }

        /// <summary>
        /// 正在运行的程序, 由平台设置
        /// </summary>
        public static RSCAppID Default_AppID = RSCAppID.MapEditing;

        /// <summary>
        /// 随模型一起发送给仿真器的资源包名
        /// </summary>
        public static string U3D_AssetBundle_Name = "rescue";

        public static RSCAppID GetDeafault_AppID()
        {
            return Default_AppID;
        }

        /// <summary>
        /// 按界面语言显示英文或中文信息
        /// </summary>
        public static void Show(string english, string chinese)
        {
            bool zh = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
            MessageBox.Show(zh ? chinese : english);
        }
    }
}
