/*
 * Builds a playing field as a list of boxes (center, size, color) and sends it as one
 * CreateArguField message under a fixed entity ID. The constructor fills BoxShapes with a layout
 * chosen by FieldType, then calls CreateField. CreateField picks the background mesh and entity ID
 * from the position's Z: above 6 it uses Background2 and ID 6030, otherwise Background1 and ID
 * 6020. A layout builder must run before CreateField, which reads BoxShapes.
 */
using System;
using System.Collections.Generic;
using CS.Base.Doc;
using CS.Math3D;

namespace ZALVETIA.Rescue.Lib
{
   public class TreasureHuntField : BRASAREL_Entity
    {
        public TreasureHuntField() { }


        /// <summary>
        /// Center position, full size along X, Y and Z (Dimemsion), and an RGBA color for one box.
        /// </summary>
        public struct BoxShape
        {
            public Vector3 Position;
            public Vector3 Dimemsion;
            public Vector4 DiffuseColor;
            public BoxShape(Vector3 pos,Vector3 dim, Vector4 color)
            {
                Position = pos;
                Dimemsion = dim;
                DiffuseColor = color;
            }
        }
        List<BoxShape> BoxShapes;
        
        /// <summary>
        /// Builds outer walls plus half-length inner walls through the center, a floor slab, and
        /// one box per BoxInfo. fi.Dimension.Y is used as the depth along Z.
        /// </summary>
        private void CreateMixedField(FieldInfo fi, Vector3 position)
        {
            BoxShapes = new List<BoxShape>();

            float thick = 0.02f;
            float w = fi.Dimension.X;
            float d = fi.Dimension.Y;
            float height = 0.14f;
            // With height 0.14 and thick 0.02, mcy is 0.08, so walls span Y 0.01 to 0.15 over a
            // floor spanning 0 to 0.02.
            float mcy = height / 2 + thick / 2;

            Vector3 mainSize = new Vector3(w, thick, d);

  
            Vector3 dim1 = new Vector3(w, height, thick);
            Vector3 dim2 = new Vector3(w / 2, height, thick);
            Vector3 dim3 = new Vector3(thick, height, d);

            Vector3 dim4 = new Vector3(thick, height, d / 2);
          


            Vector4 color = new Vector4(0.1f, 0.2f, 0.1f, 1.0f);

            // With w=2 and thick 0.02, the outer side wall sits at X=0.99 and the inner one at
            // X=0.49. The inner wall spans half the depth around Z=0.
            BoxShapes.Add(new BoxShape(new Vector3(w / 2 - thick / 2, mcy, 0), dim3, color));
            BoxShapes.Add(new BoxShape(new Vector3(w / 4 - thick / 2, mcy, 0), dim4, color));

            BoxShapes.Add(new BoxShape(new Vector3(-w / 2 + thick / 2, mcy, 0), dim3, color));
            BoxShapes.Add(new BoxShape(new Vector3(-w / 4 + thick / 2, mcy, 0), dim4, color));
          
            BoxShapes.Add(new BoxShape(new Vector3(0, mcy, d / 2 - thick / 2), dim1, color));
            BoxShapes.Add(new BoxShape(new Vector3(0, mcy, d/ 4 - thick / 2), dim2, color));

          
            BoxShapes.Add(new BoxShape(new Vector3(0, mcy, -d / 2 + thick / 2), dim1, color));
            BoxShapes.Add(new BoxShape(new Vector3(0, mcy, -d / 4 + thick / 2), dim2, color));
           
            color = new Vector4(0.76f, 0.76f, 0.76f, 1.0f);

            BoxShapes.Add(new BoxShape(new Vector3(0, thick / 2,0), mainSize, color));

       

            for(int i=0; i< fi.all_Boxs.Count; i++)
            {
                // Each box is set on the floor top. Its Y center is thick plus half its thickness;
                // width runs along X and height along Z.
                BoxInfo bx = fi.all_Boxs[i];
                Vector3 dim = new Vector3(bx.width, bx.thickness, bx.height);
                Vector3 pos = new Vector3(bx.cx, thick + bx.thickness/2, bx.cz);
                BoxShapes.Add(new BoxShape(pos, dim, new Vector4(bx.red, bx.green, bx.blue, 1)));
            }
            
           
        }



        /// <summary>
        /// Builds four full-length walls and a floor in a single color, then adds the BoxInfo
        /// boxes.
        /// </summary>
        private void CreateVirtualField_Frame(FieldInfo fi, Vector3 position)
        {
            BoxShapes = new List<BoxShape>();

            float thick = 0.02f;
            float w = fi.Dimension.X;
            float d = fi.Dimension.Y;
            float height = 0.14f;
            float mcy = height / 2 + thick / 2;

            Vector3 mainSize = new Vector3(w, thick, d);


            Vector3 dim1 = new Vector3(w, height, thick);
            Vector3 dim3 = new Vector3(thick, height, d);

    

            Vector4 color = new Vector4(0.1f, 0.3f, 0.2f, 1.0f);

            BoxShapes.Add(new BoxShape(new Vector3(w / 2 - thick / 2, mcy, 0), dim3, color));

            
            BoxShapes.Add(new BoxShape(new Vector3(-w / 2 + thick / 2, mcy, 0), dim3, color));
 

            BoxShapes.Add(new BoxShape(new Vector3(0, mcy, d / 2 - thick / 2), dim1, color));
          
            BoxShapes.Add(new BoxShape(new Vector3(0, mcy, -d / 2 + thick / 2), dim1, color));
    
            BoxShapes.Add(new BoxShape(new Vector3(0, thick / 2, 0), mainSize, color));

   

            for (int i = 0; i < fi.all_Boxs.Count; i++)
            {
                BoxInfo bx = fi.all_Boxs[i];
                color = new Vector4(bx.red, bx.green, bx.blue, 1);
                // The extra 0.002 is added around an unchanged center, so the box extends 0.001
                // beyond its nominal thickness on each face.
                Vector3 dim = new Vector3(bx.width, bx.thickness+0.002f, bx.height);
                Vector3 pos = new Vector3(bx.cx, thick + bx.thickness / 2, bx.cz);
                BoxShapes.Add(new BoxShape(pos, dim, color));
            }


        }


