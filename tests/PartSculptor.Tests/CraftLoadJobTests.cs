using System.Collections.Generic;
using System.Linq;
using PartSculptor;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>A stretched and morphed tank with stack children, saved and loaded: J18 in the editor, J17 in flight.</summary>
public class CraftLoadJobTests
{
    /// <summary>
    /// A 1.5 x 2 x 1.5 tank with its top face tilted 10° about X, a tank below hung 0.1 m low
    /// (as the offset tool leaves it) and a tank on top; 400 LiquidFuel. Returns the three parts.
    /// </summary>
    private static Part[] Craft()
    {
        Session.Start();
        Part tank = Session.Place();
        Part below = Host.AddPart(tank.partInfo, tank, "bottom", "top");
        Part above = Host.AddPart(tank.partInfo, tank, "top", "bottom");
        Host.Frame(2);
        Session.Stretch(tank, 1.5f, 2f, 1.5f);
        Host.SetField(tank.Sculptor(), "numericTiltFace", "Top");
        Host.SetField(tank.Sculptor(), "numericTiltXDegrees", 10f);
        Host.ClickEvent(tank.Sculptor(), "ApplyNumericFaceTilt");
        Host.Frame(2);
        below.transform.position += new Vector3(0f, -0.1f, 0f);
        tank.Resources.Get("LiquidFuel").amount = 400;
        return new[] { tank, below, above };
    }

    private static Vector3 NodeAt(Part part, string id) { return part.transform.TransformPoint(part.FindAttachNode(id).position); }

    private static Vector3[] Nodes(IEnumerable<Part> parts) { return parts.SelectMany(p => new[] { NodeAt(p, "top"), NodeAt(p, "bottom") }).ToArray(); }

    private static Vector3[] Vertices(Part part) { return part.GetComponentInChildren<MeshFilter>().sharedMesh.vertices; }

    /// <summary>The PAW without the two lines that are not saved: the last tilt status and the preset chooser.</summary>
    private static string Paw(Part part)
    {
        return string.Join("\n", Host.PAW(part).Split('\n').Where(l => !l.StartsWith("Numeric tilt status") && !l.StartsWith("Scale preset")));
    }

    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-4f, "expected " + expected.ToString("F5") + " got " + actual.ToString("F5"));
    }

    [Fact]
    public void AnEditorLoadPutsStackChildrenBackAtTheirSavedGaps()
    {
        Craft();
        ConfigNode craft = Host.SaveShip();
        // The player lowers maxScale: the tank loads 1.5 high, while the saved positions of its
        // children are those of the 2 high tank.
        Session.Start("maxScale = 1.5");
        Session.Load("fuelTank.cfg");
        List<Part> parts = Host.LoadShip(craft, GameScenes.EDITOR);
        Host.Frame(3);
        Part tank = parts[0], below = parts[1], above = parts[2];
        Assert.Equal(-1.40625f, NodeAt(tank, "bottom").y, 4);
        Assert.Equal(-1.975f, NodeAt(below, "top").y, 4);
        Host.Frame(20);
        // Each child node ends at its parent node plus the saved gap: 0.1 m below, none above.
        Near(NodeAt(tank, "bottom") + new Vector3(0f, -0.1f, 0f), NodeAt(below, "top"));
        Near(NodeAt(tank, "top"), NodeAt(above, "bottom"));
        Assert.Equal(1.40625f, NodeAt(tank, "top").y, 4);
    }

    [Fact]
    public void ACraftComesBackAsSavedInTheEditorAndInFlight()
    {
        Part[] saved = Craft();
        string paw = Paw(saved[0]);
        Vector3[] vertices = Vertices(saved[0]), nodes = Nodes(saved);
        Vector3 srf = saved[0].srfAttachNode.position;
        // Axes, tilts, volume, dry mass and cost, capacities and amounts all come back.
        List<Part> parts = Host.LoadShip(Host.SaveShip(), GameScenes.EDITOR);
        Host.Frame(20);
        Assert.Equal(paw, Paw(parts[0]));
        Assert.Equal(vertices, Vertices(parts[0]));
        Assert.Equal(nodes, Nodes(parts));
        parts = Host.LoadShip(Host.SaveShip(), GameScenes.FLIGHT);
        Host.Frame();
        Part tank = parts[0];
        Assert.Equal(Mathf.Tan(10f * Mathf.Deg2Rad), tank.Sculptor().morphTopTiltX, 5);
        Assert.Equal(vertices, Vertices(tank));
        Assert.Equal(nodes, Nodes(parts));
        Assert.Equal(srf, tank.srfAttachNode.position);
        Assert.Equal(400, tank.Resources.Get("LiquidFuel").amount, 3);
        Assert.Equal(810, tank.Resources.Get("LiquidFuel").maxAmount, 3);
        // Something else puts the prefab's model scale and top node back in the first frames;
        // the module lays its geometry on again and refreshes the open PAW's resource display.
        tank.transform.Find("model").localScale = Vector3.one;
        tank.FindAttachNode("top").position = new Vector3(0f, 0.9375f, 0f);
        Host.Select(tank);
        Assert.False(tank.PartActionWindow.displayDirty);
        Host.Frame(20);
        Assert.Equal(new Vector3(1.5f, 2f, 1.5f), tank.transform.Find("model").localScale);
        Assert.Equal(nodes[0], NodeAt(tank, "top"));
        Assert.True(tank.PartActionWindow.displayDirty);
    }
}
