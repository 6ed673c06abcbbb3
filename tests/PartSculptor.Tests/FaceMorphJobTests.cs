using System.Collections.Generic;
using System.Linq;
using PartSculptor;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Face morph by numbers (J8), face morph handles (J9) and attach matching (J12).</summary>
public class FaceMorphJobTests
{
    private static readonly float Tan20 = Mathf.Tan(20f * Mathf.Deg2Rad);

    /// <summary>The distinct world positions of the vertices of the part's model mesh.</summary>
    private static List<Vector3> Corners(Part part)
    {
        MeshFilter filter = part.transform.Find("model").GetComponentInChildren<MeshFilter>();
        List<Vector3> corners = new List<Vector3>();
        foreach (Vector3 v in filter.sharedMesh.vertices.Select(v => filter.transform.TransformPoint(v)))
            if (!corners.Any(c => (c - v).magnitude < 1e-4f)) corners.Add(v);
        return corners;
    }

    private static bool Has(List<Vector3> corners, float x, float y, float z)
    {
        return corners.Any(c => (c - new Vector3(x, y, z)).magnitude < 1e-3f);
    }

    private static void TiltByNumbers(Part part, string face, float x, float z)
    {
        Host.SetField(part.Sculptor(), "numericTiltFace", face);
        Host.SetField(part.Sculptor(), "numericTiltXDegrees", x);
        Host.SetField(part.Sculptor(), "numericTiltZDegrees", z);
        Host.ClickEvent(part.Sculptor(), "ApplyNumericFaceTilt");
        Host.Frame(2);
    }

    /// <summary>A mouse drag of the handle drawn at the part-local point, with keys held from the press.</summary>
    private static void Drag(Part part, Vector3 handle, float dx, float dy, KeyCode cancel = KeyCode.None, params KeyCode[] keys)
    {
        Vector3 at = Camera.main.WorldToScreenPoint(part.transform.TransformPoint(handle));
        Host.Mouse(at.x, at.y);
        Host.Frame();
        foreach (KeyCode key in keys) Host.Key(key, true);
        Host.Button(0, true);
        Host.Frame();
        Host.Mouse(at.x + dx, at.y + dy);
        Host.Frame(2);
        if (cancel != KeyCode.None) { Host.Key(cancel, true); Host.Frame(); Host.Key(cancel, false); }
        Host.Button(0, false);
        foreach (KeyCode key in keys) Host.Key(key, false);
        Host.Frame(2);
    }

