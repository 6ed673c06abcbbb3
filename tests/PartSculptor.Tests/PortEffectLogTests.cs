using System.Collections.Generic;
using System.Linq;
using PartSculptor;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Docking ports, engine effects and the change log: J25-J27.</summary>
public class PortEffectLogTests
{
    [Fact]
    public void DockingPortTypeAndRangesFollowThePortFace()
    {
        Session.Start();
        Part port = Session.Place("dockingPort.cfg");
        ModuleDockingNode node = port.FindModuleImplementing<ModuleDockingNode>();
        // The port faces +Y, so X and Z size its face: 2 x 2 doubles the 1.25 m face to 2.5 m.
        Session.Stretch(port, 2f, 1f, 2f);
        Assert.Equal("size2", node.nodeType);
        Assert.Equal(1f, node.acquireRange, 5);
        Assert.Equal(0.12f, node.captureRange, 5);
        // Stretching along the port's own axis leaves the face, so the native values come back.
        Session.Stretch(port, 1f, 3f, 1f);
        Assert.Equal("size1", node.nodeType);
        Assert.Equal(0.5f, node.acquireRange, 5);
        // A face of 1.25 * sqrt(1.5) = 1.531 m is no stock size.
        Session.Stretch(port, 1.5f, 1f, 1f);
        Assert.Equal("PartSculptorDock_1531mm", node.nodeType);
        Assert.Equal(0.06f * Mathf.Sqrt(1.5f), node.captureRange, 5);
    }

    [Fact]
    public void EngineEffectsFollowTheStretchInsideAndBesideTheModelOnCopiesAndInFlight()
    {
        Session.Start("effectRefreshSeconds = 1");
        Part tank = Session.Place();
        AvailablePart info = Session.Load("engineEffects.cfg");
        // The engine's own effects: a plume beside its model and a half-size flame inside it.
        Host.AddEffect(info.partPrefab, "plume");
        Host.AddEffect(info.partPrefab, "flame", null, info.partPrefab.transform.Find("model")).localScale = 0.5f * Vector3.one;
        Part engine = Host.AddPart(info, tank, "bottom", "top");
        Host.Frame(2);
        Transform plume = engine.transform.Find("plume");
        Transform waterfall = Host.AddEffect(engine, "waterfallPlume", "Waterfall/Additive (Dynamic)");
        Transform plain = Host.AddEffect(engine, "shroud", "KSP/Diffuse");
        // The tank's stretch leaves the effects of the engine below it alone.
        Session.Stretch(tank, 8f, 1f, 1f);
        Assert.Equal(Vector3.one, plume.localScale);
        // 2 x 4 x 1 has a linear size of 2, in the world whether or not the effect is inside the
        // stretched model.
        Session.Stretch(engine, 2f, 4f, 1f);
        AssertEffectSizes(engine, 2f, 1f);
        Assert.Equal(2f, waterfall.localScale.y, 5);
        Assert.Equal(Vector3.one, plain.localScale);
        // A symmetry copy is copied from the stretched engine, yet starts from the native sizes.
        Part copy = Host.AddSymmetry(engine, 2)[1];
        Host.Frame(2);
        AssertEffectSizes(copy, 2f, 1f);
        Transform late = Host.AddEffect(engine, "late");
        Host.Frame();
        Assert.Equal(Vector3.one, late.localScale);
        Host.Frame(50);
        Assert.Equal(2f, late.localScale.z, 5);
        List<Part> engines = Host.LoadShip(Host.SaveShip(), GameScenes.FLIGHT).Where(p => p.partInfo == info).ToList();
        Host.Frame(2);
        Assert.Equal(2, engines.Count);
        foreach (Part loaded in engines) AssertEffectSizes(loaded, 2f, 1f);
    }

    /// <summary>Each axis of the engine's plume and flame in world scale.</summary>
    private static void AssertEffectSizes(Part engine, float plume, float flame)
    {
        Vector3 plumeSize = engine.transform.Find("plume").lossyScale, flameSize = engine.transform.Find("model/flame").lossyScale;
        for (int axis = 0; axis < 3; axis++)
        {
            Assert.Equal(plume, plumeSize[axis], 4);
            Assert.Equal(flame, flameSize[axis], 4);
        }
    }

    [Fact]
    public void ChangeLogNamesThePartAndEachChangedValueOnlyWhenOn()
    {
        Session.Start("debugLogChanges = true");
        Part tank = Session.Place();
        Session.Stretch(tank, 2f, 1f, 1f);
        string[] lines = Host.Log.Where(l => l.Contains("ScaleDebug exampleFuelTank")).ToArray();
        Assert.Contains(lines, l => l.EndsWith("[geometry] model.localScale: (1, 1, 1) -> (2, 1, 1) (prefab=(1, 1, 1))"));
        Assert.Contains(lines, l => l.Contains("[resource] LiquidFuel.maxAmount: 180 -> 360 (native=180; factor=2)"));
        // The surface node moves out with X; the top node stays where it was and logs nothing.
        Assert.Contains(lines, l => l.EndsWith("[attach node] surface.position: (0.625, 0, 0) -> (1.25, 0, 0)"));
        Assert.DoesNotContain(lines, l => l.Contains("top.position"));
        Session.Start();
        Session.Stretch(Session.Place(), 2f, 1f, 1f);
        Assert.DoesNotContain(Host.Log, l => l.Contains("ScaleDebug"));
    }
}
