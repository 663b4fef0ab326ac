/*
 * Recolours camera pixels using a table of RGB ranges read from a text file in the program's base
 * directory. LoadColorRanges must run before Process can change any pixel, and each call replaces
 * the whole table. Process walks the ARGB array in place and paints each pixel with the mark of
 * the first range that contains it, with inclusive bounds; pixels that match no range stay as they
 * were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// 前置摄像头图像处理: 落在某颜色范围内的像素标成该范围的颜色
    /// </summary>
    public class ImageProcess
    {
        public const string ColorRangesFile = "ColorRanges.txt";

        class ColorRange
        {
            public int[] Min = new int[3];
            public int[] Max = new int[3];
            public int Mark;
        }

        List<ColorRange> _ranges = new List<ColorRange>();

        /// <summary>
        /// 每行: 名称 Rmin Rmax Gmin Gmax Bmin Bmax 标记色(RRGGBB); #开头为注释
        /// </summary>
        public void LoadColorRanges()
        {
            _ranges.Clear();
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ColorRangesFile)))
            {
                string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than eight fields, and comment lines, are skipped; any fields
                // after the eighth are ignored.
                if (f.Length < 8 || f[0].StartsWith("#"))
                    continue;
                ColorRange r = new ColorRange();
                for (int c = 0; c < 3; c++)
                {
                    r.Min[c] = int.Parse(f[1 + 2 * c]);
                    r.Max[c] = int.Parse(f[2 + 2 * c]);
                }
                // The hex mark is given full alpha; for example, FF0000 becomes 0xFFFF0000.
                r.Mark = unchecked((int)0xff000000) | int.Parse(f[7], NumberStyles.HexNumber);
                _ranges.Add(r);
            }
        }

        public void Process(int[] argb)
        {
            for (int i = 0; i < argb.Length; i++)
            {
                int p = argb[i];
                int red = (p >> 16) & 0xff, green = (p >> 8) & 0xff, blue = p & 0xff;
                foreach (ColorRange r in _ranges)
                {
                    if (red >= r.Min[0] && red <= r.Max[0] && green >= r.Min[1] && green <= r.Max[1] && blue >= r.Min[2] && blue <= r.Max[2])
                    {
                        argb[i] = r.Mark;
                        break;
                    }
                }
            }
        }
    }
}