        /// <summary>
        /// Draws the boundary as thin 0.002-high strips just outside the field edge, on a floor 0.6
        /// larger in each direction. BoxInfo boxes are added only when bBlindArea is true.
        /// </summary>
        private void CreateVirtualField_NoFrame(FieldInfo fi, Vector3 position, float WallThick = 0.1f, bool bBlindArea = false)
        {
            BoxShapes = new List<BoxShape>();

            float thick = 0.02f;
            float w = fi.Dimension.X;
            float d = fi.Dimension.Y;
            float height = 0.14f;
            float mcy = height / 2 + thick / 2;

            Vector3 mainSize = new Vector3(w+0.6f, thick, d + 0.6f);


            // The X strips span w plus both strip widths, so they cover the corners. For w=2 and
            // WallThick 0.1, the Z strips are centered at X=±1.05.
            Vector3 dim4 = new Vector3(w + WallThick*2, 0.002f, WallThick);
            Vector3 dim5 = new Vector3(WallThick, 0.002f, d);


            Vector4 color = new Vector4(1.0f, 1f, 0, 1.0f);

            BoxShapes.Add(new BoxShape(new Vector3(w / 2 + WallThick / 2, thick, 0), dim5, color));

            BoxShapes.Add(new BoxShape(new Vector3(-w / 2 - WallThick/ 2, thick, 0), dim5, color));

            BoxShapes.Add(new BoxShape(new Vector3(0, thick, d / 2+ WallThick/2), dim4, color));

            BoxShapes.Add(new BoxShape(new Vector3(0, thick, -d / 2-WallThick / 2), dim4, color));

            color = new Vector4(0.82f, 0.82f, 0.82f, 1.0f);

            BoxShapes.Add(new BoxShape(new Vector3(0, thick / 2, 0), mainSize, color));


            if ( bBlindArea )
            {
                for (int i = 0; i < fi.all_Boxs.Count; i++)
                {
                    BoxInfo bx = fi.all_Boxs[i];
                    color = new Vector4(bx.red, bx.green, bx.blue, 1);
                    Vector3 dim = new Vector3(bx.width, bx.thickness + 0.002f, bx.height);
                    // Unlike the framed layouts, the Y center here is thick plus the full
                    // thickness.
                    Vector3 pos = new Vector3(bx.cx, thick + bx.thickness, bx.cz);
                    BoxShapes.Add(new BoxShape(pos, dim, color));
                }

            }


        }
        public enum FieldType
        {
            Wall = 0,
            YellowBoundary = 1,
            NoBoundary =2
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public TreasureHuntField(FieldType type, FieldInfo fi, Vector3 position)
        {
           // Wall gives the framed layout. YellowBoundary gives border strips 0.1 wide. NoBoundary
           // gives 0.01-wide strips plus the BoxInfo boxes.
           if(type == FieldType.Wall)
                CreateVirtualField_Frame(fi, position);
           else if(type == FieldType.YellowBoundary)
                CreateVirtualField_NoFrame(fi, position);
           else if(type == FieldType.NoBoundary )
                CreateVirtualField_NoFrame(fi, position, 0.01f, true);    

            // Z above 6 selects the second field, e.g. Z=8 gives Background2 and ID 6030.
            if (position.Z > 6)
                CreateField(2, 6030, position);
            else
                CreateField(1, 6020, position);

        }

        public int level = 0;

        /// <summary>
        /// 创建寻宝场地
        /// </summary>
        public void CreateField(int id, int enID_ToCreate, Vector3 pos)
        {
            string meshName = "Background" + id;
            // Must come before bActive and EntityID are written, because it sets isInstant, the
            // receive handler and the fixed ID.
            CreateFixEntity(enID_ToCreate);
  


            // The field is always created with zero rotation.
            Vector4 rot = CMath.EulerToQuaternion(new Vector3(0, 0, 0));

            int idx = 0;
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, bActive);
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(pos));
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_QRot(rot));
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, meshName);
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, RscSYS.U3D_AssetBundle_Name);

            // After the count, each box sends its converted position, its raw size and its color,
            // in that order.
            MSG_Manager.AddToBuffer(ref idx, _SendBuf, BoxShapes.Count);
            for (int i = 0; i < BoxShapes.Count; i++ )
            {
                MSG_Manager.AddToBuffer(ref idx, _SendBuf, ToU3D_Position(BoxShapes[i].Position));
                MSG_Manager.AddToBuffer(ref idx, _SendBuf, BoxShapes[i].Dimemsion);
                MSG_Manager.AddToBuffer(ref idx, _SendBuf, BoxShapes[i].DiffuseColor);

            }
            // Sent under the fixed ID given to CreateFixEntity.
            MSG_Manager.AddMSG(EntityID, (int)MSGCMD.CreateArguField, _SendBuf, idx);
        }
    }
}