    [Fact]
    public void TiltingAFaceByNumbersShearsTheMeshAndTurnsItsNode()
    {
        Session.Start();
        Part tank = Session.Place();
        Host.Select(tank);
        TiltByNumbers(tank, "Top", 20f, 0f);
        // The top face rises by tan 20° along +X; the top node keeps its place and turns 20°.
        List<Vector3> corners = Corners(tank);
        Assert.True(Has(corners, 0.625f, 0.9375f + 0.625f * Tan20, 0.625f));
        Assert.True(Has(corners, -0.625f, 0.9375f - 0.625f * Tan20, -0.625f));
        Assert.True(Has(corners, 0.625f, -0.9375f, 0.625f));
        AttachNode top = tank.FindAttachNode("top");
        Assert.Equal(new Vector3(0f, 0.9375f, 0f), top.position);
        Assert.Equal(-Mathf.Sin(20f * Mathf.Deg2Rad), top.orientation.x, 4);
        Assert.Equal(Mathf.Cos(20f * Mathf.Deg2Rad), top.orientation.y, 4);
        Assert.Equal("20.0° (X +20.0°, Z 0.0°)", Session.PawValue(tank, "Top face tilt"));
        Assert.Equal("0.0° (X 0.0°, Z 0.0°)", Session.PawValue(tank, "Bottom face tilt"));
        Assert.Equal("Applied Top face: X 20°, Z 0°", Session.PawValue(tank, "Numeric tilt status"));
        Assert.Equal(1, Host.Backups);
        // A shear keeps the volume, so mass and capacity stay.
        Assert.Equal("1x", Session.PawValue(tank, "Volume multiplier"));
        Assert.Equal(180, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        // The side node keeps its size through the morph.
        Assert.Equal(1, tank.srfAttachNode.size);

        Host.ClickEvent(tank.Sculptor(), "ResetFaceMorph");
        Host.Frame(2);
        Assert.True(Has(Corners(tank), 0.625f, 0.9375f, 0.625f));
        Assert.Equal(Vector3.up, top.orientation);
        Assert.Equal("0.0° (X 0.0°, Z 0.0°)", Session.PawValue(tank, "Top face tilt"));
    }

    /// <summary>The slope along X of the bottom or top face of the model's mesh, in degrees.</summary>
    private static float SlopeX(Part part, bool top)
    {
        List<Vector3> corners = Corners(part);
        float halfWidth = corners.Max(c => c.x);
        float[] ends = new[] { halfWidth, -halfWidth }.Select(x => corners.Where(c => Mathf.Abs(c.x - x) < 1e-4f && c.z > 0f)
            .Select(c => c.y).OrderBy(y => top ? -y : y).First()).ToArray();
        return Mathf.Atan2(ends[0] - ends[1], 2f * halfWidth) * Mathf.Rad2Deg;
    }

    [Fact]
    public void FaceAnglesOnAStretchedPartAreTheAnglesOfTheMesh()
    {
        Session.Start();
        Part tank = Session.Place();
        Host.Select(tank);
        TiltByNumbers(tank, "Top", 20f, 0f);
        // Twice as wide, the part keeps its top face at 20°, and a typed angle gives that slope.
        Session.Stretch(tank, 2f, 1f, 1f);
        TiltByNumbers(tank, "Bottom", -30f, 0f);
        Assert.Equal(20f, SlopeX(tank, true), 2);
        Assert.Equal(-30f, SlopeX(tank, false), 2);
        Assert.Equal("20.0° (X +20.0°, Z 0.0°)", Session.PawValue(tank, "Top face tilt"));
        Assert.Equal("30.0° (X -30.0°, Z 0.0°)", Session.PawValue(tank, "Bottom face tilt"));
    }

    [Fact]
    public void AnAnglePastMaxFaceTiltIsRefused()
    {
        Session.Start("maxFaceTilt = 0.5");
        Part tank = Session.Place();
        Host.Select(tank);
        // tan 20° = 0.364 is within the limit, tan 30° = 0.577 is not.
        TiltByNumbers(tank, "Bottom", 20f, 0f);
        TiltByNumbers(tank, "Bottom", 30f, 0f);
        Assert.Equal("Angle exceeds maxFaceTilt or has invalid face dimensions", Session.PawValue(tank, "Numeric tilt status"));
        Assert.Contains("PartSculptor: Angle exceeds maxFaceTilt or has invalid face dimensions", Host.Messages);
        Assert.Equal(Tan20, tank.Sculptor().morphBottomTiltX, 4);
        Assert.Equal("20.0° (X +20.0°, Z 0.0°)", Session.PawValue(tank, "Bottom face tilt"));
    }

    [Fact]
    public void DraggingFaceHandlesResizesTiltsAndMovesTheFace()
    {
        Session.Start();
        Part tank = Session.Place();
        Host.Select(tank);
        ModulePartSculptor sculptor = tank.Sculptor();
        Host.ClickEvent(sculptor, "ToggleFaceMorphGizmo");
        Host.Frame();
        Assert.Contains("corners = X/Z taper", Host.Screen);

        // A corner dragged 50 px out along X: with Lock X/Z the whole top face grows by the
        // corner's share of its radius, 1 + 0.625 * dx / (2 * 0.625²) with dx the 50 px on the
        // face plane, 1.4 when snapped (Shift).
        Drag(tank, new Vector3(0.625f, 0.9375f, -0.625f), 50f, 0f, KeyCode.None, KeyCode.LeftShift);
        Assert.Equal(1.4f, sculptor.morphTopX, 4);
        Assert.Equal(1.4f, sculptor.morphTopZ, 4);
        Assert.True(Has(Corners(tank), 0.875f, 0.9375f, -0.875f));
        float volume = (2f + 2f * 1.4f + 2f * 1.96f) / 6f;
        Assert.Equal(volume.ToString("0.###") + "x", Session.PawValue(tank, "Volume multiplier"));
        Assert.Equal(180 * volume, tank.Resources.Get("LiquidFuel").maxAmount, 2);
        Assert.Equal(0.25f * volume, sculptor.GetModuleMass(tank.mass, ModifierStagingSituation.CURRENT) + tank.mass, 4);
        Assert.Equal(1, Host.Backups);

        // Alt on the +X edge handle tilts the face so that the handle stays under the cursor.
        Drag(tank, new Vector3(0.875f, 0.9375f, 0f), 0f, 40f, KeyCode.None, KeyCode.LeftAlt);
        Vector3 edge = new Vector3(0.875f, 0.9375f + 0.625f * sculptor.morphTopTiltX, 0f);
        Vector3 start = Camera.main.WorldToScreenPoint(new Vector3(0.875f, 0.9375f, 0f));
        Assert.Equal(start.y + 40f, Camera.main.WorldToScreenPoint(edge).y, 1);
        Assert.Equal(0f, sculptor.morphTopTiltZ);
        Assert.Equal(2, Host.Backups);

        // Alt+Shift moves the face; Esc puts back the faces of the drag start.
        Drag(tank, edge, 40f, 0f, KeyCode.Escape, KeyCode.LeftAlt, KeyCode.LeftShift);
        Assert.Equal(0f, sculptor.morphTopOffsetX);
        Assert.Equal(1.4f, sculptor.morphTopX, 4);
        Drag(tank, edge, 40f, 0f, KeyCode.None, KeyCode.LeftAlt, KeyCode.LeftShift);
        // 40 px at 10 m is 0.428 m, in half-face units 0.684, snapped to 0.7.
        Assert.Equal(0.7f, sculptor.morphTopOffsetX, 4);
        Assert.Equal(new Vector3(0.4375f, 0.9375f, 0f), tank.FindAttachNode("top").position);
        Assert.Equal(4, Host.Backups);
    }

    [Fact]
    public void ACopyOfAMorphedAndStretchedPartKeepsItsModuleValues()
    {
        Session.Start();
        Host.LoadConfig(System.IO.Path.Combine(Session.Checkout, "example", "exponents.cfg"));
        Part engine = Session.Place("engine.cfg");
        Host.Select(engine);
        Host.ClickEvent(engine.Sculptor(), "ToggleFaceMorphGizmo");
        Host.Frame();
        Drag(engine, new Vector3(0.625f, 0.75f, -0.625f), 50f, 0f, KeyCode.None, KeyCode.LeftShift);
        Session.Stretch(engine, 2f, 2f, 2f);
        // The module values follow the axes alone: maxThrust 200 x 8^(2/3), minThrust 20 x 8.
        Part copy = Host.AddSymmetry(engine, 2)[1];
        Host.Frame(2);
        Assert.Equal(800f, copy.FindModuleImplementing<ModuleEngines>().maxThrust, 2);
        Assert.Equal(160f, copy.FindModuleImplementing<ModuleEngines>().minThrust, 2);
    }

    [Fact]
    public void AStackAttachedPartIsRescaledToTheLargerNode()
    {
        Session.Start();
        Part big = Session.Place("bigTank.cfg");
        Host.Select(big);
        Host.SetField(big.Sculptor(), "matchNodeSizes", true);
        Host.Frame();
        Part small = Host.AddPart(Session.Load("fuelTank.cfg"), big, "bottom", "top");
        Host.Frame(3);
        // Size 2 over size 1: the 1.25 m part doubles across, its height stays.
        ModulePartSculptor sculptor = small.Sculptor();
        Assert.Equal(new Vector3(2f, 1f, 2f), new Vector3(sculptor.scaleX, sculptor.scaleY, sculptor.scaleZ));
        Assert.Equal(2, small.FindAttachNode("top").size);
        Assert.Equal(720, small.Resources.Get("LiquidFuel").maxAmount, 3);
        Assert.Equal(-0.9375f - 0.9375f, small.transform.position.y, 4);
    }

    [Fact]
    public void AnAttachedFaceIsFittedToTheParentsMorphedFace()
    {
        Session.Start();
        Part tank = Session.Place();
        Host.Select(tank);
        TiltByNumbers(tank, "Bottom", 20f, 0f);
        Host.SetField(tank.Sculptor(), "matchAttachedFaces", true);
        Host.Frame();
        // The child snaps to the tilted node, turned 20°; its flat top face is fitted to the
        // slanted face: stretched along X to 1 / cos 20°, so all four corners meet.
        Part child = Host.AddPart(tank.partInfo, tank, "bottom", "top");
        Host.Frame(3);
        Assert.Equal(20f, Quaternion.Angle(Quaternion.identity, child.transform.rotation), 2);
        ModulePartSculptor fitted = child.Sculptor();
        Assert.Equal(1f / Mathf.Cos(20f * Mathf.Deg2Rad), fitted.morphTopX, 3);
        Assert.Equal(1f, fitted.morphTopZ, 4);
        Assert.Equal(0f, fitted.morphTopTiltX, 4);
        Assert.Equal(4, Corners(tank).Count(p => Has(Corners(child), p.x, p.y, p.z)));

        // Without matching the face stays as reset, until "Match face to parent now".
        Host.SetField(tank.Sculptor(), "matchAttachedFaces", false);
        Host.ClickEvent(fitted, "ResetFaceMorph");
        Host.Frame();
        Assert.Equal(1f, fitted.morphTopX);
        Host.ClickEvent(fitted, "MatchFaceToParentNow");
        Host.Frame();
        Assert.Equal("PartSculptor: Attached top face matched", Host.Messages.Last());
        Assert.Equal(1f / Mathf.Cos(20f * Mathf.Deg2Rad), fitted.morphTopX, 3);
        Assert.Equal(4, Corners(tank).Count(p => Has(Corners(child), p.x, p.y, p.z)));

        // The child's own tilt fits the parent's face to it, and the child stays where it is.
        Host.SetField(fitted, "matchAttachedFaces", true);
        Quaternion turned = child.transform.rotation;
        TiltByNumbers(child, "Top", 10f, 0f);
        Assert.Equal(turned, child.transform.rotation);
        Assert.Equal(4, Corners(tank).Count(p => Has(Corners(child), p.x, p.y, p.z)));
    }

    [Fact]
    public void AMorphStepIsMirroredOntoTheNeighbourAndTheChildTurns()
    {
        Session.Start();
        Part tank = Session.Place();
        Part child = Host.AddPart(tank.partInfo, tank, "bottom", "top");
        Host.Frame(2);
        Host.Select(tank);
        Host.SetField(tank.Sculptor(), "copyAttachedMorphSteps", true);
        Host.Frame();
        TiltByNumbers(tank, "Bottom", 20f, 0f);
        // The child's top face takes the mirrored step, and the child turns by both tilts, 40°,
        // so that the two faces still meet corner to corner.
        Assert.Equal(-Tan20, child.Sculptor().morphTopTiltX, 4);
        Assert.Equal(40f, child.transform.rotation.eulerAngles.z, 2);
        Assert.Equal(40f, Quaternion.Angle(Quaternion.identity, child.transform.rotation), 2);
        Assert.Equal(4, Corners(tank).Count(p => Has(Corners(child), p.x, p.y, p.z)));
        Vector3 joint = child.transform.TransformPoint(child.FindAttachNode("top").position);
        Assert.Equal(0f, (joint - new Vector3(0f, -0.9375f, 0f)).magnitude, 4);
    }
}
