using System.Globalization;
using System.Text.RegularExpressions;
using PartSculptor;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The scaling gizmo (J10) and the editor tool buttons (J11), driven by mouse and keys.</summary>
public class GizmoToolJobTests
{
    /// <summary>Screen pixels a metre spans at the origin's depth (10 m from the camera).</summary>
    private static float PixelsPerMetre
    {
        get { return Camera.main.WorldToScreenPoint(Vector3.right).x - Camera.main.WorldToScreenPoint(Vector3.zero).x; }
    }

    private static Vector3 Handle(string axis)
    {
        return Camera.main.WorldToScreenPoint(GameObject.Find("PartSculptor " + axis + " handle").transform.position);
    }

    private static Vector3 Corner(string button, int corner)
    {
        Vector3[] corners = new Vector3[4];
        ((RectTransform)GameObject.Find(button).transform).GetWorldCorners(corners);
        return corners[corner];
    }

    private static void Tap(KeyCode key) { Host.Key(key, true); Host.Frame(); Host.Key(key, false); Host.Frame(); }

    private static void ClickAt(Vector3 screen) { Host.Mouse(screen.x, screen.y); Host.Button(0, true); Host.Frame(); Host.Button(0, false); Host.Frame(); }

    /// <summary>Presses the handle, moves the mouse by (dx, dy) in steps, holding the keys given, and leaves the button down.</summary>
    private static void Drag(string axis, float dx, float dy, params KeyCode[] keys)
    {
        Vector3 start = Handle(axis);
        Host.Mouse(start.x, start.y); Host.Frame();
        foreach (KeyCode key in keys) Host.Key(key, true);
        Host.Button(0, true); Host.Frame();
        for (int i = 1; i <= 4; i++) { Host.Mouse(start.x + dx * i / 4, start.y + dy * i / 4); Host.Frame(); }
    }

    private static void Release(params KeyCode[] keys)
    {
        Host.Button(0, false); Host.Frame();
        foreach (KeyCode key in keys) Host.Key(key, false);
    }

    private static Vector3 Axes(Part part) { ModulePartSculptor m = part.Sculptor(); return new Vector3(m.scaleX, m.scaleY, m.scaleZ); }

