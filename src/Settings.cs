/*
 * Holds the plug-in's tunable limits and defaults as static fields, which Load reads once from a
 * settings file. Load reads every PARTSCULPTOR_SETTINGS block, whether the file's root is that
 * block or contains several, and a key found in a later block replaces an earlier one. Keys that
 * are absent keep their built-in values. Load then repairs invalid values, passes five toggle
 * defaults by reference to ScaleUserSettings.Load, normalises the three career tiers and logs the
 * resulting limits. Code that reads these fields before Load sees the compiled defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PartSculptor
{
    public static class Settings
    {
        // Defaults below may be tuned locally in GameData/PartSculptor/PluginData/Settings.cfg.

        public const float DefaultMaxFaceTilt = 2.5f;

        /// <summary>
        /// Per-axis scale bounds; Load forces MinScale to be positive and MaxScale to be above it.
        /// </summary>
        public static float MinScale = 0.05f;
        public static float MaxScale = 100.0f;
        public static float IncrementLarge = 0.25f;
        public static float IncrementSmall = 0.05f;
        public static float IncrementSlide = 0.001f;
        public static float MaxFaceTilt = DefaultMaxFaceTilt;

        public static bool ScaleChildrenDefault = false;
        public static bool LockProportionsDefault = false;
        public static bool LockMorphXZDefault = true;
        public static bool MatchNodeSizesDefault = false;
        public static bool MatchAttachedFacesDefault = false;
        public static bool CopyAttachedMorphStepsDefault = false;
        public static bool HidePartSculptorPAWControls = false;

        /// <summary>
        /// Hard caps on mass and volume factors; Load replaces a value that is not positive or is
        /// infinite with 10000.
        /// </summary>
        public static float MaxMassMultiplier = 10000.0f;
        public static float MaxVolumeMultiplier = 10000.0f;
        /// <summary>
        /// Warning thresholds must exceed 1; otherwise Load resets them to 100.
        /// </summary>
        public static float WarnMassMultiplier = 100.0f;
        public static float WarnVolumeMultiplier = 100.0f;

        /// <summary>
        /// Three career tiers, each with a per-axis min and max and a volume cap;
        /// NormalizeCareerTier repairs each tier on its own.
        /// </summary>
        public static bool EnableCareerLimits = true;
        public static float CareerLevel1MinScale = 0.75f;
        public static float CareerLevel1MaxScale = 1.50f;
        public static float CareerLevel1MaxVolume = 3.0f;
        public static float CareerLevel2MinScale = 0.50f;
        public static float CareerLevel2MaxScale = 3.0f;
        public static float CareerLevel2MaxVolume = 27.0f;
        public static float CareerLevel3MinScale = 0.25f;
        public static float CareerLevel3MaxScale = 10.0f;
        public static float CareerLevel3MaxVolume = 1000.0f;

        public static bool RestrictWheels = false;
        public static bool RestrictDockingPorts = false;
        public static bool ScaleDockingCaptureDistances = true;
        public static bool MatchDockingPortTypes = true;
        /// <summary>
        /// Load accepts values from 0 to 0.25 and otherwise restores 0.05.
        /// </summary>
        public static float DockingStockSizeTolerance = 0.05f;
        public static bool RestrictAnimatedParts = false;

        /// <summary>
        /// Load requires at least 1 second here and at least 0.25 for EffectRefreshSeconds.
        /// </summary>
        public static float ResourceFallbackSeconds = 10.0f;
        public static bool CheckAllResourcesPeriodically = false;
        public static bool ScaleEngineEffects = true;
        public static bool ScaleWaterfallEffects = true;
        public static float EffectRefreshSeconds = 2.0f;

        public static float screenMessageTime = 10.0f;
        public static bool DebugLogChanges = false;

        /// <summary>
        /// Makes Load run its body once per process.
        /// </summary>
        private static bool loaded;

        public static void Load()
        {
            if (loaded) return;
            // Marked as loaded before the file is read, so a failed read is not retried; the
            // fallbacks below still run.
            loaded = true;

            string settingsFile = Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/PartSculptor/PluginData/Settings.cfg");
            try
            {
                if (File.Exists(settingsFile))
                {
                    ConfigNode root = ConfigNode.Load(settingsFile);
                    if (root != null)
                    {
                        // Accept both a detached PARTSCULPTOR_SETTINGS file and the layout where
                        // it is nested inside the root node.
                        var blocks = new List<ConfigNode>();
                        if (root.name == "PARTSCULPTOR_SETTINGS")
                            blocks.Add(root);
                        else
                            blocks.AddRange(root.GetNodes("PARTSCULPTOR_SETTINGS"));

                        // Blocks are read in order, so a key set in a later block wins.
                        foreach (var node in blocks)
                        {
                            // A key missing from the block leaves the field at its current value.
                            node.TryGetValue("minScale", ref MinScale);
                            node.TryGetValue("maxScale", ref MaxScale);
                            node.TryGetValue("incrementLarge", ref IncrementLarge);
                            node.TryGetValue("incrementSmall", ref IncrementSmall);
                            node.TryGetValue("incrementSlide", ref IncrementSlide);
                            node.TryGetValue("maxFaceTilt", ref MaxFaceTilt);
                            node.TryGetValue("scaleChildrenDefault", ref ScaleChildrenDefault);
                            node.TryGetValue("lockProportionsDefault", ref LockProportionsDefault);
                            node.TryGetValue("lockMorphXZDefault", ref LockMorphXZDefault);
                            node.TryGetValue("matchNodeSizesDefault", ref MatchNodeSizesDefault);
                            node.TryGetValue("matchAttachedFacesDefault", ref MatchAttachedFacesDefault);
                            node.TryGetValue("copyAttachedMorphStepsDefault", ref CopyAttachedMorphStepsDefault);
                            node.TryGetValue("hidePartSculptorPAWControls", ref HidePartSculptorPAWControls);
                            node.TryGetValue("maxMassMultiplier", ref MaxMassMultiplier);
                            node.TryGetValue("maxVolumeMultiplier", ref MaxVolumeMultiplier);
                            node.TryGetValue("warnMassMultiplier", ref WarnMassMultiplier);
                            node.TryGetValue("warnVolumeMultiplier", ref WarnVolumeMultiplier);
                            node.TryGetValue("enableCareerLimits", ref EnableCareerLimits);
                            node.TryGetValue("careerLevel1MinScale", ref CareerLevel1MinScale);
                            node.TryGetValue("careerLevel1MaxScale", ref CareerLevel1MaxScale);
                            node.TryGetValue("careerLevel1MaxVolume", ref CareerLevel1MaxVolume);
                            node.TryGetValue("careerLevel2MinScale", ref CareerLevel2MinScale);
                            node.TryGetValue("careerLevel2MaxScale", ref CareerLevel2MaxScale);
                            node.TryGetValue("careerLevel2MaxVolume", ref CareerLevel2MaxVolume);
                            node.TryGetValue("careerLevel3MinScale", ref CareerLevel3MinScale);
                            node.TryGetValue("careerLevel3MaxScale", ref CareerLevel3MaxScale);
                            node.TryGetValue("careerLevel3MaxVolume", ref CareerLevel3MaxVolume);
                            node.TryGetValue("restrictWheels", ref RestrictWheels);
                            node.TryGetValue("restrictDockingPorts", ref RestrictDockingPorts);
                            node.TryGetValue("scaleDockingCaptureDistances", ref ScaleDockingCaptureDistances);
                            node.TryGetValue("matchDockingPortTypes", ref MatchDockingPortTypes);
                            node.TryGetValue("dockingStockSizeTolerance", ref DockingStockSizeTolerance);
                            node.TryGetValue("restrictAnimatedParts", ref RestrictAnimatedParts);
                            node.TryGetValue("resourceFallbackSeconds", ref ResourceFallbackSeconds);
                            node.TryGetValue("checkAllResourcesPeriodically", ref CheckAllResourcesPeriodically);
                            node.TryGetValue("scaleEngineEffects", ref ScaleEngineEffects);
                            node.TryGetValue("scaleWaterfallEffects", ref ScaleWaterfallEffects);
                            node.TryGetValue("effectRefreshSeconds", ref EffectRefreshSeconds);
                            node.TryGetValue("debugLogChanges", ref DebugLogChanges);
                        }
                    }
                }
                else
                {
                    RegisterToolbar.Log.Warning("Settings file not found: " + settingsFile);
                }
            }
            catch (Exception error)
            {
                RegisterToolbar.Log.Error("Unable to load settings from " + settingsFile + ": " + error);
            }

            // Conservative fallbacks for a missing or malformed ConfigNode (essential values only).
            if (!(MinScale > 0f)) MinScale = 0.001f;
            // A missing or inverted MaxScale becomes ten times MinScale. The negated comparisons
            // also catch NaN, because every comparison with NaN is false. Example: MinScale 2 and
            // MaxScale 1 give MaxScale 20.
            if (!(MaxScale > MinScale)) MaxScale = MinScale * 10f;
            if (!(IncrementLarge > 0f)) IncrementLarge = 0.25f;
            if (!(IncrementSmall > 0f)) IncrementSmall = 0.05f;
            if (!(IncrementSlide > 0f)) IncrementSlide = 0.001f;
            // Fall back to the default if the value is absent, malformed, NaN, infinite, or too large.
            if (!(MaxFaceTilt > 0f) || float.IsInfinity(MaxFaceTilt) ||
                MaxFaceTilt > 4.0f)
                MaxFaceTilt = DefaultMaxFaceTilt;

            // Mass and volume caps must be positive and finite.
            if (!(MaxMassMultiplier > 0f) || float.IsInfinity(MaxMassMultiplier))
                MaxMassMultiplier = 10000.0f;
            if (!(MaxVolumeMultiplier > 0f) || float.IsInfinity(MaxVolumeMultiplier))
                MaxVolumeMultiplier = 10000.0f;
            if (!(WarnMassMultiplier > 1f) || float.IsInfinity(WarnMassMultiplier))
                WarnMassMultiplier = 100.0f;
            if (!(WarnVolumeMultiplier > 1f) || float.IsInfinity(WarnVolumeMultiplier))
                WarnVolumeMultiplier = 100.0f;

            if (!(ResourceFallbackSeconds >= 1f) || float.IsInfinity(ResourceFallbackSeconds))
                ResourceFallbackSeconds = 10f;
            // The tolerance must lie between 0 and 0.25 inclusive.
            if (!(DockingStockSizeTolerance >= 0f) ||
                DockingStockSizeTolerance > 0.25f || float.IsNaN(DockingStockSizeTolerance))
                DockingStockSizeTolerance = 0.05f;
            if (!(EffectRefreshSeconds >= 0.25f) || float.IsInfinity(EffectRefreshSeconds))
                EffectRefreshSeconds = 2f;

            // Runs after the file's values are applied, so any value it writes through these refs
            // replaces the file's.
            ScaleUserSettings.Load(ref MatchNodeSizesDefault, ref ScaleChildrenDefault,
                ref LockProportionsDefault, ref LockMorphXZDefault,
                ref MatchAttachedFacesDefault);
            // Each tier has its own built-in defaults, used only for the values found invalid.
            NormalizeCareerTier(ref CareerLevel1MinScale, ref CareerLevel1MaxScale,
                ref CareerLevel1MaxVolume, 0.75f, 1.50f, 3f);
            NormalizeCareerTier(ref CareerLevel2MinScale, ref CareerLevel2MaxScale,
                ref CareerLevel2MaxVolume, 0.50f, 3.0f, 27f);
            NormalizeCareerTier(ref CareerLevel3MinScale, ref CareerLevel3MaxScale,
                ref CareerLevel3MaxVolume, 0.25f, 10.0f, 1000f);

            RegisterToolbar.Log.Info(string.Format(
                "Axes {0} .. {1}; mass factor <= {2}; total volume factor <= {3}",
                MinScale, MaxScale, MaxMassMultiplier, MaxVolumeMultiplier));
        }

        /// <summary>
        /// Repairs one tier in place. A min that is not a positive finite number takes defaultMin.
        /// A max below min, or not finite, becomes the larger of min and defaultMax. A volume that
        /// is not positive and finite takes defaultVolume. Example: min 4 and max 2 with defaultMax
        /// 3 give max 4.
        /// </summary>
        private static void NormalizeCareerTier(ref float min, ref float max, ref float volume,
            float defaultMin, float defaultMax, float defaultVolume)
        {
            if (!(min > 0f) || float.IsInfinity(min)) min = defaultMin;
            // A malformed order must not invert the axis interval.
            if (!(max >= min) || float.IsInfinity(max)) max = Math.Max(min, defaultMax);
            if (!(volume > 0f) || float.IsInfinity(volume)) volume = defaultVolume;
        }
    }
}
