/*
 * Represents a gem entity that carries a GemType and is placed through the inherited Position.
 */
using CS.Base.Core;
using ZALVETIA.Rescue.Lib;
using CS.Math3D;
using CS.Base.Doc;


// namespace的名字不可修改
namespace ZALVETIA.Rescue.Lib
{
    public class RE_GEM : BRASAREL_Entity
    {
        private GemType _gem_type = GemType.Black;

        public string errorString;
        /// <summary>
        /// 宝石类构造函数
        /// </summary>
        /// <param name="intialPos">宝石位置</param>
        /// <param name="rot">宝石方向</param>
        /// <param name="type">宝石类型</param>
        /// <param name="ObjFile">宝石使用的UNITY模型名</param>
        public RE_GEM(Vector3 intialPos, Vector3 rot, GemType type, string ObjFile)
        {

            // The type is stored before Create, which gets the type's name as its second argument;
            // the parameterless constructor skips Create and leaves the type Black.
            _gem_type = type;
            Create(ObjFile, type.ToString(), intialPos, rot);
        }
        public RE_GEM() { }

        public GemType gem_type
        {
            get { return _gem_type; }
            set { _gem_type = value; }
        }
     
        public void SetPose(Vector3 pos)
        {
            Position = pos;
        }
    }
}