    [Fact]
    public void DraggingTheXHandleStretchesXAndTheHandleFollowsTheMouse()
    {
        Session.Start();
        Part tank = Session.Place();
        Host.Select(tank);
        Host.ClickEvent(tank.Sculptor(), "ToggleScalingGizmo");
        Host.Frame();
        Assert.Contains("[Hide scaling gizmo]", Host.PAW(tank));
        Vector3 start = Handle("X");
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Drag("X", 60f, 4f);
        Assert.True(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Release();
        // The handle stands off the tank's side, half its 1.25 m width from the centre, so a unit
        // of scale moves it 0.625 m: 60 px along X grow X by 60 / (0.625 m in pixels).
        Assert.Equal(new Vector3(1f + 60f / (0.625f * PixelsPerMetre), 1f, 1f), Axes(tank), new Vector3Comparer(1e-3f));
        Assert.Equal(start.x + 60f, Handle("X").x, 1.0);
        // Its value label is drawn beside the handle, in GUI coordinates (y down).
        Match label = Regex.Match(Host.Screen, @"X: ([\d.]+) @\((\d+),(\d+),");
        Assert.Equal(tank.Sculptor().scaleX, float.Parse(label.Groups[1].Value, CultureInfo.InvariantCulture), 2);
        Assert.Equal(Handle("X").x + 12f, float.Parse(label.Groups[2].Value, CultureInfo.InvariantCulture), 1.0);
        Assert.Equal(1080f - Handle("X").y - 16f, float.Parse(label.Groups[3].Value, CultureInfo.InvariantCulture), 1.0);
        Assert.Equal(1, Host.Backups);
        Host.Mouse(100f, 100f); Host.Frame();
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Host.ClickEvent(tank.Sculptor(), "ToggleScalingGizmo");
        Host.Frame();
        Assert.Contains("[Show scaling gizmo]", Host.PAW(tank));
        Assert.Null(GameObject.Find("PartSculptor X handle"));
    }

    [Fact]
    public void ShiftSnapsAltKeepsProportionsCtrlCouplesXZAndEscOrRightClickCancels()
    {
        Session.Start();
        Part tank = Session.Place();
        Host.Select(tank);
        Host.ClickEvent(tank.Sculptor(), "ToggleScalingGizmo");
        Host.Frame();
        float xPixels = 0.625f * PixelsPerMetre, yPixels = 0.9375f * PixelsPerMetre;

        // Shift: 40 px of X rounds to a whole 0.05 step.
        Drag("X", 40f, 0f, KeyCode.LeftShift);
        Release(KeyCode.LeftShift);
        float x = 1f + Mathf.Round(40f / xPixels / 0.05f) * 0.05f;
        Assert.Equal(new Vector3(x, 1f, 1f), Axes(tank), new Vector3Comparer(1e-4f));

        // Alt: Y grows by 30 px of the 0.9375 m half height, X and Z by the same factor.
        Drag("Y", 0f, 30f, KeyCode.LeftAlt);
        Release(KeyCode.LeftAlt);
        float factor = 1f + 30f / yPixels;
        Assert.Equal(new Vector3(x * factor, factor, factor), Axes(tank), new Vector3Comparer(2e-3f));

        // Ctrl: X shrinks and Z keeps its ratio to X; Y stays.
        Vector3 before = Axes(tank);
        Drag("X", -20f, 0f, KeyCode.LeftControl);
        Release(KeyCode.LeftControl);
        Vector3 after = Axes(tank);
        Assert.True(after.x < before.x - 0.1f);
        Assert.Equal(before.z / before.x, after.z / after.x, 4);
        Assert.Equal(before.y, after.y);

        // Esc or a right-click during a drag puts back the scale from before it.
        foreach (KeyCode cancel in new[] { KeyCode.Escape, KeyCode.Mouse1 })
        {
            Drag("X", 50f, 0f);
            Assert.NotEqual(after, Axes(tank));
            Host.Key(cancel, true); Host.Frame(); Host.Key(cancel, false);
            Assert.Equal(after, Axes(tank));
            Release();
        }
        // One backup a drag, the cancelled ones included.
        Assert.Equal(5, Host.Backups);
    }

    [Fact]
    public void StretchAndMorphButtonsPickAPartAndSwitchModes()
    {
        Session.Start();
        Part tank = Session.Place();
        // Both buttons sit right of the stock row's last button (Root), the morph one after the stretch one.
        Assert.Equal(Corner("ButtonRoot", 3).x, Corner("PartSculptor Editor Tool", 0).x, 0.01);
        Assert.True(Corner("PartSculptor Morph Editor Tool", 0).x > Corner("PartSculptor Editor Tool", 3).x);
        // From another stock mode, the tool switches the editor to Place.
        Host.Click("ButtonOffset");
        Host.Frame();
        Assert.Equal(ConstructionMode.Move, EditorLogic.fetch.EditorConstructionMode);
        Host.Click("PartSculptor Editor Tool");
        Host.Frame();
        Assert.True(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Assert.Equal(ConstructionMode.Place, EditorLogic.fetch.EditorConstructionMode);
        ClickAt(Camera.main.WorldToScreenPoint(tank.transform.position));
        Assert.True(ScaleGizmo.IsFor(tank.Sculptor()));
        Assert.Contains("Stretch gizmo:", Host.Screen);
        Tap(KeyCode.M);
        Assert.False(ScaleGizmo.IsFor(tank.Sculptor()));
        Assert.True(FaceMorphGizmo.IsFor(tank.Sculptor()));
        Assert.Contains("Face morph:", Host.Screen);
        Tap(KeyCode.Escape);
        Assert.False(FaceMorphGizmo.IsFor(tank.Sculptor()));
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Assert.Equal("", Host.Screen);
    }

    [Fact]
    public void AStockToolANumberKeyOrUndoLeavesTheModeAndAPartWithoutTheModuleIsReported()
    {
        Session.Start();
        Part tank = Session.Place();
        ConfigNode plain = new ConfigNode("PART");
        plain.AddValue("name", "plainPart");
        plain.AddValue("title", "Plain Part");
        plain.AddValue("node_stack_top", "0, 0.5, 0, 0, 1, 0, 1");
        Part below = Host.AddPart(Host.LoadPart(plain), tank, "bottom", "top");
        Host.Frame(2);
        Host.Click("PartSculptor Morph Editor Tool");
        Host.Frame();
        ClickAt(Camera.main.WorldToScreenPoint(below.transform.position));
        const string failure = "Morph unavailable on Plain Part: no PartSculptor module";
        Assert.Contains(failure, Host.Screen);
        Assert.Contains(failure, Host.Messages);
        Host.Click("ButtonRotate");
        Host.Frame();
        Assert.Equal(ConstructionMode.Rotate, EditorLogic.fetch.EditorConstructionMode);
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
        Assert.DoesNotContain(failure, Host.Screen);

        Host.Click("PartSculptor Editor Tool");
        Host.Frame();
        Tap(KeyCode.Alpha3);
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));

        Host.Click("PartSculptor Editor Tool");
        Host.Frame();
        ClickAt(Camera.main.WorldToScreenPoint(tank.transform.position));
        Assert.True(ScaleGizmo.IsFor(tank.Sculptor()));
        Host.Key(KeyCode.LeftControl, true);
        Tap(KeyCode.Z);
        Host.Key(KeyCode.LeftControl, false);
        Assert.False(ScaleGizmo.IsFor(tank.Sculptor()));
        Assert.False(InputLockManager.IsLocked(ControlTypes.EDITOR_PAD_PICK_PLACE));
    }

    private sealed class Vector3Comparer : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        private readonly float tolerance;
        public Vector3Comparer(float tolerance) { this.tolerance = tolerance; }
        public bool Equals(Vector3 a, Vector3 b) { return Mathf.Abs(a.x - b.x) <= tolerance && Mathf.Abs(a.y - b.y) <= tolerance && Mathf.Abs(a.z - b.z) <= tolerance; }
        public int GetHashCode(Vector3 v) { return 0; }
    }
}
