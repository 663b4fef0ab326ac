/*
 * Describes a robot's parts. Each RE_Component names a part from COMPONENT_ENUM, up to two logic
 * pins, a value range, a display name and a picture file. RE_Interface is just the list of
 * components.
 */
using System.Collections.Generic;

namespace CS.Base.RobotDesign
{
    public enum LOGIC_PIN
    {
        pin1 = 1, pin2, pin3, pin4, pin5, pin6, pin7, pin8,
        pin9, pin10, pin11, pin12, pin13, pin14, pin15, pin16
    }

    /// <summary>
    /// 机器人部件; 执行器在(PhotoTransducer, VisionBoard)之间, 传感器在(VisionBoard, COMPONENT_NUMBER)之间
    /// </summary>
    public enum COMPONENT_ENUM
    {
        PhotoTransducer = 5,
        Wheel1 = 6,
        /// <summary>
        /// SPEED_L and SPEED_R share values with Wheel1 and Wheel2, so ToString on those values may
        /// give either name.
        /// </summary>
        SPEED_L = 6,
        Wheel2 = 7,
        SPEED_R = 7,
        Wheel3 = 8,
        Wheel4 = 9,
        LED1 = 18,
        DEBUG_ME = 20,
        VisionBoard = 24,
        /// <summary>
        /// Only the first colour sensor has a name; callers reach the others by adding offsets to
        /// this value.
        /// </summary>
        COL_SENSOR_L_RED = 33,
        GPS_X = 45,
        GPS_Y = 46,
        TILT_X = 47,
        TILT_Z = 48,
        COMPASS_Y = 49,
        UART_TEAMMATE_STATE = 50,
        TIME = 51,
        ELAPSED = 52,
        COMPONENT_NUMBER = 53
    }

    public class RE_Component
    {
        public COMPONENT_ENUM Component;
        public LOGIC_PIN Pin1;
        public LOGIC_PIN Pin2;
        public int Max;
        public int Min;
        public string Name1;
        public string PictureFile;
    }

    /// <summary>
    /// 机器人的部件组成
    /// </summary>
    public class RE_Interface
    {
        public List<RE_Component> Components = new List<RE_Component>();
    }
}
