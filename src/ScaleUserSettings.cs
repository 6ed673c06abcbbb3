/*
 * Stores the PartSculptor editor preferences in a config file under the game's PluginData folder
 * and runs the settings window that edits them. ScaleUserSettings reads the file once into
 * nullable cached fields. Each Load copies those cached values onto the caller's variables and
 * Settings. Saves write every value back through a temp file, and the class can snapshot and later
 * restore both the cache and the file's raw bytes. ScaleSettingsWindow fills its fields from the
 * stored preferences when it opens and records a snapshot of the file and of the live
 * ModulePartSculptor globals. Its drawing code only queues button presses, and ProcessPending
 * later saves, applies or cancels outside the GUI callback, where cancel puts the file, the cache
 * and the live globals back to how they were at opening.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace PartSculptor
{
    /// <summary>
    /// Holds the preferences read from or written to UserSettingsPath in static fields shared by
    /// every caller of this class.
    /// </summary>
    internal static class ScaleUserSettings
    {
        /// <summary>
        /// Name of the config node that holds all values; Load and SaveHidePAWOnly accept it either
        /// as the root node itself or as a child of the root, and SaveDefaults writes it as a
        /// child.
        /// </summary>
        private const string NodeName = "PARTSCULPTOR_USER_SETTINGS";

        /// <summary>
        /// Set on the first Load attempt even if reading fails, so the file is read at most once
        /// until RestoreSnapshot copies a false value back from a snapshot.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Each nullable default stays null until a valid value is read or saved; null means Load
        /// leaves the caller's own value unchanged.
        /// </summary>
        private static bool? matchNodeSizesDefault;
        private static bool? matchAttachedFacesDefault;
        private static bool? copyAttachedMorphStepsDefault;
        private static bool? hidePartSculptorPAWControls;
        private static bool? scaleChildrenDefault;
        private static bool? lockProportionsDefault;
        private static bool? lockMorphXZDefault;
        /// <summary>
        /// Fallbacks used when the file lacks a value or holds an invalid one: a snap of 0.05,
        /// which is index 1 of MorphSnapChoices, and fully opaque tips.
        /// </summary>
        private static float morphSnapIncrement = 0.05f;
        private static float morphTipOpacity = 1f;
        private static bool useAlternateSkin;
        /// <summary>
        /// The allowed snap increments; the window's selection grid labels and its snapSelection
        /// index follow this order, so reordering or resizing the array must be matched there.
        /// </summary>
        internal static readonly float[] MorphSnapChoices = { 0.01f, 0.05f, 0.10f, 0.25f };

        internal static float MorphTipOpacity
        {
            get { return morphTipOpacity; }
        }

        internal static bool UseAlternateSkin
        {
            get { return useAlternateSkin; }
        }

        /// <summary>
        /// Accepts finite values from 0.10 through 1 inclusive, e.g. 0.44 passes while 0.05 and
        /// 1.01 fail. Load uses it to ignore an out-of-range file value and SaveDefaults uses it to
        /// refuse an out-of-range save.
        /// </summary>
        internal static bool IsValidMorphTipOpacity(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value)
                && value >= 0.10f && value <= 1f;
        }

        /// <summary>
        /// Returns the host skin when the alternate-skin preference is on or when HighLogic.Skin is
        /// null, and the KSP skin otherwise.
        /// </summary>
        internal static GUISkin WindowSkin(GUISkin host)
        {
            return useAlternateSkin || HighLogic.Skin == null ? host : HighLogic.Skin;
        }

        /// <summary>
        /// Copy of the whole static cache plus the raw bytes of the settings file, taken when the
        /// window opens so that Cancel can undo anything Apply wrote. FileContents is filled only
        /// when FileExisted is true.
        /// </summary>
        internal sealed class UserSettingsSnapshot
        {
            internal bool Loaded;
            internal bool? MatchNodeSizesDefault;
            internal bool? ScaleChildrenDefault;
            internal bool? MatchAttachedFacesDefault;
            internal bool? CopyAttachedMorphStepsDefault;
            internal bool? HidePartSculptorPAWControls;
            internal bool? LockProportionsDefault;
            internal bool? LockMorphXZDefault;
            internal float MorphSnapIncrement;
            internal float MorphTipOpacity;
            internal bool UseAlternateSkin;
            internal bool FileExisted;
            internal byte[] FileContents;
        }

        internal static float MorphSnapIncrement
        {
            get { return morphSnapIncrement; }
        }

        /// <summary>
        /// Compares against the fixed choices with a small tolerance, so a value parsed from text
        /// such as "0.1" still equals 0.10f despite float rounding; any other value, e.g. 0.2, is
        /// rejected.
        /// </summary>
        internal static bool IsValidMorphSnap(float value)
        {
            foreach (float choice in MorphSnapChoices)
                if (Math.Abs(choice - value) < 0.00001f) return true;
            return false;
        }

        /// <summary>
        /// Rebuilt from the game root on every access; every read, write and temp file name in this
        /// class derives from it.
        /// </summary>
        internal static string UserSettingsPath
        {
            get
            {
                return Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/PartSculptor/PluginData/UserSettings.cfg");
            }
        }

        /// <summary>
        /// Applies the stored preferences. The file is parsed only on the first call, and later
        /// calls reuse the cached fields. On every call, each cached value that is present
        /// overwrites the matching ref argument or Settings property, and each absent one leaves
        /// the caller's value as passed in, so callers supply their built-in defaults.
        /// </summary>
        internal static void Load(
            ref bool matchDefault,
            ref bool childrenDefault,
            ref bool lockDefault,
            ref bool morphLockDefault,
            ref bool faceMatchDefault)
        {
            if (!loaded)
            {
                // Marked before reading so that a missing, malformed or unreadable file is not
                // retried on every call; the fields then keep their defaults.
                loaded = true;
                try
                {
                    if (File.Exists(UserSettingsPath))
                    {
                        ConfigNode node = ConfigNode.Load(UserSettingsPath);
                        if (node != null)
                        {
                            // The loaded node may be the named node itself or a wrapper containing
                            // it, since SaveDefaults writes a root with a child of this name.
                            ConfigNode settings = node.name == NodeName ?
                                node : node.GetNode(NodeName);
                            if (settings == null) settings =
                                node.name == NodeName ? node : node.GetNode(NodeName);
                            if (settings != null)
                            {
                                // Each value is taken on its own: a missing or unparsable entry
                                // fails TryParse and leaves that cached field as it was, so a
                                // partly valid file still yields its valid entries.
                                bool parsed;
                                if (bool.TryParse(settings.GetValue("matchNodeSizesDefault"), out parsed))
                                    matchNodeSizesDefault = parsed;
                                if (bool.TryParse(settings.GetValue("matchAttachedFacesDefault"), out parsed))
                                    matchAttachedFacesDefault = parsed;
                                if (bool.TryParse(settings.GetValue("copyAttachedMorphStepsDefault"), out parsed))
                                    copyAttachedMorphStepsDefault = parsed;
                                if (bool.TryParse(settings.GetValue("hidePartSculptorPAWControls"), out parsed))
                                    hidePartSculptorPAWControls = parsed;
                                if (bool.TryParse(settings.GetValue("scaleChildrenDefault"), out parsed))
                                    scaleChildrenDefault = parsed;
                                if (bool.TryParse(settings.GetValue("lockProportionsDefault"), out parsed))
                                    lockProportionsDefault = parsed;
                                if (bool.TryParse(settings.GetValue("lockMorphXZDefault"), out parsed))
                                    lockMorphXZDefault = parsed;
                                float snapIncrement;
                                // Invariant culture matches how SaveDefaults formats the number,
                                // so "0.05" parses the same on systems that use a comma as decimal
                                // separator; a parsed value that is not one of MorphSnapChoices
                                // keeps the default.
                                if (float.TryParse(settings.GetValue("morphSnapIncrement"),
                                        NumberStyles.Float, CultureInfo.InvariantCulture, out snapIncrement)
                                    && IsValidMorphSnap(snapIncrement))
                                    morphSnapIncrement = snapIncrement;
                                float tipOpacity;
                                // Same rule for opacity: "0.44" is accepted, while "0.05" parses
                                // but fails the 0.10 to 1 range and the previous value stays.
                                if (float.TryParse(settings.GetValue("morphTipOpacity"),
                                        NumberStyles.Float, CultureInfo.InvariantCulture, out tipOpacity)
                                    && IsValidMorphTipOpacity(tipOpacity))
                                    morphTipOpacity = tipOpacity;
                                if (bool.TryParse(settings.GetValue("useAlternateSkin"), out parsed))
                                    useAlternateSkin = parsed;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading is logged and swallowed; because loaded is
                    // already true, the defaults stay in force and the caller's values are still
                    // updated below from whatever was cached.
                    RegisterToolbar.Log.Warning("Unable to read user settings: " + ex);
                }
            }

            // These run on every call, not just the first, so each caller receives the cached
            // preferences.
            if (matchNodeSizesDefault.HasValue)
                matchDefault = matchNodeSizesDefault.Value;
            if (matchAttachedFacesDefault.HasValue)
                faceMatchDefault = matchAttachedFacesDefault.Value;
            // These two have no ref parameter and are pushed straight into Settings instead.
            if (copyAttachedMorphStepsDefault.HasValue)
                Settings.CopyAttachedMorphStepsDefault =
                    copyAttachedMorphStepsDefault.Value;
            if (hidePartSculptorPAWControls.HasValue)
                Settings.HidePartSculptorPAWControls =
                    hidePartSculptorPAWControls.Value;
            if (scaleChildrenDefault.HasValue)
                childrenDefault = scaleChildrenDefault.Value;
            if (lockProportionsDefault.HasValue)
                lockDefault = lockProportionsDefault.Value;
            if (lockMorphXZDefault.HasValue)
                morphLockDefault = lockMorphXZDefault.Value;
        }

        /// <summary>
        /// Records the current cache and the file's exact bytes. Returns false with a logged
        /// message when the file cannot be checked or read, in which case snapshot stays null.
        /// </summary>
        internal static bool TryCaptureSnapshot(out UserSettingsSnapshot snapshot, out string error)
        {
            snapshot = null;
            error = null;
            try
            {
                string path = UserSettingsPath;
                UserSettingsSnapshot current = new UserSettingsSnapshot
                {
                    Loaded = loaded,
                    MatchNodeSizesDefault = matchNodeSizesDefault,
                    MatchAttachedFacesDefault = matchAttachedFacesDefault,
                    CopyAttachedMorphStepsDefault = copyAttachedMorphStepsDefault,
                    HidePartSculptorPAWControls = hidePartSculptorPAWControls,
                    ScaleChildrenDefault = scaleChildrenDefault,
                    LockProportionsDefault = lockProportionsDefault,
                    LockMorphXZDefault = lockMorphXZDefault,
                    MorphSnapIncrement = morphSnapIncrement,
                    MorphTipOpacity = morphTipOpacity,
                    UseAlternateSkin = useAlternateSkin,
                    FileExisted = File.Exists(path)
                };
                // Raw bytes rather than parsed values let a later restore reproduce the file
                // exactly, including any entries this class does not read.
                if (current.FileExisted)
                    current.FileContents = File.ReadAllBytes(path);
                snapshot = current;
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not capture settings before opening: " + ex.Message;
                RegisterToolbar.Log.Error(error);
                return false;
            }
        }

        /// <summary>
        /// Puts the file and the static cache back to a snapshot. The file is rewritten only when
        /// appliedSinceOpening is true, because a save since opening is what would have changed it.
        /// Returns false for a null snapshot or any IO error, and in that case the cache is left
        /// unchanged.
        /// </summary>
        internal static bool RestoreSnapshot(UserSettingsSnapshot snapshot,
            bool appliedSinceOpening, out string error)
        {
            error = null;
            if (snapshot == null)
            {
                error = "No opening settings snapshot is available";
                return false;
            }
            string temp = null;
            try
            {
                if (appliedSinceOpening)
                {
                    string path = UserSettingsPath;
                    // If the file existed at opening, its bytes go to a temp file that is then
                    // swapped in; if it did not exist, any file created since is deleted so the
                    // folder matches the opening state.
                    if (snapshot.FileExisted)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // A suffix distinct from the save paths' ".tmp" and ".paw.tmp" keeps a
                        // restore from colliding with their temp files.
                        temp = path + ".cancel.tmp";
                        File.WriteAllBytes(temp, snapshot.FileContents);
                        // File.Replace needs an existing destination, so a missing target is
                        // filled with File.Move instead; on success, either call leaves no temp
                        // file behind.
                        if (File.Exists(path)) File.Replace(temp, path, null);
                        else File.Move(temp, path);
                    }
                    else if (File.Exists(path))
                        File.Delete(path);
                }
                // Restoring loaded as well means that if the snapshot was taken before the first
                // Load, the next Load reads the restored file again.
                loaded = snapshot.Loaded;
                matchNodeSizesDefault = snapshot.MatchNodeSizesDefault;
                matchAttachedFacesDefault = snapshot.MatchAttachedFacesDefault;
                copyAttachedMorphStepsDefault = snapshot.CopyAttachedMorphStepsDefault;
                hidePartSculptorPAWControls = snapshot.HidePartSculptorPAWControls;
                scaleChildrenDefault = snapshot.ScaleChildrenDefault;
                lockProportionsDefault = snapshot.LockProportionsDefault;
                lockMorphXZDefault = snapshot.LockMorphXZDefault;
                morphSnapIncrement = snapshot.MorphSnapIncrement;
                morphTipOpacity = snapshot.MorphTipOpacity;
                useAlternateSkin = snapshot.UseAlternateSkin;
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not restore settings from when the window opened: " + ex.Message;
                RegisterToolbar.Log.Error(error);
                return false;
            }
            finally
            {
                // Removes the temp file only if the swap did not consume it, e.g. when writing or
                // File.Replace threw; delete errors are ignored so the method's own result stands.
                if (temp != null && File.Exists(temp))
                {
                    try { File.Delete(temp); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The shorter SaveDefaults overloads each fill their missing arguments from current state
        /// and forward to the next longer overload, ending in the full version that validates and
        /// writes.
        /// </summary>
        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue, out string error)
        {
            // The X/Z lock comes from Settings and the snap from the cached increment.
            return SaveDefaults(
                matchValue, childrenValue, lockValue,
                Settings.LockMorphXZDefault, morphSnapIncrement, out error);
        }

        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue,
            float snapValue, out string error)
        {
            return SaveDefaults(matchValue, childrenValue, lockValue,
                Settings.LockMorphXZDefault, snapValue, out error);
        }

        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue,
            bool morphLockValue, float snapValue, out string error)
        {
            // Opacity and skin come from this class's cache, not from Settings.
            return SaveDefaults(
                matchValue, childrenValue, lockValue, morphLockValue,
                snapValue, morphTipOpacity, useAlternateSkin, out error);
        }

        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue,
            bool morphLockValue, float snapValue, float opacityValue,
            bool alternateSkinValue, out string error)
        {
            // The remaining overloads take face matching, step copying and PAW hiding from
            // Settings in that order.
            return SaveDefaults(matchValue, childrenValue, lockValue, morphLockValue,
                snapValue, opacityValue, alternateSkinValue,
                Settings.MatchAttachedFacesDefault, out error);
        }

        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue,
            bool morphLockValue, float snapValue, float opacityValue,
            bool alternateSkinValue, bool faceMatchValue, out string error)
        {
            return SaveDefaults(matchValue, childrenValue, lockValue, morphLockValue,
                snapValue, opacityValue, alternateSkinValue, faceMatchValue,
                Settings.CopyAttachedMorphStepsDefault, out error);
        }

        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue,
            bool morphLockValue, float snapValue, float opacityValue,
            bool alternateSkinValue, bool faceMatchValue, bool copyStepsValue, out string error)
        {
            return SaveDefaults(matchValue, childrenValue, lockValue, morphLockValue,
                snapValue, opacityValue, alternateSkinValue, faceMatchValue,
                copyStepsValue, Settings.HidePartSculptorPAWControls, out error);
        }

        /// <summary>
        /// Validates, writes every preference to the file through a temp file, and only once the
        /// file is in place updates the cache, Settings and the live ModulePartSculptor globals. A
        /// validation or IO failure returns false with a message and leaves all in-memory state as
        /// it was.
        /// </summary>
        internal static bool SaveDefaults(bool matchValue, bool childrenValue, bool lockValue,
            bool morphLockValue, float snapValue, float opacityValue,
            bool alternateSkinValue, bool faceMatchValue, bool copyStepsValue,
            bool hidePawControls, out string error)
        {
            error = null;
            // Validation runs before any file work, so an invalid opacity or snap leaves both file
            // and memory untouched.
            if (!IsValidMorphTipOpacity(opacityValue))
            {
                error = "Morph tip opacity must be between 10% and 100%";
                return false;
            }
            if (!IsValidMorphSnap(snapValue))
            {
                error = "Unsupported morph snap increment";
                return false;
            }

            string temp = null;
            try
            {
                string path = UserSettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // A fresh node is built each time, so the file is rewritten with exactly these ten
                // values and any other entries it held are dropped.
                ConfigNode root = new ConfigNode();
                ConfigNode settings = root.AddNode(NodeName);
                settings.AddValue("matchNodeSizesDefault", matchValue);
                settings.AddValue("matchAttachedFacesDefault", faceMatchValue);
                settings.AddValue("copyAttachedMorphStepsDefault", copyStepsValue);
                settings.AddValue("hidePartSculptorPAWControls", hidePawControls);
                settings.AddValue("scaleChildrenDefault", childrenValue);
                settings.AddValue("lockProportionsDefault", lockValue);
                settings.AddValue("lockMorphXZDefault", morphLockValue);
                // Two decimals suffice because every allowed snap has two, e.g. 0.05f becomes
                // "0.05"; invariant culture keeps the dot that Load parses.
                settings.AddValue("morphSnapIncrement",
                    snapValue.ToString("0.00", CultureInfo.InvariantCulture));
                // The window rounds opacity to hundredths, so e.g. 0.44 round-trips exactly; a
                // value with more digits, such as 0.447, would be stored as "0.45".
                settings.AddValue("morphTipOpacity",
                    opacityValue.ToString("0.00", CultureInfo.InvariantCulture));
                settings.AddValue("useAlternateSkin", alternateSkinValue);

                // Writing to a temp file first means a failure during the save leaves the previous
                // file intact.
                temp = path + ".tmp";
                root.Save(temp);
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);

                // Setting loaded keeps a later Load from rereading the file over these values.
                loaded = true;
                matchNodeSizesDefault = matchValue;
                matchAttachedFacesDefault = faceMatchValue;
                copyAttachedMorphStepsDefault = copyStepsValue;
                hidePartSculptorPAWControls = hidePawControls;
                scaleChildrenDefault = childrenValue;
                lockProportionsDefault = lockValue;
                lockMorphXZDefault = morphLockValue;
                morphSnapIncrement = snapValue;
                morphTipOpacity = opacityValue;
                useAlternateSkin = alternateSkinValue;
                Settings.MatchNodeSizesDefault = matchValue;
                Settings.MatchAttachedFacesDefault = faceMatchValue;
                Settings.CopyAttachedMorphStepsDefault = copyStepsValue;
                // PAW visibility is applied through ModulePartSculptor rather than a Settings
                // property.
                ModulePartSculptor.SetPAWControlsHidden(hidePawControls);
                Settings.ScaleChildrenDefault = childrenValue;
                Settings.LockProportionsDefault = lockValue;
                Settings.LockMorphXZDefault = morphLockValue;
                // Only these four live globals change at once; Lock proportions and Lock X/Z reach
                // parts only through the Settings defaults.
                ModulePartSculptor.MatchNodeSizesGlobal = matchValue;
                ModulePartSculptor.MatchAttachedFacesGlobal = faceMatchValue;
                ModulePartSculptor.CopyAttachedMorphStepsGlobal = copyStepsValue;
                ModulePartSculptor.ScaleChildrenGlobal = childrenValue;
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not save PartSculptor settings: " + ex.Message;
                RegisterToolbar.Log.Error(error);
                return false;
            }
            finally
            {
                if (temp != null && File.Exists(temp))
                {
                    try { File.Delete(temp); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Changes only the PAW visibility entry: unlike SaveDefaults, the existing file is loaded
        /// and every other entry in it is kept. Only that one cached field is updated in memory.
        /// </summary>
        internal static bool SaveHidePAWOnly(bool hidden, out string error)
        {
            error = null;
            string temp = null;
            try
            {
                string path = UserSettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A missing file, or a load that yields null, starts from an empty root.
                ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;
                if (root == null) root = new ConfigNode();
                // Finds the settings node in either layout that Load accepts, or adds one so a new
                // file has the same layout that SaveDefaults writes.
                ConfigNode settings = root.name == NodeName ? root : root.GetNode(NodeName);
                if (settings == null) settings = root.AddNode(NodeName);
                // SetValue replaces an existing entry and AddValue is used only when the entry is
                // absent, so the file never holds two entries for this key.
                if (settings.HasValue("hidePartSculptorPAWControls"))
                    settings.SetValue("hidePartSculptorPAWControls", hidden.ToString(), true);
                else
                    settings.AddValue("hidePartSculptorPAWControls", hidden);

                temp = path + ".paw.tmp";
                root.Save(temp);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                // Sets loaded so later Load calls use the cache rather than reading the file.
                loaded = true;
                hidePartSculptorPAWControls = hidden;
                ModulePartSculptor.SetPAWControlsHidden(hidden);
                return true;
            }
            catch (Exception ex)
            {
                error = "Cannot save PAW visibility: " + ex.Message;
                // Failures here are logged as a warning, and in-memory state is left as it was.
                RegisterToolbar.Log.Warning(error);
                return false;
            }
            finally
            {
                if (temp != null && File.Exists(temp))
                {
                    try { File.Delete(temp); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// IMGUI window for editing the preferences. Button presses only set pending flags; the owner
    /// calls Draw to render it and ProcessPending to act on those flags.
    /// </summary>
    internal sealed class ScaleSettingsWindow
    {
        /// <summary>
        /// Fixed identifier passed to the window call each frame so IMGUI treats it as the same
        /// window across frames.
        /// </summary>
        private const int WindowId = 0x515338;
        /// <summary>
        /// Starting position and largest size; ClampWindowToScreen shrinks and moves it to fit the
        /// current screen.
        /// </summary>
        private Rect windowRect = new Rect(180f, 130f, 510f, 560f);
        private Vector2 optionsScroll;
        private bool visible;
        private bool matchNodeDefault;
        private bool matchFacesDefault;
        private bool copyStepsDefault;
        private bool hidePawControls;
        private bool childrenDefault;
        private bool lockDefault;
        private bool morphLockDefault;
        /// <summary>
        /// Index into MorphSnapChoices, not the increment itself.
        /// </summary>
        private int snapSelection;
        private float tipOpacity;
        private bool alternateSkin;
        private string status = "";
        /// <summary>
        /// Set by buttons inside DrawContents and consumed by ProcessPending, which keeps file IO
        /// and state changes out of the GUI callback.
        /// </summary>
        private bool savePending;
        private bool applyPending;
        private bool cancelPending;

        /// <summary>
        /// Window values plus the live ModulePartSculptor globals at opening; the Active fields are
        /// kept separately because Save and Apply overwrite those globals.
        /// </summary>
        private struct OpeningSettings
        {
            internal bool MatchNodes, MatchFaces, CopySteps, StretchChildren,
                LockProportions, LockMorphXZ, HidePAWControls,
                ActiveMatchNodes, ActiveMatchFaces, ActiveCopySteps, ActiveStretchChildren;
            internal int SnapSelection;
            internal float TipOpacity;
            internal bool AlternateSkin;
        }

        private OpeningSettings opened;
        /// <summary>
        /// File and cache snapshot taken at opening, handed to RestoreSnapshot on Cancel.
        /// </summary>
        private ScaleUserSettings.UserSettingsSnapshot openingPreferences;
        /// <summary>
        /// Becomes true after any successful Save or Apply while open, telling RestoreSnapshot
        /// whether the file must be rewritten.
        /// </summary>
        private bool appliedSinceOpening;

        /// <summary>
        /// Must run after Open has loaded the fields, since it copies them.
        /// </summary>
        private void CaptureOpeningSettings()
        {
            opened.MatchNodes = matchNodeDefault;
            opened.MatchFaces = matchFacesDefault;
            opened.CopySteps = copyStepsDefault;
            opened.HidePAWControls = hidePawControls;
            opened.StretchChildren = childrenDefault;
            opened.LockProportions = lockDefault;
            opened.LockMorphXZ = morphLockDefault;
            opened.SnapSelection = snapSelection;
            opened.TipOpacity = tipOpacity;
            opened.AlternateSkin = alternateSkin;
            opened.ActiveMatchNodes = ModulePartSculptor.MatchNodeSizesGlobal;
            opened.ActiveMatchFaces = ModulePartSculptor.MatchAttachedFacesGlobal;
            opened.ActiveCopySteps = ModulePartSculptor.CopyAttachedMorphStepsGlobal;
            opened.ActiveStretchChildren = ModulePartSculptor.ScaleChildrenGlobal;
        }

        /// <summary>
        /// Resets the window fields and pushes the opening values back into Settings and the live
        /// globals, undoing what SaveDefaults set. The file and cache are restored separately by
        /// RestoreSnapshot, which ProcessPending runs first.
        /// </summary>
        private void RestoreOpeningSettings()
        {
            matchNodeDefault = opened.MatchNodes;
            matchFacesDefault = opened.MatchFaces;
            copyStepsDefault = opened.CopySteps;
            hidePawControls = opened.HidePAWControls;
            childrenDefault = opened.StretchChildren;
            lockDefault = opened.LockProportions;
            morphLockDefault = opened.LockMorphXZ;
            snapSelection = opened.SnapSelection;
            tipOpacity = opened.TipOpacity;
            alternateSkin = opened.AlternateSkin;
            Settings.MatchNodeSizesDefault = opened.MatchNodes;
            Settings.MatchAttachedFacesDefault = opened.MatchFaces;
            Settings.CopyAttachedMorphStepsDefault = opened.CopySteps;
            ModulePartSculptor.SetPAWControlsHidden(opened.HidePAWControls);
            Settings.ScaleChildrenDefault = opened.StretchChildren;
            Settings.LockProportionsDefault = opened.LockProportions;
            Settings.LockMorphXZDefault = opened.LockMorphXZ;
            ModulePartSculptor.MatchNodeSizesGlobal = opened.ActiveMatchNodes;
            ModulePartSculptor.MatchAttachedFacesGlobal = opened.ActiveMatchFaces;
            ModulePartSculptor.CopyAttachedMorphStepsGlobal = opened.ActiveCopySteps;
            ModulePartSculptor.ScaleChildrenGlobal = opened.ActiveStretchChildren;
        }

        internal void Toggle()
        {
            if (visible) Close();
            else Open();
        }

        /// <summary>
        /// Tells whether a GUI-space point lies over the window; always false while hidden.
        /// </summary>
        internal bool Contains(Vector2 guiPoint) { return visible && windowRect.Contains(guiPoint); }

        /// <summary>
        /// Each opening reloads the fields from stored preferences, so unsaved edits from an
        /// earlier opening are not shown again.
        /// </summary>
        private void Open()
        {
            Settings.Load();
            matchNodeDefault = Settings.MatchNodeSizesDefault;
            matchFacesDefault = Settings.MatchAttachedFacesDefault;
            copyStepsDefault = Settings.CopyAttachedMorphStepsDefault;
            hidePawControls = Settings.HidePartSculptorPAWControls;
            childrenDefault = Settings.ScaleChildrenDefault;
            lockDefault = Settings.LockProportionsDefault;
            morphLockDefault = Settings.LockMorphXZDefault;
            tipOpacity = ScaleUserSettings.MorphTipOpacity;
            alternateSkin = ScaleUserSettings.UseAlternateSkin;
            // Falls back to index 1 (0.05) unless the stored increment matches a choice; e.g. a
            // stored 0.25 selects index 3.
            snapSelection = 1;
            for (int i = 0; i < ScaleUserSettings.MorphSnapChoices.Length; i++)
                if (Math.Abs(ScaleUserSettings.MorphSnapIncrement
                    - ScaleUserSettings.MorphSnapChoices[i]) < 0.00001f)
                    snapSelection = i;
            string captureError;
            ScaleUserSettings.UserSettingsSnapshot captured;
            // If the snapshot cannot be taken, the window stays hidden, since Cancel would have
            // nothing to restore.
            if (!ScaleUserSettings.TryCaptureSnapshot(out captured, out captureError))
                return;
            openingPreferences = captured;
            CaptureOpeningSettings();
            appliedSinceOpening = false;
            status = "";
            savePending = false;
            applyPending = false;
            cancelPending = false;
            optionsScroll = Vector2.zero;
            visible = true;
            ClampWindowToScreen();
        }

        /// <summary>
        /// Hides the window and drops queued actions without touching any settings; values already
        /// saved or applied stay in effect.
        /// </summary>
        internal void Close()
        {
            visible = false;
            savePending = false;
            applyPending = false;
            cancelPending = false;
        }

        /// <summary>
        /// Carries out queued actions outside the GUI callback. Cancel is checked first and wins
        /// over a Save or Apply queued in the same frame.
        /// </summary>
        internal void ProcessPending()
        {
            if (cancelPending)
            {
                cancelPending = false;
                string restoreError;
                // The file and cache are restored before the live settings; if that fails, the
                // window stays open showing the error and the live settings are left as they are.
                if (!ScaleUserSettings.RestoreSnapshot(openingPreferences, appliedSinceOpening, out restoreError))
                {
                    status = restoreError;
                    return;
                }
                RestoreOpeningSettings();
                Close();
                return;
            }
            // Save and Apply in the same frame act as Save, because closeAfter reads savePending.
            if (!visible || (!savePending && !applyPending)) return;
            bool closeAfter = savePending;
            savePending = false;
            applyPending = false;
            string error;
            // The snap value is looked up from the selected index, so snapSelection must stay
            // within MorphSnapChoices.
            if (ScaleUserSettings.SaveDefaults(
                matchNodeDefault, childrenDefault, lockDefault,
                morphLockDefault, ScaleUserSettings.MorphSnapChoices[snapSelection],
                tipOpacity, alternateSkin, matchFacesDefault, copyStepsDefault,
                hidePawControls, out error))
            {
                // Recorded so a later Cancel rewrites the file back to its opening bytes.
                appliedSinceOpening = true;
                if (closeAfter) Close();
                else status = "Settings applied.";
            }
            else
            {
                // On failure the window stays open with the message and nothing is marked as
                // applied.
                status = error;
            }
        }

        /// <summary>
        /// Width is kept between 240 and 510 and height between 180 and 560, then the position is
        /// clamped so the window stays on screen; e.g. on a 400 by 300 screen the window becomes
        /// 384 by 264 and x is limited to 0 through 16.
        /// </summary>
        private void ClampWindowToScreen()
        {
            windowRect.width = Mathf.Min(510f, Mathf.Max(240f, Screen.width - 16f));
            windowRect.height = Mathf.Min(560f, Mathf.Max(180f, Screen.height - 36f));
            windowRect.x = Mathf.Clamp(windowRect.x, 0f, Mathf.Max(0f, Screen.width - windowRect.width));
            windowRect.y = Mathf.Clamp(windowRect.y, 0f, Mathf.Max(0f, Screen.height - windowRect.height));
        }

        internal void Draw()
        {
            if (!visible) return;
            // Clamping before the call fits the size to the current screen, and clamping after
            // catches a drag that moved the window past an edge.
            ClampWindowToScreen();
            windowRect = ClickThroughFix.ClickThruBlocker.GUIWindow(
                WindowId, windowRect, DrawContents, "PartSculptor - Settings");
            ClampWindowToScreen();
        }

        private void DrawContents(int id)
        {
            GUILayout.Space(24f);
            // The scroll area takes the window height minus room for the header, status line and
            // buttons, with a floor of 75; at the full height of 560 that is 417.
            optionsScroll = GUILayout.BeginScrollView(optionsScroll, false, true,
                GUILayout.Height(Mathf.Max(75f, windowRect.height - 143f)));
            GUILayout.Label("Editor defaults", GUI.skin.label);
            matchNodeDefault = GUILayout.Toggle(matchNodeDefault,
                new GUIContent("Match node sizes by default",
                "When enabled, newly attached stack parts automatically resize to match the connected node."));
            matchFacesDefault = GUILayout.Toggle(matchFacesDefault,
                new GUIContent("Match attached faces by default",
                "On a NEW stack attachment, fit the child's touching end to the parent's morphed face. Also keep already attached stack faces matched during live Morph edits, from either parent or child; the opposite end remains unchanged."));
            copyStepsDefault = GUILayout.Toggle(copyStepsDefault,
                new GUIContent("Mirror incremental morph steps on the same sides of attached faces",
                "During a live Morph edit, MIRROR the actual movement of the four connecting corners, compensating for any child rotation caused by the tilted node. Prior face differences are preserved when safe. This works on its own and takes precedence over Match attached faces for live edits. New part placement uses Match attached faces as before."));
            hidePawControls = GUILayout.Toggle(hidePawControls,
                new GUIContent("Hide PartSculptor PAW controls (keep window button)",
                "When enabled, the PAW shows only the control-window button. The all-controls window follows the selected editor part."));
            childrenDefault = GUILayout.Toggle(childrenDefault,
                new GUIContent("Stretch children by default",
                "Sets the shared Stretch children option when editing begins."));
            lockDefault = GUILayout.Toggle(lockDefault,
                new GUIContent("Lock proportions by default",
                "Used by new parts; saved craft part settings are preserved."));
            morphLockDefault = GUILayout.Toggle(morphLockDefault,
                new GUIContent("Lock X/Z by default",
                "New parts preserve the selected face's X/Z proportions during ordinary Morph corner drags. Existing saved part choices are preserved."));
            GUILayout.Space(8f);
            GUILayout.Label(new GUIContent("Face morph snap increment",
                "Shift constrains resize adjustments; Shift+Alt translates the four corners together with this increment."));
            // Labels are in MorphSnapChoices order, so the returned index maps straight onto the
            // increments.
            snapSelection = GUILayout.SelectionGrid(snapSelection,
                new[] { "0.01", "0.05", "0.10", "0.25" }, 4);
            GUILayout.Space(8f);
            GUILayout.Label(new GUIContent("Morph tip opacity: "
                + Mathf.RoundToInt(tipOpacity * 100f) + "%",
                "Opacity of Morph tip backgrounds; the text remains fully opaque."));
            tipOpacity = GUILayout.HorizontalSlider(tipOpacity, 0.10f, 1f);
            // The slider value is clamped and rounded to hundredths, e.g. 0.437 becomes 0.44, so
            // it passes SaveDefaults' range check and fits its two-decimal format.
            tipOpacity = Mathf.Round(Mathf.Clamp(tipOpacity, 0.10f, 1f) * 100f) / 100f;
            alternateSkin = GUILayout.Toggle(alternateSkin,
                new GUIContent("Use alternate skin",
                "Use the host Unity IMGUI skin instead of the KSP skin in PartSculptor windows."));
            GUILayout.Label("Match node sizes, Match attached faces, Copy morph steps, and Stretch children update now; Lock proportions and Lock X/Z apply to new parts only.");
            GUILayout.EndScrollView();
            // Shows the last apply or error message; it is cleared when the window is opened
            // again.
            GUILayout.Label(status, GUILayout.Height(24f));
            using (new GUILayout.HorizontalScope())
            {
                // Buttons only queue actions; ProcessPending carries them out later.
                if (GUILayout.Button("Save", GUILayout.Height(28f)))
                    savePending = true;
                if (GUILayout.Button("Apply", GUILayout.Height(28f)))
                    applyPending = true;
                if (GUILayout.Button("Cancel", GUILayout.Height(28f)))
                    cancelPending = true;
            }
            // Only the top 23 pixels, the title strip, start a window drag, so clicks on the
            // controls below are not taken as drags.
            GUI.DragWindow(new Rect(0f, 0f, windowRect.width, 23f));
        }
    }
}
