// Stand-in for the TweakScale mod's TweakScale module: a uniform scale factor set in the PAW that
// the part's model follows, the OnPartScaleChanged part event sent when it changes, and the mass
// and dry cost the scaled part adds (the cube of the factor).
using UnityEngine;

public class TweakScale : PartModule, IPartMassModifier, IPartCostModifier
{
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Scale", guiFormat = "0.###", guiUnits = "x"),
     UI_FloatEdit(scene = UI_Scene.Editor, minValue = 0.1f, maxValue = 10f, incrementLarge = 0.5f, incrementSmall = 0.1f)]
    public float currentScaleFactor = 1f;

    /// <summary>The model's unscaled localScale; zero until known.</summary>
    public Vector3 defaultTransformScale = Vector3.zero;

    private float appliedFactor = 1f;

    private Transform Model { get { return part.transform.Find("model"); } }

    public override void OnStart(StartState state)
    {
        if (defaultTransformScale.x == 0f && Model != null) defaultTransformScale = Model.localScale;
        // A saved factor is put on the model as the part starts.
        if (Model != null) Model.localScale = defaultTransformScale * currentScaleFactor;
        appliedFactor = currentScaleFactor;
        Fields["currentScaleFactor"].uiControlEditor.onFieldChanged = OnScaleEdited;
        Fields["currentScaleFactor"].uiControlEditor.onSymmetryFieldChanged = OnScaleEdited;
    }

    private void OnScaleEdited(BaseField field, object oldValue)
    {
        if (currentScaleFactor <= 0f || currentScaleFactor == appliedFactor) return;
        if (Model != null) Model.localScale = Model.localScale * (currentScaleFactor / appliedFactor);
        appliedFactor = currentScaleFactor;
        part.SendEvent("OnPartScaleChanged", new BaseEventDetails(BaseEventDetails.Sender.USER));
    }

    private float Cube { get { return currentScaleFactor * currentScaleFactor * currentScaleFactor; } }

    public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) { return defaultMass * (Cube - 1f); }
    public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }
    /// <summary>The scaled part's extra cost: its dry cost (the resources' cost taken out) times the cube less one.</summary>
    public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
    {
        double dry = part.partInfo.cost;
        foreach (PartResource r in part.partInfo.partPrefab.Resources) if (r.info != null) dry -= r.amount * r.info.unitCost;
        return (float)dry * (Cube - 1f);
    }
    public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.FIXED; }
}
