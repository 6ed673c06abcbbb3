using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// Sizes a part's docking ports with its stretch. The port face scale comes from the port's
    /// direction and the part's total scale; the capture distances follow it, and the node type
    /// becomes the stock or PartSculptor size matching the scaled face.
    /// </summary>
    internal sealed class DockingPortScaling
    {
        private sealed class Port
        {
            internal ModuleDockingNode Module;
            internal Vector3 Direction;
            internal string NativeType, WrittenType;
            internal float NativeAcquire, NativeCapture, WrittenAcquire, WrittenCapture;
            internal double FaceScale = 1;
        }

        private readonly Part part;
        private readonly List<Port> ports = new List<Port>();

        private DockingPortScaling(Part part) { this.part = part; }

        /// <summary>
        /// Null for a part with no docking node module. Each port is paired with the prefab's port
        /// of the same index, whose values are the native ones.
        /// </summary>
        internal static DockingPortScaling Create(Part part, Part prefab)
        {
            if (part == null) return null;
            List<ModuleDockingNode> live = part.FindModulesImplementing<ModuleDockingNode>();
            if (live.Count == 0) return null;
            List<ModuleDockingNode> natives = prefab != null ? prefab.FindModulesImplementing<ModuleDockingNode>() : new List<ModuleDockingNode>();
            DockingPortScaling scaling = new DockingPortScaling(part);
            for (int i = 0; i < live.Count; i++)
            {
                ModuleDockingNode source = i < natives.Count ? natives[i] : live[i];
                Part owner = i < natives.Count ? prefab : part;
                scaling.ports.Add(new Port
                {
                    Module = live[i], Direction = Direction(owner, source),
                    NativeType = source.nodeType, NativeAcquire = source.acquireRange, NativeCapture = source.captureRange,
                    WrittenType = live[i].nodeType, WrittenAcquire = live[i].acquireRange, WrittenCapture = live[i].captureRange
                });
            }
            return scaling;
        }

        /// <summary>
        /// The port's facing in part space: its node transform's forward, else its reference
        /// attach node's orientation, else up.
        /// </summary>
        private static Vector3 Direction(Part owner, ModuleDockingNode module)
        {
            Transform node = owner.FindModelTransform(module.nodeTransformName);
            if (node != null) return owner.transform.InverseTransformDirection(node.forward);
            AttachNode reference = owner.FindAttachNode(module.referenceAttachNode);
            return reference != null ? reference.orientation : Vector3.up;
        }

        /// <summary>
        /// A stock type names its tier ("size1" is tier 1); its nominal diameter is that tier's.
        /// </summary>
        private static double NominalDiameter(string type)
        {
            int tier;
            if (type == null || !type.StartsWith("size") ||
                !int.TryParse(type.Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out tier)) return 0;
            return ScaleMath.NominalNodeDiameter(tier);
        }

        internal void Apply(Vector3 totalScale, bool hasB9)
        {
            foreach (Port port in ports)
            {
                ModuleDockingNode module = port.Module;
                if (module == null) continue;
                // A B9 subtype may write its own values; one that differs from what was last
                // written here is the new native value.
                if (hasB9)
                {
                    if (module.nodeType != port.WrittenType) port.NativeType = module.nodeType;
                    if (module.acquireRange != port.WrittenAcquire) port.NativeAcquire = module.acquireRange;
                    if (module.captureRange != port.WrittenCapture) port.NativeCapture = module.captureRange;
                }
                port.FaceScale = ScaleMath.DockingFaceScale(port.Direction.x, port.Direction.y, port.Direction.z,
                    totalScale.x, totalScale.y, totalScale.z);
                if (Settings.ScaleDockingCaptureDistances)
                {
                    float acquire = module.acquireRange, capture = module.captureRange;
                    module.acquireRange = (float)(port.NativeAcquire * port.FaceScale);
                    module.captureRange = (float)(port.NativeCapture * port.FaceScale);
                    ScaleDebug.Change(part, "docking", "acquireRange", acquire, module.acquireRange);
                    ScaleDebug.Change(part, "docking", "captureRange", capture, module.captureRange);
                }
                double nominal = NominalDiameter(port.NativeType);
                if (Settings.MatchDockingPortTypes && nominal > 0)
                {
                    string type = module.nodeType;
                    module.nodeType = ScaleMath.DockingNodeType(port.NativeType, nominal * port.FaceScale, Settings.DockingStockSizeTolerance);
                    ScaleDebug.Change(part, "docking", "nodeType", type, module.nodeType, "face scale=" + ScaleDebug.Format(port.FaceScale));
                }
                port.WrittenType = module.nodeType;
                port.WrittenAcquire = module.acquireRange;
                port.WrittenCapture = module.captureRange;
            }
        }

        internal void AppendReport(List<ScaledValue> values)
        {
            foreach (Port port in ports)
            {
                if (port.Module == null) continue;
                string detail = "face scale " + port.FaceScale.ToString("0.###", CultureInfo.InvariantCulture);
                values.Add(new ScaledValue("Docking ports", "Node type", port.NativeType, port.Module.nodeType, detail));
                values.Add(new ScaledValue("Docking ports", "Acquire range", port.NativeAcquire, port.Module.acquireRange, "m"));
                values.Add(new ScaledValue("Docking ports", "Capture range", port.NativeCapture, port.Module.captureRange, "m"));
            }
        }
    }
}
