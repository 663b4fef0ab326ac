/*
 * Exercises the message path between the library's entities and a U3DSimulator stub. Entities and
 * fields queue byte messages in the static MSG_Manager, and sim.Step() applies them to the
 * simulator's entity table. In the other direction, MSG_Manager.DispatchMSG delivers messages back
 * to entities and the camera. Each message is a 4-byte entity ID, a 4-byte command and a 4-byte
 * parameter length, followed by the parameters. Because MSG_Manager is static, some tests drain it
 * with TakeMSGs first so messages from earlier tests do not leak in.
 */
using System;
using System.Linq;
using CS.Base.Doc;
using CS.Math3D;
using Stubs;
using Xunit;
using ZALVETIA.Rescue.Lib;

public class SimulatorTests
{
    static byte[] Message(int id, int cmd, params byte[][] parts)
    {
        byte[] param = parts.SelectMany(p => p).ToArray();
        // BitConverter writes in machine byte order; the length field counts only the parameters
        // after the 12-byte header.
        return BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(cmd)).Concat(BitConverter.GetBytes(param.Length)).Concat(param).ToArray();
    }

    static byte[] State(bool active, Vector3 pos, Vector4 q)
    {
        // 29 bytes: one for the active flag, 12 for the position and 16 for the quaternion, the
        // same sizes the round-trip test adds up.
        byte[] b = new byte[29];
        int idx = 0;
        MSG_Manager.AddToBuffer(ref idx, b, active);
        MSG_Manager.AddToBuffer(ref idx, b, pos);
        MSG_Manager.AddToBuffer(ref idx, b, q);
        return b;
    }

    [Fact]
    public void Entity_CreateAndSetPoseReachTheSimulator()
    {
        FieldInfo fi;
        U3DSimulator sim = Helpers.Simulator(out fi);
        RscSYS.U3D_AssetBundle_Name = "bundle";
        BRASAREL_Entity e = new BRASAREL_Entity();
        e.Create("Mesh1", "one", new Vector3(1, 0, 2), new Vector3(0, 30, 0));
        // IDs from Create start above 7000 and are consecutive, as this test's last assert checks.
        Assert.True(e.EntityID > 7000);
        // Nothing reaches the simulator table until Step applies the queued messages.
        sim.Step();
        // s is fetched once and checked again after the second Step, so the simulator updates that
        // entry in place.
        U3DSimulator.Entity s = Helpers.Entity(sim, e);
        Assert.Equal(new object[] { true, "Mesh1", "bundle" }, new object[] { s.Active, s.Mesh, s.AssetBundle });
        Assert.Equal(new Vector3(1, 0, 2), s.Position);
        // Rotation travels as a quaternion, so the 30 degree yaw is checked after converting back,
        // to three decimal places.
        Assert.Equal(30, CMath.QuaternionToEuler(s.QRot).Y, 3);

        e.SetPose(new Vector3(-1, 0, 3), new Vector3(0, -90, 0));
        e.bActive = false;
        sim.Step();
        Assert.Equal(new Vector3(-1, 0, 3), s.Position);
        Assert.Equal(-90, CMath.QuaternionToEuler(s.QRot).Y, 3);
        Assert.False(s.Active);
        BRASAREL_Entity next = new BRASAREL_Entity();
        next.Create("Mesh1", "two", new Vector3(0, 0, 0), new Vector3(0, 0, 0));
        Assert.Equal(e.EntityID + 1, next.EntityID);
    }

    [Fact]
    public void UpdateEntityState_OnlyForItsIdAndLength()
    {
        BRASAREL_Entity e = new BRASAREL_Entity();
        e.Create("Mesh1", "one", new Vector3(1, 0, 2), new Vector3(0, 0, 0));
        Vector4 q = CMath.EulerToQuaternion(new Vector3(0, 45, 0));
        // Addressed to an ID 1000 above the entity's, so the entity must ignore it.
        MSG_Manager.DispatchMSG(Message(e.EntityID + 1000, (int)MSGCMD.UpdateEntityState, State(true, new Vector3(5, 0, 5), q)));
        // The parameters total 30 bytes and the length field says 30, but Take(41) cuts the body
        // to 29 bytes; a message whose length and body disagree must leave the pose unchanged.
        MSG_Manager.DispatchMSG(Message(e.EntityID, (int)MSGCMD.UpdateEntityState, State(true, new Vector3(6, 0, 6), q), new byte[1]).Take(41).ToArray());
        Assert.Equal(new Vector3(1, 0, 2), e.Position);
        // A well-formed update carries position, rotation and the active flag onto the entity, and
        // Rotation reads back the 45 degree yaw in degrees.
        MSG_Manager.DispatchMSG(Message(e.EntityID, (int)MSGCMD.UpdateEntityState, State(false, new Vector3(2, 0.5f, 3), q)));
        Assert.Equal(new Vector3(2, 0.5f, 3), e.Position);
        Assert.Equal(45, e.Rotation.Y, 3);
        Assert.False(e.bActive);
    }

    [Fact]
    public void TreasureHuntField_SendsItsFrameAndBoxes()
    {
        FieldInfo fi = Helpers.LoadField(false).field_info;
        U3DSimulator sim = new U3DSimulator();
        // Clears messages queued by earlier tests before the fields add theirs.
        MSG_Manager.TakeMSGs();
        TreasureHuntField wall = new TreasureHuntField(TreasureHuntField.FieldType.Wall, fi, new Vector3(0, 0, 10));
        sim.Step();
        // The wall uses entity 6030 and mesh Background2, and it sends 5 boxes plus one per box in
        // the field info.
        Assert.Equal(new object[] { 6030, "Background2", 5 + fi.all_Boxs.Count }, new object[] { wall.EntityID, sim.Entities[6030].Mesh, sim.Entities[6030].BoxCount });
        new TreasureHuntField(TreasureHuntField.FieldType.YellowBoundary, fi, new Vector3(0, 0, 0));
        sim.Step();
        Assert.Equal("Background1", sim.Entities[6020].Mesh);
        Assert.Equal(5, sim.Entities[6020].BoxCount);
        // NoBoundary reuses entity 6020, so its message replaces the yellow boundary's, and the
        // box count grows to 5 plus the field boxes.
        new TreasureHuntField(TreasureHuntField.FieldType.NoBoundary, fi, new Vector3(0, 0, 0));
        sim.Step();
        Assert.Equal(5 + fi.all_Boxs.Count, sim.Entities[6020].BoxCount);
        // the first field's obstacle box stands at the field's position plus its own
        Assert.Contains(sim.FieldBoxes, b => b.Position.X == 0 && b.Position.Z == 10 && b.Dimension.X == 0.2f);
    }

    [Fact]
    public void Gem_IsCreatedWithItsTypeAndMoves()
    {
        U3DSimulator sim = new U3DSimulator();
        RE_GEM gem = new RE_GEM(new Vector3(1, 0.02f, 10), new Vector3(0, 0, 0), GemType.Cyan, "GemCyan");
        // Name comes from the gem type, while the last constructor argument becomes the mesh.
        Assert.Equal("Cyan", gem.Name);
        Assert.Equal(GemType.Cyan, gem.gem_type);
        // The move happens before the first Step, so the simulator sees only the new position.
        gem.SetPose(new Vector3(0.5f, 0.02f, 9));
        sim.Step();
        Assert.Equal("GemCyan", Helpers.Entity(sim, gem).Mesh);
        Assert.Equal(new Vector3(0.5f, 0.02f, 9), Helpers.Entity(sim, gem).Position);
    }

    [Fact]
    public void MainCamera_SetsViewsAndReadsCameraUpdate()
    {
        U3DSimulator sim = new U3DSimulator();
        BRASAREL_MainCamera cam = new BRASAREL_MainCamera();
        // CreateFixEntity(6100) gives the camera the entities 6100 and 6101, both read below.
        cam.CreateFixEntity(6100);
        cam.SetCamView(new Vector3(0, 3, 7), new Vector3(0.5f, 0, 10));
        cam.SetOverheadCamView(new Vector3(0, 0, 0), new Vector3(9, 9, 9));
        sim.Step();
        Assert.Equal(new Vector3(0.5f, 0, 10), sim.Entities[6100].LookAt);
        Assert.Equal(new Vector3(0, 3, 7), sim.Entities[6101].Position);
        Assert.Equal(new Vector3(0.5f, 0, 10), sim.Entities[6101].LookAt);
        cam.SetOverheadCamView(new Vector3(0, 4, 10), new Vector3(0, 0, 10.5f));
        sim.Step();
        Assert.Equal(new Vector3(0, 0, 10.5f), sim.Entities[6101].LookAt);

        cam.LookAt = new Vector3(0, 0, 0);
        // Three floats in a CameraUpdate message set the look-at to (1, 2, 3), replacing the zero
        // set just before, while the position from SetCamView stays.
        MSG_Manager.DispatchMSG(Message(6100, (int)MSGCMD.CameraUpdate, BitConverter.GetBytes(1f), BitConverter.GetBytes(2f), BitConverter.GetBytes(3f)));
        MyVector3 look = cam.GetMCLookAt(), pos = cam.GetMCPosition();
        Assert.Equal(new[] { 1f, 2f, 3f, 0, 3, 7 }, new[] { look.X, look.Y, look.Z, pos.X, pos.Y, pos.Z });
    }

    [Fact]
    public void MSG_Manager_ReadsBackWhatItWrites()
    {
        byte[] buf = new byte[128];
        int idx = 0;
        MSG_Manager.AddToBuffer(ref idx, buf, true);
        MSG_Manager.AddToBuffer(ref idx, buf, (short)-12);
        MSG_Manager.AddToBuffer(ref idx, buf, 123456);
        MSG_Manager.AddToBuffer(ref idx, buf, 1.5f);
        MSG_Manager.AddToBuffer(ref idx, buf, "宝石 gem");
        MSG_Manager.AddToBuffer(ref idx, buf, new Vector3(1, 2, 3));
        MSG_Manager.AddToBuffer(ref idx, buf, new Vector4(4, 5, 6, 7));
        // Sizes are 1, 2, 4 and 4, then 14 for the string (its 10 UTF-8 bytes plus 4), then 12 and
        // 16 for the vectors.
        Assert.Equal(1 + 2 + 4 + 4 + 4 + 10 + 12 + 16, idx);
        int end = idx;
        idx = 0;
        Assert.True(MSG_Manager.ReadBool(buf, ref idx));
        Assert.Equal(-12, MSG_Manager.ReadShort(buf, ref idx));
        Assert.Equal(123456, MSG_Manager.ReadInt(buf, ref idx));
        Assert.Equal(1.5f, MSG_Manager.ReadFloat(buf, ref idx));
        Assert.Equal("宝石 gem", MSG_Manager.ReadString(buf, ref idx));
        Assert.Equal(new Vector3(1, 2, 3), MSG_Manager.ReadVector3D(buf, ref idx));
        Assert.Equal(new Vector4(4, 5, 6, 7), MSG_Manager.ReadVector4D(buf, ref idx));
        // Reading in the same order must end exactly where writing ended.
        Assert.Equal(end, idx);
    }

    [Fact]
    public void AddMSG_ReplacesOnlyTheSameEntityAndCommand()
    {
        MSG_Manager.TakeMSGs();
        MSG_Manager.AddMSG(1, 2, new byte[] { 1 }, 1);
        MSG_Manager.AddMSG(1, 2, new byte[] { 2 }, 1);
        MSG_Manager.AddMSG(1, 3, new byte[] { 3 }, 1, true);
        MSG_Manager.AddMSG(2, 2, new byte[] { 4 }, 1, true);
        // Entity 1 with command 2 is added three times, yet only one such message remains; it
        // holds the last payload and comes after the other two.
        MSG_Manager.AddMSG(1, 2, new byte[] { 5, 6 }, 2, true);
        var msgs = MSG_Manager.TakeMSGs();
        // Byte 12 is the first parameter byte after the header, so it tells the messages apart.
        Assert.Equal(new[] { 3, 4, 5 }, msgs.Select(m => (int)m[12]));
        // The kept message reads ID 1, command 2 and length 2, then the bytes 5 and 6.
        Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, 2, 0, 0, 0, 5, 6 }, msgs[2]);
        // TakeMSGs hands over the queue and leaves it empty.
        Assert.Empty(MSG_Manager.TakeMSGs());
    }
}
