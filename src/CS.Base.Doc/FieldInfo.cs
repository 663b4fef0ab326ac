/*
 * Plain data describing a field: enums for the field kind, gem colour, material and area flags,
 * BoxInfo rectangles and GemInfo entries. FieldInfo collects the boxes, gems, reset points, start
 * poses and teleport poses. The only logic is BoxInfo.rect.
 */
using System.Collections.Generic;
using System.Drawing;
using CS.Math3D;
using ZALVETIA.Rescue.Map;

namespace CS.Base.Doc
{
    public enum FieldType
    {
        Ori = 0,
        Tet = 1
    }

    public enum GemType
    {
        Black = 0,
        Cyan = 1,
        Red = 2
    }

    /// <summary>
    /// 场地各对象的材质
    /// </summary>
    public enum FieldMat
    {
        Base = 0,
        Wall,
        Obstacle,
        ObjectBox,
        TrapIn,
        TrapOut,
        Road,
        SpecialZone,
        SwampLand,
        LightBlue,
        Blue,
        LightRed,
        Red,
        WhiteFrame
    }

    /// <summary>
    /// 地图点的区域类型, 按位组合
    /// </summary>
    public enum GameAreaType
    {
        /// <summary>
        /// Each value is a distinct bit, so one point can carry several types at once; for example,
        /// Obstacle | Trap is 9.
        /// </summary>
        Obstacle = 1,
        ObjectBox = 2,
        SwampLand = 4,
        Trap = 8,
        BlindArea = 16,
        SpecialZone = 32,
        ObjectBoxR = 64
    }

    /// <summary>
    /// 场地上的一个方块, 中心(cx, cz), 单位: 米
    /// </summary>
    public class BoxInfo
    {
        public float cx;
        public float cz;
        public float width;
        public float height;
        public float thickness;
        public float red;
        public float green;
        public float blue;
        public FieldObjectType type = FieldObjectType.NULL;
        public FieldMat fm = FieldMat.Base;

        public BoxInfo() { }

        /// <summary>
        /// This constructor leaves type and fm at their defaults of NULL and Base.
        /// </summary>
        public BoxInfo(float cx, float cz, float width, float height, float thickness, float r, float g, float b)
        {
            this.cx = cx;
            this.cz = cz;
            this.width = width;
            this.height = height;
            this.thickness = thickness;
            red = r;
            green = g;
            blue = b;
        }

        /// <summary>
        /// Recomputed on every read. It turns the centre and size into a top-left rectangle, with
        /// cz on the rectangle's Y axis. For example, centre (0, 0) with size 0.2 × 0.2 gives
        /// (-0.1, -0.1, 0.2, 0.2).
        /// </summary>
        public RectangleF rect
        {
            get { return new RectangleF(cx - width / 2, cz - height / 2, width, height); }
        }
    }

    public class GemInfo
    {
        public float x;
        public float z;
        public GemType type = GemType.Black;
        public int score;
    }

    /// <summary>
    /// 场地信息
    /// </summary>
    public class FieldInfo
    {
        public FieldType type = FieldType.Ori;
        public Vector3 Dimension = new Vector3(2.4f, 1.8f, 0);
        public List<BoxInfo> all_Boxs = new List<BoxInfo>();
        public List<GemInfo> all_gem = new List<GemInfo>();
        public List<Vector4> ResetPt = new List<Vector4>();
        public Vector4 StartPoint_BlueA;
        public Vector4 StartPoint_RedA;
        /// <summary>
        /// Both teleport arrays always have four slots, which start as zero vectors.
        /// </summary>
        public Vector4[] TeleportBlue = new Vector4[4];
        public Vector4[] TeleportRed = new Vector4[4];
    }
}
