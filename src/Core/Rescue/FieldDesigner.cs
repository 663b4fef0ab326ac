/*
 * Builds a simulated rescue-robot field from a FieldLayout. Each layout object becomes render
 * boxes in field_info.all_Boxs, a gem, or a start, reset or teleport point, and most kinds are
 * also kept in per-kind lists that are rasterised into a byte grid of area-type bit flags at 200
 * cells per metre. LoadField2016 has to run first, because it sets the field size, zeroes the grid
 * and fixes the clamp bounds; InitFieldMapInfo can then OR further areas into that grid from
 * images. The IsIn… queries, IsInArea and GetPointType read the grid, and the placement searches
 * for reset points, placed objects and super gems use those queries to reject occupied spots.
 * GenFieldObjFile and GenFieldObjFileVirtual write the walls, the base and all_Boxs out as a
 * Wavefront OBJ mesh.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using ZALVETIA.Rescue.Map;
using CS.Math3D;
using CS.Base.Doc;

namespace ZALVETIA.Rescue.Lib
{
    public class FieldDesigner 
    {
        

        #region PROTECT DEV DATA 
        
        /// <summary>
        /// Holds everything LoadField2016 builds: the field type and dimensions, render boxes,
        /// gems, and the reset, start and teleport points. It is exposed through field_info.
        /// </summary>
        private FieldInfo _field_info = new FieldInfo();
        
        FieldLayout _fieldLayout = new FieldLayout();
        
        /// <summary>
        /// Base height unit for flat floor layers. Special zones and swamps are one unit thick;
        /// object boxes, traps, roads and blind-area borders are two.
        /// </summary>
        float one_level_thick = 0.0008f;

        
        public Vector3 Position = new Vector3 (0, 0, 0);
        public int ID = 0;

        
        #endregion

        #region PROTECT DEV DATA
        
        /// <summary>
        /// AddWall and AddObstacle both add to this list, so walls and obstacles alike get the
        /// Obstacle flag in the grid.
        /// </summary>
        List<BoxInfo> _all_Obstacles = new List<BoxInfo>();
        
        /// <summary>
        /// Each of these lists feeds one area flag in GenerateMapInfo. Its boxes can differ from
        /// the rendered ones.
        /// </summary>
        List<BoxInfo> _all_SpecialZones = new List<BoxInfo>();
        
        /// <summary>
        /// Holds only the inner third of each trap (see AddTrap), so the Trap flag covers less than
        /// the drawn trap.
        /// </summary>
        List<BoxInfo> _all_Traps = new List<BoxInfo>();
        
        List<BoxInfo> _All_SwampLand = new List<BoxInfo>();
        
        /// <summary>
        /// Filled with random rectangles by AddBlindArea. Only their borders are rendered.
        /// </summary>
        List<BoxInfo> _All_BlindArea = new List<BoxInfo>();
        
        /// <summary>
        /// Copies of object boxes that carry the layout type. The rendered copy goes to all_Boxs
        /// instead.
        /// </summary>
        List<BoxInfo> _all_ObjectBoxs = new List<BoxInfo>();

        /// <summary>内部的中心坐标
        /// </summary>
        
        private int _center_offx = 361;
        
        /// <summary>
        /// World origin (0,0) maps to cell (361, 271), the middle of the 722×542 grid. GetMapXY and
        /// AddBox_toMapInfo add these offsets after scaling metres by 200.
        /// </summary>
        private int _center_offy = 271;

        
        /// <summary>
        /// Clamp bounds used by getMapPt, set by LoadField2016 from the field size. Until then all
        /// four are 0, so every grid query lands on cell (0,0).
        /// </summary>
        int _MapMinX = 0;
        
        int _MapMaxX = 0;
        
        int _MapMinY = 0;
        
        int _MapMaxY = 0;

        /// <summary>
        /// 地图点是 长宽为 3.62m,2.72m
        /// </summary>
        
        private byte [,] _MapInfo = new byte[722,542];


        #endregion
        /// <summary>场地信息
        /// </summary>
        public FieldInfo field_info
        {
            get
            {
                return _field_info;
            }
        }

       
        /// <summary>
        /// Blocks a candidate when it is within 0.26 m of the robot on both axes. The blocked
        /// region is a 0.52 m square around the robot, not a circle.
        /// </summary>
        private bool IsCollision(float rob_x, float rob_z, Vector3 rob_pos)
        {
            float dx = 0.26f;                   //0.27-0.01
            float dz = 0.26f;
            if (Math.Abs(rob_x - rob_pos.X) > dx) return false;
            if (Math.Abs(rob_z - rob_pos.Z) > dz) return false;
            return true;
        }
        /// <summary>
        /// Tests against a rectangle centred on the origin, shrunk by gap on every side. Example: a
        /// Tet field with gap 0.12 gives half_x = 1.68 and half_z = 1.23. RectangleF.Contains
        /// includes the low edges and excludes the high ones, so cx = −1.68 passes and cx = 1.68
        /// fails.
        /// </summary>
        private bool InTheSpace(float cx, float cz, float gap)
        {
            PointF pt = new PointF(cx, cz);
            float half_x = _field_info.Dimension.X / 2 - gap;
            float half_z = _field_info.Dimension.Y / 2 - gap;
            RectangleF space = new RectangleF(-half_x, -half_z, 2 * half_x, 2 * half_z);

            return space.Contains(pt);
        }

        /// <summary>
        /// Searches outward from pos for the first spot that meets four conditions: it is at least
        /// 0.12 m inside the field, its special-zone status matches bInBasin, it is clear of every
        /// robot in oppoRob_pos, and no obstacle, object box or trap lies within the 0.12 m
        /// sampling ring. After 6000 tries it gives pos back in X and Z.
        /// </summary>
        private Vector3 FindNearestPoint(Vector4 pos, List<Vector3> oppoRob_pos, bool bInBasin)
        {
            float cx, cz;
            float gap = 0.12f;
            float deta = 0.08f;
            int index = 0;

            while (true)
            {
                if (index > 6000) return new Vector3(pos.X, 0.032f, pos.Z);
                // Each later run of 25 indices forms one floor, a 5×5 pattern of offsets (jx−1,
                // jz−1) running from −1 to 3 and scaled by floor × 0.08 m. Example: index 26 gives
                // floor 2, pos_inFloor 1, jx 0, jz 1, so cx = X − 0.16 and cz = Z.
                int floor = index / 25 + 1;   //离原点的格子数
                int pos_inFloor = index % 25;
                int jx = pos_inFloor / 5; //x方向上的格子索引：0-4
                int jz = pos_inFloor % 5; //z方向上的格子索引
                cx = pos.X + floor * (jx - 1) * deta;
                cz = pos.Z + floor * (jz - 1) * deta;

                // Without this override, index 0 would give floor 1 with jx = jz = 0 and test (X −
                // 0.08, Z − 0.08). The override makes the first candidate the exact starting
                // point.
                if (index == 0) { cx = pos.X; cz = pos.Z; } //第一次对比原阵

                // The index advances before any rejection, so a continue still moves the search to
                // the next candidate.
                index++;

                if (!InTheSpace(cx, cz, gap))  continue;
                bool isInBasin = IsInSpecialZone(cx, cz);
                // A robot reset from inside a special zone has to land inside one again, and one
                // reset from outside has to stay outside.
                if (bInBasin != isInBasin) continue;

                bool IsOK = true;
                if (IsOK)
                {
                    foreach (Vector3 vec in oppoRob_pos)
                    {
                        if (IsCollision(cx, cz, vec)) { IsOK = false; break; }
                    }
                }
                if (IsOK)
                {
                    if (IsInArea(cx,cz,gap, GameAreaType.Obstacle))  IsOK = false;
                }
                if (IsOK)
                {
                    if (IsInArea(cx, cz, gap, GameAreaType.ObjectBox)) IsOK = false;
                }
                if (IsOK)
                {
                    if (IsInArea(cx, cz, gap, GameAreaType.Trap)) IsOK = false;
                }

                if (IsOK) break;

            }

            // Every spot found is returned at the fixed height 0.032.
            return new Vector3(cx, 0.032f, cz);
        }

        /// <summary>重新开始，位置复原
        /// </summary>
        /// <param name="postion">原位置</param>
        /// <param name="Rotation">方向</param>
        /// <param name="opporob_pos">对方机器人的位置</param>
        /// <param name="bSamePlace">是否在原地</param>
        /// <returns></returns>
        public Vector4 FindNearestResetPoint(Vector3 postion, Vector3 Rotation, List<Vector3> opporob_pos,bool bSamePlace)
        {
            // W carries the heading (Rotation.Y) alongside the position through the search.
            Vector4 posept = new Vector4(postion.X, postion.Y, postion.Z,Rotation.Y);

            Vector4 near_pt = posept;
            // Zone membership is taken at the robot's current spot, before it may be swapped for a
            // reset point. The search therefore keeps the robot on the same side of the
            // special-zone border as before.
            bool bInBasin = IsInSpecialZone(posept.X, posept.Z);
            if (!bSamePlace)
            {
                // Picks the reset point with the smallest squared X/Z distance. The strict < keeps
                // the first of any tied points. With no reset points, near_pt stays the current
                // position.
                List<Vector4> setPts = field_info.ResetPt;
             
                // A start value larger than any squared distance on a field a few metres across.
                float delt_min = 2147483647;
                foreach (Vector4 v4 in setPts)
                {
                    float deltx = (v4.X- posept.X);
                    float deltz = (v4.Z - posept.Z);

                    float del = deltx * deltx + deltz * deltz;
                    if (del < delt_min)
                    {
                        delt_min = del;
                        near_pt = v4;
                    }

                }
                // From here on, W is the chosen reset point's heading (Direction × 90) rather than
                // the robot's own.
                posept = near_pt;

            }

            Vector3 Rob1Pos_OK = FindNearestPoint(posept, opporob_pos , bInBasin);
            // rand.Next(360) yields 0..359, so the heading is shifted by −180..179 degrees.
            // Example: W = 90 becomes a value from −90 to 269.
            Random rand = new Random(System.DateTime.Now.Millisecond);
            return new Vector4(Rob1Pos_OK.X, 0.032f, Rob1Pos_OK.Z, posept.W + rand.Next(360) - 180);

        }

        /// <summary>如果pos 在特定的一定不为空的位置
        /// 则寻找最近的没有object box之类的地方
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Vector3 FindNearestPoint_ForPlacing(Vector3 pos, List<Vector3> oppoRob_pos )
        {
            float cx, cz;
            float gap = 0.12f;
            int index = 0;
            // A position with X above 100 is returned untouched, without any search.
            if (pos.X > 100) return pos;

            // ierr counts every attempt, including rejected ones. After 6000 attempts, pos comes
            // back unchanged.
            int ierr = 0;
            while (true)
            {
                ierr ++;
                if (ierr > 6000) return pos;
                // Same scheme as FindNearestPoint, but with a symmetric 3×3 pattern. Offsets are
                // −1, 0 or 1 times floor × 0.12 m, so 0.12 serves as both the step and the margin.
                // Example: index 10 gives floor 2, pos_inFloor 1, jx 0, jz 1, so cx = X − 0.24 and
                // cz = Z.
                int floor = index / 9 + 1;   //离原点的格子数
                int pos_inFloor = index % 9;
                int jx = pos_inFloor / 3; //x方向上的格子索引：0-2
                int jz = pos_inFloor % 3; //z方向上的格子索引

                cx = pos.X + floor * (jx - 1) * gap;
                cz = pos.Z + floor * (jz - 1) * gap;
                
                if (index == 0) { cx = pos.X; cz = pos.Z; } //第一次对比原阵
                
                index++;

                // Only the field margin, robot clearance and obstacles are checked. Object boxes,
                // traps and special zones do not reject a spot here.
                if (!InTheSpace(cx, cz, gap)) continue;

                bool IsOK = true;
                    foreach (Vector3 vec in oppoRob_pos)
                    {
                        if (IsCollision(cx,cz,vec))  {IsOK = false; break;}
                    }
                    if (IsOK)
                    {
                        if (IsInArea(cx, cz, gap, GameAreaType.Obstacle)) IsOK = false;
                    }

                    if (IsOK) break;

            }


            return new Vector3(cx, 0.032f, cz);

        }
        #region ShowField

        /// <summary>
        /// Saves the current FieldInfo to an XML file.
        /// </summary>
        /// <param name="filename">The filename to save to</param>
        /// <returns>Whether the file was saved</returns>
        public bool SaveFieldInfo( string filename )
        {
            // Any exception while serialising, such as an unwritable path, is swallowed and
            // reported as false.
            try
            {
                // Writes _field_info as XML, typed as FieldInfo.
                BRASAREL.Archive.Save_XMLObj( _field_info , typeof( FieldInfo ) , filename );
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the user pick a path and saves there. The dialog proposes "DFI", and AddExtension
        /// appends .FI from the first filter entry. Cancelling returns false without writing
        /// anything.
        /// </summary>
        public bool SaveFieldInfo()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.RestoreDirectory = true;
            dlg.FileName = "DFI";
            dlg.AddExtension = true;
            dlg.Filter = "Field Information|*.FI|ALL File|*.*";
            dlg.Title = "Save Field info into File.";
            if ( dlg.ShowDialog() == DialogResult.OK ) return SaveFieldInfo( dlg.FileName );
            else return false;
        }

        /// <summary>
        /// Builds a one-unit-thick, blue-tinted floor box at the object's centre and size. It is
        /// recorded for the SpecialZone flag and returned for rendering.
        /// </summary>
        private BoxInfo AddSpecialZone ( FieldObject fob ) 
        {
            
            BoxInfo bi;
            float thickness = 1 * one_level_thick;
            float r = 0.3f;
            float g = 0.6f;
            float b = 0.9f;
            bi = new BoxInfo( fob.CX , fob.CY , fob.width , fob.height , 
                                    thickness,r,g,b);
            bi.type = fob.ObjType;
            bi.fm = FieldMat.SpecialZone;
            _all_SpecialZones.Add(bi);
            return bi;
        }

        /// <summary>
        /// Places three rectangles at random spots on the field and then frames every entry of
        /// _All_BlindArea with thin grey strips in all_Boxs. The rectangles themselves are never
        /// rendered; they only reach the grid through GenerateMapInfo.
        /// </summary>
        private void AddBlindArea()
        {
            float J = 0.015f; 
            float W = 0.005f;
            Random R = new Random(DateTime.Now.Millisecond);

            // Next(-100, 100) returns −100..99, so this centre spans −1.5..1.485 m in X and
            // −0.5..0.495 m in Z. The three sizes are 0.2×0.6, 0.4×0.4 and 0.6×0.2 m.
            int x = R.Next(-100,100);
            int z = R.Next(-100, 100);
            BoxInfo a = new BoxInfo(J * x, W * z, 0.2f,0.6f,0.001f,0,0,0);
            _All_BlindArea.Add(a);

            x = R.Next(-100, 100);
            z = R.Next(-100, 100);
            a = new BoxInfo(J * x, W * z, 0.4f,0.4f,0.001f,0,0,0);
            _All_BlindArea.Add(a);

            x = R.Next(-100, 100);
            z = R.Next(-100, 100);
            // The third rectangle uses scales 0.011 and 0.009, so its centre spans X −1.1..1.089
            // and Z −0.9..0.891.
            a = new BoxInfo(0.011f * x, 0.009f * z, 0.6f, 0.2f, 0.001f, 0, 0, 0);
            _All_BlindArea.Add(a);

            

            // Each area gets four 2 mm strips just outside its edges. The top and bottom strips
            // are lengthened by 2 × thickness to cover the corners beside the side strips.
            // Example: a 0.4 m square at cz = 0 gets strips at cz ± 0.201 that are 0.404 m long.
            foreach (BoxInfo pt in _All_BlindArea)
            {
                float thickness = 0.002f;
                float delx = pt.rect.Width / 2+thickness/2;
                float delz = pt.rect.Height / 2+thickness/2;

                a = new BoxInfo(pt.cx, pt.cz + delz, pt.rect.Width + 2 * thickness,
                    thickness, 2*one_level_thick, 0.6f, 0.6f, 0.6f);

                field_info.all_Boxs.Add(a);

                a = new BoxInfo(pt.cx, pt.cz - delz, pt.rect.Width + 2 * thickness,
                  thickness, 2*one_level_thick, 0.6f, 0.6f, 0.6f);
                field_info.all_Boxs.Add(a);

                a = new BoxInfo(pt.cx + delx, pt.cz, thickness,
                  pt.rect.Height , 2 * one_level_thick, 0.6f, 0.6f, 0.6f);
                field_info.all_Boxs.Add(a);

                a = new BoxInfo(pt.cx - delx, pt.cz, thickness,
            pt.rect.Height, 2 * one_level_thick, 0.6f, 0.6f, 0.6f);
                field_info.all_Boxs.Add(a);
            }



            
        }

        /// <summary>
        /// Builds a grey, one-unit-thick floor box, kept for the SwampLand flag and returned for
        /// rendering.
        /// </summary>
        private BoxInfo AddSwampLand(FieldObject fob)
        {
            BoxInfo bi;
            float thickness = 1 * one_level_thick;
            float r = 0.4f;
            float g = 0.4f;
            float b = 0.4f;
            bi = new BoxInfo(fob.CX, fob.CY, fob.width, fob.height,
                                    thickness, r, g, b);
            bi.type = fob.ObjType;
            bi.fm = FieldMat.SwampLand;
            _All_SwampLand.Add(bi);
            return bi;
        }
        /// <summary>
        /// Builds a 0.12 m tall box stored with the obstacles. Only its colour and material differ
        /// from AddObstacle, so the grid treats walls as obstacles.
        /// </summary>
        private BoxInfo AddWall(FieldObject fob)
        {
            BoxInfo bi;
            float height = 0.12f;
            float r = 0.4f;
            float g = 0.5f;
            float b = 0.4f;
            bi = new BoxInfo(fob.CX, fob.CY, fob.width, fob.height,
                                    height, r, g, b);
            bi.type = fob.ObjType;
            bi.fm = FieldMat.Wall;
            _all_Obstacles.Add(bi);
            return bi;
        }

        /// <summary>
        /// Builds a 0.12 m tall obstacle box, kept for the Obstacle flag and returned for
        /// rendering.
        /// </summary>
        private BoxInfo AddObstacle(FieldObject fob)
        {
            BoxInfo bi;
            float height = 0.12f;
            float r = 0.4f;
            float g = 0.8f;
            float b = 0.4f;
            bi = new BoxInfo(fob.CX, fob.CY, fob.width, fob.height , 
                                    height,r,g,b);
            bi.type = fob.ObjType;
            bi.fm = FieldMat.Obstacle;
            _all_Obstacles.Add(bi);
            return bi;
        }

        /// <summary>
        /// Returns a render box with material ObjectBox. Separately, it stores a box with the same
        /// geometry that carries the layout type, for the ObjectBox flag.
        /// </summary>
        private List<BoxInfo> AddObjectBox(FieldObject fob)
        {
            List<BoxInfo> bis = new List<BoxInfo>();

            float h = 2 * one_level_thick;
            float r = 1.2f;
            float g = 0.6f;
            float b = 0.0f;
            BoxInfo biR =new BoxInfo( fob.CX , fob.CY , fob.width , 
                fob.height , h,r,g,b);
            biR.fm = FieldMat.ObjectBox;
            bis.Add(biR);

            BoxInfo bi = new BoxInfo(fob.CX, fob.CY, fob.width,
               fob.height, h, r, g, b);
            bi.type = fob.ObjType;
            _all_ObjectBoxs.Add(bi);
            return bis;
        }
        /// <summary>
        /// Splits the trap rectangle into a 3×3 grid of thirds. The centre cell is TrapIn; the
        /// cells at CY ± yy and the two full-height columns at CX ± xx are TrapOut, and together
        /// the five boxes tile the footprint. Only the centre third goes to _all_Traps. Example: a
        /// 0.3×0.3 trap at (0,0) gives a 0.1×0.1 inner box and 0.1×0.3 columns at x = ±0.1.
        /// </summary>
        private List<BoxInfo> AddTrap(FieldObject fob)
        {
            float h = 2 * one_level_thick;

            float xx;
            float yy;
            BoxInfo bi;
            float in_r = 0.0f;
            float in_g = 0.0f;
            float in_b = 1.8f;

            float out_r = 1.2f;
            float out_g = 1.2f;
            float out_b = 0.0f;

            List<BoxInfo> bis = new List<BoxInfo>();
            xx=fob.width/3;
            yy=fob.height/3;

            //in
            bi = new BoxInfo(fob.CX , fob.CY , xx , 
                yy, h, in_r, in_g, in_b);
            bi.fm = FieldMat.TrapIn;
            bis.Add(bi);
            //Out
            bi = new BoxInfo(fob.CX, fob.CY-yy, xx,
          yy, h, out_r, out_g, out_b);
            bi.fm = FieldMat.TrapOut;
            bis.Add(bi);
            //Out
            bi = new BoxInfo(fob.CX, fob.CY+yy, xx,
         yy, h, out_r, out_g, out_b);
            bi.fm = FieldMat.TrapOut;
            bis.Add(bi);
            //Out
            bi = new BoxInfo(fob.CX-xx, fob.CY, xx,
        yy*3, h, out_r, out_g, out_b);
            bi.fm = FieldMat.TrapOut;
            bis.Add(bi);
            //Out
            bi = new BoxInfo(fob.CX + xx, fob.CY, xx,
        yy * 3, h, out_r, out_g, out_b);
            bi.fm = FieldMat.TrapOut;
            bis.Add(bi);

            bi = new BoxInfo(fob.CX , fob.CY , xx , 
                yy , h , in_r , in_g , in_b);
            bi.type = fob.ObjType;
            _all_Traps.Add(bi);
            return bis;
        }

        /// <summary>
        /// Roads are returned for rendering only. No map list gets them, so the grid never marks a
        /// road.
        /// </summary>
        private BoxInfo AddRoad(FieldObject fob)
        {
            BoxInfo bi;
            float h = 2 * one_level_thick;
            float r = 0.8f;
            float g = 0.2f;
            float b = 0.4f;
            bi = new BoxInfo(fob.CX, fob.CY, fob.width, fob.height, 
                                    h, r, g, b);
            bi.type = fob.ObjType;
            bi.fm = FieldMat.Road;
            return bi;
        }

        
        /// <summary>
        /// Black, cyan and red gems score 20, 15 and 10. Any other type leaves GemInfo's type and
        /// score at their defaults. The layout's CY becomes the gem's z.
        /// </summary>
        private GemInfo AddGem(FieldObject fob)
        {
            GemInfo gem = new GemInfo();
            gem.x = fob.CX;
            gem.z = fob.CY;

            if (fob.ObjType == FieldObjectType.ObjectGemBlack)
            {
                gem.type = GemType.Black;
                gem.score = 20;
            }
            else if (fob.ObjType == FieldObjectType.ObjectGemCyan)
            {
                gem.type = GemType.Cyan;
                gem.score = 15;
            }
            else if (fob.ObjType == FieldObjectType.ObjectGemRed)
            {
                gem.type = GemType.Red;
                gem.score = 10;
            }

            return gem;
        }
        /// <summary>
        /// Layout Direction counts quarter turns and is stored in W as degrees (3 → 270). Layout CY
        /// becomes world Z, and the height is 0.16.
        /// </summary>
        private void AddResetPoint16(FieldObject fob)
        {
            Vector4 stp = new Vector4(fob.CX, 0.16F, fob.CY , fob.Direction * 90);
            field_info.ResetPt.Add(stp);
        }
        /// <summary>
        /// A start point also fills slot 0 of that colour's teleport array, so slot 0 is always the
        /// start and slots 1–3 come from AddTeleport16. Types other than the two start types change
        /// nothing.
        /// </summary>
        private void AddRobot16(FieldObject fob)
        {
            Vector4 stp = new Vector4(fob.CX, 0.00F, fob.CY, fob.Direction * 90);
            if (fob.ObjType == FieldObjectType.RobotStartBlue)
            {
                field_info.StartPoint_BlueA = stp;
                field_info.TeleportBlue[0] = stp;
            }
            else if (fob.ObjType == FieldObjectType.RobotStartRed)
            {
                field_info.StartPoint_RedA = stp;
                field_info.TeleportRed[0] = stp;
            }
        }

        /// <summary>
        /// Fills teleport slots 1–3 for each colour at height 0.16 with the heading in degrees.
        /// Types not listed change nothing.
        /// </summary>
        private void AddTeleport16(FieldObject fob)
        {
            Vector4 stp = new Vector4(fob.CX, 0.16F, fob.CY , fob.Direction * 90);

            if (fob.ObjType == FieldObjectType.TeleportBlue1) { field_info.TeleportBlue[1] = stp; }
            else if (fob.ObjType == FieldObjectType.TeleportBlue2) { field_info.TeleportBlue[2] = stp; }
            else if (fob.ObjType == FieldObjectType.TeleportBlue3) { field_info.TeleportBlue[3] = stp; }
            else if (fob.ObjType == FieldObjectType.TeleportRed1) { field_info.TeleportRed[1] = stp; }
            else if (fob.ObjType == FieldObjectType.TeleportRed2) { field_info.TeleportRed[2] = stp; }
            else if (fob.ObjType == FieldObjectType.TeleportRed3) { field_info.TeleportRed[3] = stp; }


        }

        /// <summary>
        /// ORs type into every cell the box covers, leaving other flags in those cells intact. The
        /// start cell is truncated after scaling by 200, and the size is rounded. Example: rect X
        /// −0.1, Y −0.05, 0.2×0.1 gives start (341, 261) and 40×20 cells, so cells 341..380 ×
        /// 261..280. Indices are not clamped, so the box must fit in the 722×542 grid; otherwise
        /// the array access throws, and LoadField2016 catches it.
        /// </summary>
        private void AddBox_toMapInfo(BoxInfo bi,byte  type)
        {
            int start_pt_x = (int)(bi.rect.X * 200 + _center_offx);
            int start_pt_y = (int)(bi.rect.Y * 200 + _center_offy);
           

            int lenx        = (int)(bi.rect.Width*200+0.5);
            int leny        = (int)(bi.rect.Height*200+0.5);

            for(int i=0;i<lenx;i++)
                for (int j = 0; j < leny; j++)
                {
                    _MapInfo[start_pt_x + i, start_pt_y + j] =(byte) (_MapInfo[start_pt_x + i, start_pt_y + j]|type);

                }

            
        }

        /// <summary>
        /// Rasterises each per-kind list with its own flag. Because every write is an OR,
        /// overlapping kinds coexist in a cell and the order of the loops does not change the
        /// result.
        /// </summary>
        private void GenerateMapInfo()
        {

            foreach (BoxInfo bi in _all_Obstacles)
            {
                AddBox_toMapInfo(bi, (byte)GameAreaType.Obstacle);
            }

            foreach (BoxInfo bi in _all_ObjectBoxs)
            {
                AddBox_toMapInfo(bi, (byte)GameAreaType.ObjectBox );
            }

            foreach (BoxInfo bi in _All_SwampLand)
            {
                AddBox_toMapInfo(bi, (byte)GameAreaType.SwampLand );
            }

            foreach (BoxInfo bi in _all_Traps)
            {
                AddBox_toMapInfo(bi, (byte)GameAreaType.Trap);
            }
            foreach (BoxInfo bi in _All_BlindArea)
            {
                AddBox_toMapInfo(bi, (byte)GameAreaType.BlindArea);
            }
            //Special Zones
            foreach (BoxInfo bi in _all_SpecialZones)
            {
                AddBox_toMapInfo(bi, (byte)GameAreaType.SpecialZone);
            }
        }

        /// <summary>
        /// Builds the field from a layout: it sets type and size, turns each object into render and
        /// map data, then rebuilds _MapInfo. Any exception is shown in English and Chinese and
        /// swallowed, leaving whatever was built before the failure.
        /// </summary>
        public void LoadField2016(ref FieldLayout fl , bool bBlindArea)
        {
            try
            {


                // Any type other than Ori is treated as Tet, 3.6×2.7 m. Ori is 2.4×1.8 m.
                if (fl.FieldType == FieldType.Ori)
                {
                    field_info.type = FieldType.Ori;
                    field_info.Dimension.X = 2.4f;
                    field_info.Dimension.Y = 1.8f;
                }
                else
                {
                    field_info.type = FieldType.Tet;
                    field_info.Dimension.X = 3.6f;
                    field_info.Dimension.Y = 2.7f;
                }

                foreach (FieldObject fob in fl.FieldObjects)
                {

                    // Object types without a case here are ignored.
                    switch (fob.ObjType)
                    {
                        case FieldObjectType.ObjectPuzzle:
                            field_info.all_Boxs.AddRange(AddObjectBox(fob));
                            break;

                        case FieldObjectType.ObjectGemRed:
                        case FieldObjectType.ObjectGemCyan:
                        case FieldObjectType.ObjectGemBlack:
                            field_info.all_gem.Add(AddGem(fob));
                            break;

                        case FieldObjectType.ObjectObstacle:
                            field_info.all_Boxs.Add(AddObstacle(fob));
                            break;

                        case FieldObjectType.stpReset_Position:
                            AddResetPoint16(fob);
                            break;

                        case FieldObjectType.ObjectRoad:
                            field_info.all_Boxs.Add(AddRoad(fob));
                            break;

                        case FieldObjectType.RobotStartBlue:
                        case FieldObjectType.RobotStartRed:
                            AddRobot16(fob);
                            break;

                        case FieldObjectType.TeleportBlue1:
                        case FieldObjectType.TeleportBlue2:
                        case FieldObjectType.TeleportBlue3:
                        case FieldObjectType.TeleportRed1:
                        case FieldObjectType.TeleportRed2:
                        case FieldObjectType.TeleportRed3:
                            AddTeleport16(fob);
                            break;
                        case FieldObjectType.ObjectSpecialZone:
                            field_info.all_Boxs.Add(AddSpecialZone( fob ));
                            break;

                        case FieldObjectType.ObjectSwampLand:
                            field_info.all_Boxs.Add (AddSwampLand (fob));
                            break;
                        case FieldObjectType.ObjectTrap:
                            field_info.all_Boxs.AddRange (AddTrap (fob));
                                break;
                        case FieldObjectType.ObjectWall:
                            field_info.all_Boxs.Add(AddWall(fob));
                            break;

                    }//end of switch
                }//end of foreach

                // The grid is zeroed after collection and before rasterising, because
                // GenerateMapInfo only ORs bits in. Only _MapInfo is reset here; the per-kind
                // lists and all_Boxs keep anything they already held.
                for (int i = 0; i < _MapInfo.GetLength(0); i++)
                {

                    for (int j = 0; j < _MapInfo.GetLength(1); j++)
                    {
                        _MapInfo[i, j] = 0;
                    }

                }
                // Adding 0.1 before truncation makes a product slightly under a whole number count
                // as that number. Tet: (int)360.1 = 360, giving X 2..721 and Y 2..541. Ori gives X
                // 122..601 and Y 92..451.
                _MapMinX = _center_offx - (int)((field_info.Dimension.X) * 100 + 0.1) + 1;
                _MapMaxX = _center_offx + (int)((field_info.Dimension.X) * 100 + 0.1);
                _MapMinY = _center_offy - (int)((field_info.Dimension.Y) * 100 + 0.1) + 1;
                _MapMaxY = _center_offy + (int)((field_info.Dimension.Y) * 100 + 0.1);

                // Blind areas are added only on Tet fields when requested. They go in before
                // GenerateMapInfo so the BlindArea flag covers them.
                if ( (field_info.type == FieldType.Tet)& bBlindArea)
                    AddBlindArea();

                GenerateMapInfo();
          
            }
            catch (Exception er)
            {
                RscSYS.Show("Error Info:Failed to load the competition field\r\n\r\n" + er.ToString(),
                    "出错信息:装载场地出错\r\n\r\n" + er.ToString());
            }



        }
        #endregion

        #region 初始化场地
        /// <summary>
        /// Copies the image into a new Bitmap and disposes the file-backed one, so the image file
        /// is not held open afterwards.
        /// </summary>
        System.Drawing.Bitmap LoadBitmapUnlocked(string file_name)
        {
            Bitmap bmp;
            using (Bitmap tmp = new Bitmap(file_name))
            {
                bmp = new Bitmap(tmp);
            }
            return bmp;
        }

        /// <summary>
        /// Marks type in every grid cell whose pixel in the image is dark.
        /// </summary>
        public void AddMapInfoByFile(string TBFile , GameAreaType type)
        {
            Bitmap bmp  =  LoadBitmapUnlocked(TBFile) ;


            // The image must have exactly 200 pixels per metre of field, 720×540 for Tet and
            // 480×360 for Ori. Any other size throws.
            int lenx = (int)(field_info.Dimension.X * 200+0.1);
            int leny = (int)(field_info.Dimension.Y * 200+0.1);
            if (bmp.Height != leny || bmp.Width != lenx) throw new Exception("Field dimemsion is not correct!");

            BitmapData bmp_data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, bmp.PixelFormat);

            // Any pixel format other than 24bpp is assumed to use 4 bytes per pixel.
            int ByteSize = (bmp.PixelFormat == PixelFormat.Format24bppRgb) ? 3 : 4;


            unsafe
            {
                byte* scan0 = (byte*)bmp_data.Scan0;
                int pt = 0;

                // Pixels are mirrored on both axes. Tet example: index_x = 361 + 360 − 1 = 720, so
                // pixel x 0 lands in cell 720 and pixel x 719 in cell 1; rows map the same way
                // from 540 down to 1.
                int index_x = _center_offx + lenx / 2 - 1;
                int index_y = _center_offy + leny / 2 - 1;
                int index_map_x=0;
                int index_map_y=0;

                for (int y = 0; y < leny; y++)
                {
                    for (int x = 0; x < lenx; x++)
                    {
                        // Only the first byte of each pixel is tested. A value below 128 marks the
                        // cell, and nothing is ever cleared.
                        if ((scan0[pt] < 128))
                        {
                            index_map_x = index_x - x;
                            index_map_y = index_y - y;
                            _MapInfo[index_map_x , index_map_y] = (byte)(_MapInfo[index_map_x , index_map_y] | (byte)type);
                        }

                        pt += ByteSize;
                    }
                }
                bmp.UnlockBits(bmp_data);

            }
        }
        /// <summary>
        /// 生成包含背景图的
        /// </summary>
        public bool InitFieldMapInfo(
            string ObjectBoxPic,
            string TrapPic,
            string SpecialZonePic,
            string SwampLandPic,
            string ObstaclePic , string ObjectBoxPicR = null)
        {

            // Call this after LoadField2016, because these layers are ORed onto the grid it built
            // and depend on its Dimension. If any image fails, the error is shown and false is
            // returned, but layers applied before the failure stay in the grid.
            try
            {
               
                AddMapInfoByFile(ObjectBoxPic, GameAreaType.ObjectBox);
                AddMapInfoByFile(TrapPic, GameAreaType.Trap);
                AddMapInfoByFile(SpecialZonePic, GameAreaType.SpecialZone);
                AddMapInfoByFile(SwampLandPic, GameAreaType.SwampLand);
                AddMapInfoByFile(ObstaclePic, GameAreaType.Obstacle);
                // The red object-box layer is optional and sets its own ObjectBoxR flag.
                if (ObjectBoxPicR != null) AddMapInfoByFile(ObjectBoxPicR, GameAreaType.ObjectBoxR);

                return true;
            }
            catch (Exception er)
            {
                RscSYS.Show("Error Info:\r\n\r\n" + er.ToString(),
                    "出错信息:\r\n\r\n" + er.ToString());
                return false;

            }
        }


        #endregion


        /// <summary>
        /// Reads the flag at the single cell under the point, with no margin, unlike IsInArea.
        /// </summary>
        public bool IsInSpecialZone(float cx, float cy)
        {
            Point pt = GetMapXY(cx, cy);
            return (_MapInfo[pt.X, pt.Y] & (byte)GameAreaType.SpecialZone) > 0;
           
        }

        public bool IsInSwampLand(float cx, float cy)
        {
            Point pt = GetMapXY(cx, cy);
            return (_MapInfo[pt.X, pt.Y] & (byte)GameAreaType.SwampLand) > 0;

        }

        public bool IsInBlindArea(float cx , float cy)
        {
            Point pt = GetMapXY(cx, cy);
            return (_MapInfo[pt.X, pt.Y] & (byte)GameAreaType.BlindArea) > 0;
        }

        /// <summary>
        /// Reports the ObjectBox flag as a type instead of a bool: ObjectPuzzle when the flag is
        /// set, NULL otherwise.
        /// </summary>
        public FieldObjectType  IsInObjectBox(float cx, float cy)
        {
            Point pt = GetMapXY(cx, cy);
            bool bRet = (_MapInfo[pt.X, pt.Y] & (byte)GameAreaType.ObjectBox) > 0;
            if (bRet)
                return FieldObjectType.ObjectPuzzle ;
            else
                return FieldObjectType.NULL ;

        }

        /// <summary>
        /// Same as IsInObjectBox but tests the ObjectBoxR flag, which only InitFieldMapInfo's
        /// optional image sets.
        /// </summary>
        public FieldObjectType IsInObjectBox_Red(float cx, float cy)
        {
            Point pt = GetMapXY(cx, cy);
            bool bRet = (_MapInfo[pt.X, pt.Y] & (byte)GameAreaType.ObjectBoxR) > 0;
            if (bRet)
                return FieldObjectType.ObjectPuzzle;
            else
                return FieldObjectType.NULL;

        }

        /// <summary>
        /// Returns every flag of the cell as a raw byte, for callers that test several types at
        /// once.
        /// </summary>
        public byte GetPointType(float cx,float cy)
        {
            Point pt = GetMapXY(cx, cy);
            return _MapInfo[pt.X, pt.Y];
        }


        /// <summary>CX & cy 的单位是：米
        /// </summary>
        /// <param name="cx"></param>
        /// <param name="cy"></param>
        /// <returns></returns>
        private Point GetMapXY(float cx, float cy)
        {
            // Metres become cells at 200 per metre plus the centre offset; the extra 0.1 cell
            // lifts values just under a whole number. Example: (0.5, −0.2) gives (int)461.1 = 461
            // and (int)231.1 = 231, which are then clamped.
            int pt_x = (int)(cx * 200 + _center_offx + 0.1);
            int pt_y = (int)(cy * 200 + _center_offy + 0.1);
            return getMapPt(pt_x,pt_y);
            
        }

        /// <summary>
        /// Clamps to the bounds from LoadField2016. A point outside the field reads the nearest
        /// edge cell instead of indexing outside the array.
        /// </summary>
        private Point getMapPt(int cx, int cy)
        {
            cx = cx > _MapMaxX ? _MapMaxX : cx;
            cx = cx < _MapMinX ? _MapMinX : cx;
            cy = cy > _MapMaxY ? _MapMaxY : cy;
            cy = cy < _MapMinY ? _MapMinY : cy;

            return new Point(cx, cy);
        }

        private List<Point> GetMapPts(float cx, float cy,float gap)
        {
            

            Point pt= GetMapXY(cx, cy);
            // Converts the margin to whole cells: 0.12 → 24, 0.06 → 12, 0.04 → 8.
            gap = (int)(gap * 200);

            
          
            List<Point> nearPts = new List<Point> ();
            nearPts.Add(pt);
            // Adds rings every 3 cells up to gap + 2. Each ring has four axis points at len and
            // four diagonal points at len × 0.717, truncated (len 24 → 17). Gap 24 gives 8 rings
            // and 65 points; 12 gives 4 rings and 33 points; 8 gives len 3, 6, 9 and 25 points.
            for (int len = 3; len <= gap + 2; len = len + 3)
            {
                nearPts.Add(getMapPt(pt.X + len, pt.Y));
                nearPts.Add(getMapPt(pt.X - len, pt.Y));
                nearPts.Add(getMapPt(pt.X, pt.Y + len));
                nearPts.Add(getMapPt(pt.X, pt.Y - len));

                int div = (int)(len * 0.717);

                nearPts.Add(getMapPt(pt.X + div, pt.Y + div));
                nearPts.Add(getMapPt(pt.X - div, pt.Y + div));
                nearPts.Add(getMapPt(pt.X + div, pt.Y - div));
                nearPts.Add(getMapPt(pt.X - div, pt.Y - div));

            }



            return nearPts;
        }

        /// <summary>
        /// 是否在陷阱区域内
        /// </summary>
        
        public bool IsInTrap(float cx, float cy)
        {
            // A single-cell test, so a point right beside the trap's flagged centre third reports
            // false.
            Point pt = GetMapXY(cx, cy);
            return (_MapInfo[pt.X, pt.Y] & (byte)GameAreaType.Trap) > 0;
            
        }


        /// <summary>
        /// The point is outside when it lies beyond half the field size plus 0.01 m on either axis.
        /// Tet: |x| &gt; 1.81 or |y| &gt; 1.36.
        /// </summary>
        public bool IsOutField_NoFrame(float cx,float cy)
        {
            float delt=0.01f;
            float x = _field_info.Dimension.X / 2+0.01f;
            float y = _field_info.Dimension.Y / 2+delt;
            if (Math.Abs(cx) > x) return true;
            if (Math.Abs(cy) > y) return true;
            return false;
        }

        /// <summary>
        /// Allows a 0.11 m band around the field. Tet: out when |x| &gt; 1.91 or |y| &gt; 1.46.
        /// </summary>
        public bool IsOutField_WithFrame   (float cx,float cy)
        {
            float delt=0.11f;

            float x = _field_info.Dimension.X / 2+delt;
            float y = _field_info.Dimension.Y / 2+delt;
            if (Math.Abs(cx) > x) return true;
            if (Math.Abs(cy) > y) return true;
            return false;

        }

        /// <summary>模拟机器人触碰传感器的面积
        /// </summary>
        /// <param name="cx"></param>
        /// <param name="cy"></param>
        /// <param name="Gap"></param>
        /// <returns></returns>
        public bool IsInArea(float cx, float cy,float Gap,GameAreaType type)
        {
            // Checks the centre cell and the GetMapPts rings for one type bit and stops at the
            // first hit. Cells between the samples are not read, so a thin area can fall through
            // the gaps.
            bool bRet = false;

            List<Point> nearPts = GetMapPts(cx, cy, Gap);
            foreach (Point pt in nearPts)
            {
                if ((_MapInfo[pt.X, pt.Y]&(byte)type) >0 ) {bRet =true ; break;       }
            }

            return bRet;
        }

        /// <summary>
        /// Appends eight OBJ vertex lines. The four bottom corners (y − half) come first, in the
        /// order (+x,−z), (+x,+z), (−x,+z), (−x,−z), then the four top corners in the same order.
        /// WriteFaces depends on this order.
        /// </summary>
        private void WriteBoxVertex(ref string vertexs, Vector3 center, Vector3 dimension)
        {
            
            float half_x = dimension.X / 2;
            float half_y = dimension.Y / 2;
            float half_z = dimension.Z / 2;


            vertexs = vertexs+"v " + (center.X + half_x).ToString() + " " + (center.Y - half_y).ToString() + " " + (center.Z - half_z).ToString() + "\r\n";
            vertexs = vertexs + "v " + (center.X + half_x).ToString() + " " + (center.Y - half_y).ToString() + " " + (center.Z + half_z).ToString() + "\r\n";
            vertexs = vertexs + "v " +(center.X - half_x).ToString() + " " + (center.Y - half_y).ToString() + " " + (center.Z + half_z).ToString() + "\r\n";
            vertexs = vertexs + "v " + (center.X - half_x).ToString() + " " + (center.Y - half_y).ToString() + " " + (center.Z - half_z).ToString() + "\r\n";
            vertexs = vertexs + "v " + (center.X + half_x).ToString() + " " + (center.Y + half_y).ToString() + " " + (center.Z - half_z).ToString() + "\r\n";

            vertexs = vertexs + "v " + (center.X + half_x).ToString() + " " + (center.Y + half_y).ToString() + " " + (center.Z + half_z).ToString() + "\r\n"; 
            vertexs = vertexs + "v " + (center.X - half_x).ToString() + " " + (center.Y + half_y).ToString() + " " + (center.Z + half_z).ToString() + "\r\n";
            vertexs = vertexs + "v " + (center.X - half_x).ToString() + " " + (center.Y + half_y).ToString() + " " + (center.Z - half_z).ToString() + "\r\n"; 

            
        }

        /// <summary>
        /// Emits one group with its material and twelve triangles for the box whose eight vertices
        /// were written last, then advances face_id past them.
        /// </summary>
        private string WriteFaces(ref int face_id, FieldMat fm)
        {
            string str = "";

            // face_id counts the vertices already written, eight per box. So face_id/8 is the box
            // index, and OBJ's 1-based indices run from face_id+1 to face_id+8. Example: the third
            // box has face_id 16, group Cube_2 and vertices 17..24.
            str = str + "g Cube_" + (face_id / 8).ToString() + "\r\n";
            // The material name is the FieldMat enum name, so the material library needs an entry
            // for every name used.
            str = str + "usemtl " + fm.ToString() + "\r\n";
            str += "s off " + "\r\n";

            // Each side is two triangles, and "//n" indexes the six normals written later: 1
            // bottom, 2 top, 3 +X, 4 +Z, 5 −X, 6 −Z.
            str = str + "f " + (face_id + 1).ToString() + "//" + 1.ToString() + " " + (face_id + 2).ToString() + "//" + 1.ToString() + " " + (face_id + 3).ToString() + "//" + 1.ToString() + "\r\n";
            str = str + "f " + (face_id + 1).ToString() + "//" + 1.ToString() + " " + (face_id + 3).ToString() + "//" + 1.ToString() + " " + (face_id + 4).ToString() + "//" + 1.ToString() + "\r\n";
            str = str + "f " + (face_id + 5).ToString() + "//" + 2.ToString() + " " + (face_id + 8).ToString() + "//" + 2.ToString() + " " + (face_id + 7).ToString() + "//" + 2.ToString() + "\r\n";
            str = str + "f " + (face_id + 5).ToString() + "//" + 2.ToString() + " " + (face_id + 7).ToString() + "//" + 2.ToString() + " " + (face_id + 6).ToString() + "//" + 2.ToString() + "\r\n";
            str = str + "f " + (face_id + 1).ToString() + "//" + 3.ToString() + " " + (face_id + 5).ToString() + "//" + 3.ToString() + " " + (face_id + 6).ToString() + "//" + 3.ToString() + "\r\n";
            str = str + "f " + (face_id + 1).ToString() + "//" + 3.ToString() + " " + (face_id + 6).ToString() + "//" + 3.ToString() + " " + (face_id + 2).ToString() + "//" + 3.ToString() + "\r\n";
            str = str + "f " + (face_id + 2).ToString() + "//" + 4.ToString() + " " + (face_id + 6).ToString() + "//" + 4.ToString() + " " + (face_id + 7).ToString() + "//" + 4.ToString() + "\r\n";
            str = str + "f " + (face_id + 2).ToString() + "//" + 4.ToString() + " " + (face_id + 7).ToString() + "//" + 4.ToString() + " " + (face_id + 3).ToString() + "//" + 4.ToString() + "\r\n";
            str = str + "f " + (face_id + 3).ToString() + "//" + 5.ToString() + " " + (face_id + 7).ToString() + "//" + 5.ToString() + " " + (face_id + 8).ToString() + "//" + 5.ToString() + "\r\n";
            str = str + "f " + (face_id + 3).ToString() + "//" + 5.ToString() + " " + (face_id + 8).ToString() + "//" + 5.ToString() + " " + (face_id + 4).ToString() + "//" + 5.ToString() + "\r\n";
            str = str + "f " + (face_id + 5).ToString() + "//" + 6.ToString() + " " + (face_id + 1).ToString() + "//" + 6.ToString() + " " + (face_id + 4).ToString() + "//" + 6.ToString() + "\r\n";
            str = str + "f " + (face_id + 5).ToString() + "//" + 6.ToString() + " " + (face_id + 4).ToString() + "//" + 6.ToString() + " " + (face_id + 8).ToString() + "//" + 6.ToString() + "\r\n"; 

            // Call this exactly once after each WriteBoxVertex, in the same order; otherwise the
            // indices point at another box's vertices.
            face_id = face_id + 8;
            str = str + "\r\n";
            return str;
        }

        public void GenFieldObjFile(string Rescue_Directorty)
        {
            // Removes the old mesh files and a physics file derived from them before writing.
            // Names are appended to Rescue_Directorty as-is, so the path must end with a
            // separator.
            if (File.Exists(Rescue_Directorty + "SField.bos"))
                File.Delete(Rescue_Directorty + "SField.bos");

            if (File.Exists(Rescue_Directorty + "SField.obj"))
                File.Delete(Rescue_Directorty + "SField.obj");

            if (File.Exists(Rescue_Directorty + "SField.Obj.triangle.physics.2.7.bin"))
                File.Delete(Rescue_Directorty + "SField.Obj.triangle.physics.2.7.bin");

            FileStream fs = new FileStream(Rescue_Directorty + "SField.Obj", FileMode.OpenOrCreate);
            TextWriter tw = new StreamWriter(fs);

            float thickness = 0.02f;
            float field_len = field_info.Dimension.X;        // 3.6 外壁 3.62
            float field_width = field_info.Dimension.Y;        // 2.7
            // The base slab spans y 0..0.02. side_delta = 0.07 + 0.01 = 0.08, so each 0.14 m wall
            // spans y 0.01..0.15.
            float field_side_height = 0.14f;
            float side_delta = field_side_height / 2 + thickness / 2;

            Vector3 base_thick = new Vector3(2 * thickness, 2 * thickness, 2 * thickness);
            Vector3 base_dim = new Vector3(field_len, thickness, field_width);
            Vector3 wall_dim = new Vector3(field_len, field_side_height, thickness);
            Vector3 wall_half = new Vector3(field_len / 2, field_side_height, thickness);
            Vector3 side_dim = new Vector3(thickness, field_side_height, field_width);
            Vector3 side_half = new Vector3(thickness, field_side_height, field_width / 2);



            #region 顶点坐标
            string vertexs = "";


            string faces = "";

            int cur_face_index = 0;
            // The full walls sit at the ±X edges. The side_half segments (half the field's width
            // long) sit at X = ±(len/4 − 0.01), ±0.89 on a Tet field; the wall_half segments at Z
            // = ±(width/4 − 0.01) span half the field's length.
            WriteBoxVertex(ref vertexs, new Vector3(field_len / 2 - thickness / 2, side_delta, 0), side_dim);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);
            WriteBoxVertex(ref vertexs, new Vector3(field_len / 4 - thickness / 2, side_delta, 0), side_half);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);
            WriteBoxVertex(ref vertexs, new Vector3(-field_len / 2 + thickness / 2, side_delta, 0), side_dim);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);
            WriteBoxVertex(ref vertexs, new Vector3(-field_len / 4 + thickness / 2, side_delta, 0), side_half);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);
            WriteBoxVertex(ref vertexs, new Vector3(0, side_delta, field_width / 2 - thickness / 2), wall_dim);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);
            WriteBoxVertex(ref vertexs, new Vector3(0, side_delta, field_width / 4 - thickness / 2), wall_half);
             faces += WriteFaces(ref cur_face_index, FieldMat.Wall);

            WriteBoxVertex(ref vertexs, new Vector3(0, side_delta, -field_width / 2 + thickness / 2), wall_dim);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);
            WriteBoxVertex(ref vertexs, new Vector3(0, side_delta, -field_width / 4 + thickness / 2), wall_half);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Wall);

            // Four 0.04 m cubes sit at the quadrant points (±(len/4 − 0.01), ±(width/4 − 0.01)),
            // centred at height 0.15, one material per quadrant: LightBlue +X+Z, Blue +X−Z,
            // LightRed −X+Z, Red −X−Z.
            WriteBoxVertex(ref vertexs, new Vector3(field_len / 4 - thickness / 2, 
                side_delta + field_side_height / 2, field_width / 4 - thickness / 2), base_thick);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.LightBlue);
            WriteBoxVertex(ref vertexs, new Vector3(field_len / 4 - thickness / 2,
                side_delta + field_side_height / 2, -field_width / 4 + thickness / 2), base_thick);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Blue);
            WriteBoxVertex(ref vertexs, new Vector3(-field_len / 4 + thickness / 2, 
                side_delta + field_side_height / 2, field_width / 4 - thickness / 2), base_thick);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.LightRed);
            WriteBoxVertex(ref vertexs, new Vector3(-field_len / 4 + thickness / 2, 
                side_delta + field_side_height / 2, -field_width / 4 + thickness / 2), base_thick);
             faces +=  WriteFaces(ref cur_face_index,FieldMat.Red);
            // The base slab is the last fixed box, so field objects start at face_id 8 × 13.
            WriteBoxVertex(ref vertexs, new Vector3(0, thickness / 2, 0), base_dim);
             faces += WriteFaces(ref cur_face_index, FieldMat.Base);            //外壁

            #endregion

            #region 场地各对象
            // Each box is width along X, thickness tall and height along Z. Its bottom sits on top
            // of the base, at y = 0.02.
            foreach (BoxInfo temp in field_info.all_Boxs)
            {
                Vector3 dim = new Vector3(temp.width, temp.thickness, temp.height);
                Vector3 c = new Vector3(temp.cx, thickness + temp.thickness / 2, temp.cz);
                WriteBoxVertex(ref vertexs, c, dim);
                faces += WriteFaces(ref cur_face_index, temp.fm);
            }
            #endregion

            // The order matters for OBJ: header and material library first, then all vertices,
            // then the six normals in the order WriteFaces refers to, then the faces.
            tw.WriteLine("BRASAREL");
            tw.WriteLine("# http://robot-field.example");
            tw.WriteLine("");

            tw.WriteLine("mtllib SField.mtl");
            tw.WriteLine("");
            tw.Write(vertexs);
            tw.WriteLine("");


            tw.WriteLine("vn  0.00 -1.00  0.00");
            tw.WriteLine("vn  0.00  1.00  0.00");
            tw.WriteLine("vn  1.00  0.00  0.00");
            tw.WriteLine("vn -0.00 -0.00  1.00");
            tw.WriteLine("vn -1.00 -0.00 -0.00");
            tw.WriteLine("vn  0.00  0.00 -1.00");

            tw.WriteLine(faces);

            // Closing the writer flushes the text and releases the file stream.
            tw.Close();
        }
        /// <summary>是否画墙，并设定ID
        /// </summary>
        /// <param name="Rescue_Directorty"></param>
        public void GenFieldObjFileVirtual(string Rescue_Directorty , int ID ,bool bWall)
        {
            // Each field gets its own SField + ID file set, so several fields can exist side by
            // side. They all still reference SField.mtl.
            string objfile = "SField"+ID.ToString();
            if (File.Exists(Rescue_Directorty + objfile + ".bos"))
                File.Delete(Rescue_Directorty + objfile + ".bos");

            if (File.Exists(Rescue_Directorty + objfile + ".obj"))
                File.Delete(Rescue_Directorty + objfile + ".obj");

            if (File.Exists(Rescue_Directorty + objfile + ".Obj.triangle.physics.2.7.bin"))
                File.Delete(Rescue_Directorty + objfile + ".Obj.triangle.physics.2.7.bin");

            FileStream fs = new FileStream(Rescue_Directorty + objfile + ".Obj", FileMode.OpenOrCreate);
            TextWriter tw = new StreamWriter(fs);

            float thickness = 0.02f;
            float field_len = field_info.Dimension.X;        // 3.6 外壁 3.62
            float field_width = field_info.Dimension.Y;        // 2.7
            float field_side_height = 0.14f;
            float side_delta = field_side_height / 2 + thickness / 2;


            Vector3 base_dim = new Vector3(field_len, thickness, field_width);
            Vector3 wall_dim = new Vector3(field_len, field_side_height, thickness);
            Vector3 side_dim = new Vector3(thickness, field_side_height, field_width);



            #region 顶点坐标
            string vertexs = "";

            
            string faces="";
            int cur_face_index = 0;
            // Without walls, four flat white strips 0.10 m wide and 2 mm tall are centred at y =
            // 0.02 just outside the field edges. The strips along X are lengthened by 2 × 0.10 to
            // close the corners. The base grows by 0.6 m each way, to 4.2×3.3 for Tet.
            if (!bWall)
            {
                float frame_thick = 0.10f;
                float add_thick = 0.6f; 

                Vector3 dim = new Vector3(frame_thick, 0.002f,field_width );
                WriteBoxVertex(ref vertexs, new Vector3(field_len / 2 + frame_thick/2, thickness, 0), dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.WhiteFrame);
                WriteBoxVertex(ref vertexs, new Vector3(-field_len / 2-frame_thick / 2, thickness, 0), dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.WhiteFrame);

                dim = new Vector3(field_len+2*frame_thick, 0.002f, frame_thick);
                WriteBoxVertex(ref vertexs, new Vector3(0,thickness, field_width/2+frame_thick/2), dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.WhiteFrame);
                WriteBoxVertex(ref vertexs, new Vector3(0, thickness, -field_width/2-frame_thick/2), dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.WhiteFrame);

                dim = new Vector3(field_len+add_thick, thickness, field_width+add_thick);
                WriteBoxVertex(ref vertexs, new Vector3(0, thickness / 2, 0), dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.Base);            //外壁

            }
            else
            {
                // With walls, only the four outer walls and the base are drawn: no inner segments
                // and no quadrant cubes.
                WriteBoxVertex(ref vertexs, new Vector3(field_len / 2 - thickness / 2, side_delta, 0), side_dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.Wall);
                WriteBoxVertex(ref vertexs, new Vector3(-field_len / 2 + thickness / 2, side_delta, 0), side_dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.Wall);
                WriteBoxVertex(ref vertexs, new Vector3(0, side_delta, field_width / 2 - thickness / 2), wall_dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.Wall);
                WriteBoxVertex(ref vertexs, new Vector3(0, side_delta, -field_width / 2 + thickness / 2), wall_dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.Wall);
                WriteBoxVertex(ref vertexs, new Vector3(0, thickness / 2, 0), base_dim);
                faces += WriteFaces(ref cur_face_index, FieldMat.Base);            //外壁

            }

            #endregion

            #region 场地各对象
            // Field objects are written exactly as in GenFieldObjFile, on top of the base.
            foreach (BoxInfo temp in field_info.all_Boxs)
            {
                Vector3 dim = new Vector3(temp.width, temp.thickness, temp.height);
                Vector3 c = new Vector3(temp.cx, thickness + temp.thickness / 2, temp.cz);
                WriteBoxVertex(ref vertexs, c, dim);
                faces += WriteFaces(ref cur_face_index, temp.fm);
            }
            #endregion

            tw.WriteLine("BRASAREL");
            tw.WriteLine("# http://robot-field.example");
            tw.WriteLine("");

            tw.WriteLine("mtllib SField.mtl");
            tw.WriteLine("");
            tw.Write(vertexs);
            tw.WriteLine("");


            tw.WriteLine("vn  0.00 -1.00  0.00");
            tw.WriteLine("vn  0.00  1.00  0.00");
            tw.WriteLine("vn  1.00  0.00  0.00");
            tw.WriteLine("vn -0.00 -0.00  1.00");
            tw.WriteLine("vn -1.00 -0.00 -0.00");
            tw.WriteLine("vn  0.00  0.00 -1.00");

            tw.WriteLine(faces);

            tw.Close();
        }


        #region SuperGem objs
        /// <summary>
        /// Draws random points until one passes. It must not be in swamp or either object box at
        /// the point, and no obstacle, blind area or trap may lie within the 0.06 m ring (33
        /// samples). There is no try limit, so a field with no free spot keeps it looping.
        /// </summary>
        public Vector3 GetSuperGemPos_Secondary()
        {
                Random rdm = new Random(DateTime.Now.Millisecond);
                float x;
                float z;
                while(true)
                {
                    // Keeps 0.15 m from the edges: x within ±1.65 and z within ±1.2 on a Tet
                    // field.
                    x = field_info.Dimension.X / 2 - 0.15f;
                    z = field_info.Dimension.Y / 2 - 0.15f;

                    float cx = (float)rdm.NextDouble() * 2 - 1;
                    float cz = (float)rdm.NextDouble() * 2 - 1;


                    Vector3 pt = new Vector3(cx*x,0.022f,cz*z);

                    if (IsInSwampLand(pt.X, pt.Z)) continue;

                    if (IsInObjectBox(pt.X, pt.Z) != FieldObjectType.NULL) continue;
                    if (IsInObjectBox_Red(pt.X, pt.Z) != FieldObjectType.NULL) continue  ;

                    if (IsInArea(pt.X, pt.Z,0.06f , GameAreaType.Obstacle)) continue;

                    if (IsInArea(pt.X, pt.Z, 0.06f, GameAreaType.BlindArea)) continue;
                    if (IsInArea(pt.X, pt.Z, 0.06f, GameAreaType.Trap)) continue;

                    return pt;
                }

        }
        /// <summary>
        /// Picks one of four sides and a random point along it, 0.15 m in from that edge. PX/PY
        /// give the point's cell in a 3×3 split of the field.
        /// </summary>
        public Vector3 GetSuperGemPos_Primary(out int pos, out int PX , out int PY)
        {
            Random rdm = new Random(DateTime.Now.Millisecond);
            float x;
            float z;
            while(true)
            {
                // NextDouble() × 3.999 lies in [0, 3.999), so pos is 1, 2, 3 or 4.
                double pp = rdm.NextDouble() * 3.999f;
                pos = (int)(1 + pp);

                Vector3 pt = new Vector3(1000, 1000, 1000);
                x = field_info.Dimension.X / 2 - 0.15f;
                z = field_info.Dimension.Y / 2 - 0.15f;
                float cx = (float)(rdm.NextDouble() * 2 - 1);


                PX = 0;
                PY = 0;

                // Sides: 1 runs along +Z, 2 along −X, 3 along −Z, 4 along +X. Thirds split at cx =
                // ±0.33; PX 2 means the negative-X third and PY 2 the positive-Z third. Example on
                // Tet: pos 1 with cx −0.5 gives (−0.825, 0.022, 1.2), PX 2 and PY 2.
                if (pos == 1)
                {
                    pt = new Vector3(cx * x, 0.022f, z);
                    if (cx < -0.33) PX = 2;
                    else if (cx < 0.33) PX = 1;
                    else PX = 0;

                    PY = 2;

                }
                else if (pos == 2)
                {
                    pt = new Vector3(-x, 0.022f, cx * z);

                    PX = 2;
                    if (cx < -0.33) PY = 0;
                    else if (cx < 0.33) PY = 1;
                    else PY = 2;
                }
                else if (pos == 3)
                {
                    pt = new Vector3(cx * x, 0.022f, -z);

                    if (cx < -0.33) PX = 2;
                    else if (cx < 0.33) PX = 1;
                    else PX = 0;
                    PY = 0;
                }
                else if (pos == 4)
                {
                    pt = new Vector3(x, 0.022f, cx * z);
                    PX = 0;

                    if (cx < -0.33) PY = 0;
                    else if (cx < 0.33) PY = 1;
                    else PY = 2;

                }




                // Rejects a point in swamp, in a trap, or in either object box at the point
                // itself, or with an obstacle within the 0.04 m ring (25 samples); blind areas are
                // not checked. pos, PX and PY are reassigned on every try, so the out values
                // always match the returned point.
                if (IsInSwampLand(pt.X, pt.Z)) continue;

                if (IsInTrap(pt.X, pt.Z) == true) continue;

                if (IsInObjectBox(pt.X, pt.Z) != FieldObjectType.NULL) continue;
                if (IsInObjectBox_Red(pt.X, pt.Z) != FieldObjectType.NULL) continue;

                if (IsInArea(pt.X, pt.Z, 0.04f, GameAreaType.Obstacle)) continue;

                return pt;
            }

        }
        #endregion
    }
}
