/*
 * Describes a field as a FieldType together with a list of placed objects, each having a centre, a
 * size, a kind and a rotation.
 */
using System.Collections.Generic;
using CS.Base.Doc;

namespace ZALVETIA.Rescue.Map
{
    public enum FieldObjectType
    {
        /// <summary>
        /// NULL is 0 and is the default kind for a new FieldObject; the other members number upward
        /// from 1 in the order they are declared.
        /// </summary>
        NULL = 0,
        ObjectPuzzle,
        ObjectGemRed,
        ObjectGemCyan,
        ObjectGemBlack,
        ObjectObstacle,
        stpReset_Position,
        ObjectRoad,
        RobotStartBlue,
        RobotStartRed,
        TeleportBlue1,
        TeleportBlue2,
        TeleportBlue3,
        TeleportRed1,
        TeleportRed2,
        TeleportRed3,
        ObjectSpecialZone,
        ObjectSwampLand,
        ObjectTrap,
        ObjectWall
    }

    /// <summary>
    /// 场地上的一个对象, 中心(CX, CY), 单位: 米; Direction为90度的个数
    /// </summary>
    public class FieldObject
    {
        public float CX;
        public float CY;
        public float width;
        public float height;
        public FieldObjectType ObjType = FieldObjectType.NULL;
        public int Direction;
    }

    /// <summary>
    /// 场地布局
    /// </summary>
    public class FieldLayout
    {
        /// <summary>
        /// A new layout starts as FieldType.Ori with no objects.
        /// </summary>
        public FieldType FieldType = FieldType.Ori;
        public List<FieldObject> FieldObjects = new List<FieldObject>();
    }
}
