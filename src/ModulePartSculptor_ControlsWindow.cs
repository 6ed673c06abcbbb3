/*
 * Runs one editor-wide controls window that all ModulePartSculptor instances share. Static fields
 * hold its visibility, rectangle, owning module, selected part, scroll position, status text and
 * edit flags. ToggleControlsWindow opens or closes the window from a part's PAW,
 * SelectControlsWindowPart moves ownership to another part, and DrawControlsWindow clamps and
 * draws it, sending the body to the owner's DrawControlsWindowContents or to a placeholder. Text
 * fields keep dirty flags, so RefreshControlsWindowEdits, which runs on every draw, only replaces
 * typed but unapplied text when forced. Most buttons that change the part call
 * EditorUndoSupport.RecordBeforeChange before the change.
 */
using ClickThroughFix;
using System;
using System.Globalization;
using UnityEngine;

namespace PartSculptor
{
    // Separate controls window for the selected part in the editor.
    public partial class ModulePartSculptor
    {
        /// <summary>
        /// PAW button. If this module already owns the visible window, it closes it. Otherwise it
        /// opens the window, or keeps it open and points it at this part, and sizes it to at most
        /// 560x655 but at least 280x260, limited by the screen.
        /// </summary>
        [KSPEvent(
            guiActiveEditor = true,
            guiName = "Show PartSculptor controls window",
            groupName = "PartSculptor",
            groupDisplayName = "PartSculptor" )]
        public void ToggleControlsWindow()
        {
            // Ignores modules that are not initialized, scenes other than the editor, and modules
            // with no part.
            if ( !initialized || !HighLogic.LoadedSceneIsEditor || part == null ) return;
            // Closes only when this module is the owner; if the window is open for another part,
            // the code falls through and points it at this part instead.
            if ( controlsWindowVisible && controlsWindowOwner == this )
            {
                CloseControlsWindow();
                return;
            }

            // Must be set before SelectControlsWindowPart, which returns early while the window is
            // hidden.
            controlsWindowVisible = true;
            SelectControlsWindowPart( part );
            // Example: on a 1920x1080 screen the width is min(560, max(280, 1904)) = 560. On a
            // 400-wide screen it is min(560, max(280, 384)) = 384. On a 200-wide screen it is 280,
            // which DrawControlsWindow later narrows to 192.
            controlsWindowRect.width = Mathf.Min( 560f, Mathf.Max( 280f, Screen.width - 16f ) );
            controlsWindowRect.height = Mathf.Min( 655f, Mathf.Max( 260f, Screen.height - 24f ) );
            InspectorWindowPosition.KeepPartiallyVisible( ref controlsWindowRect );

            EditorPartSculptorControlsSelection.RememberPAWSelection();
        }

        /// <summary>
        /// True when a GUI point lies on the controls window or on a part's scaled values window.
        /// </summary>
        internal static bool WindowsContain( Vector2 guiPoint )
        {
            // Hit test covering the controls window, but only while it is visible, and each editor
            // module's scaled-values window.
            if ( !HighLogic.LoadedSceneIsEditor ) return false;
            if ( controlsWindowVisible && controlsWindowRect.Contains( guiPoint ) ) return true;
            foreach ( ModulePartSculptor module in editorModules )
                if ( module.scaledValuesWindow.Contains( guiPoint ) ) return true;
            return false;
        }

        /// <summary>
        /// Defers a selection change. It changes no owner and only stores the part and raises
        /// controlsSelectionQueued. It does nothing while the window is hidden, and
        /// CloseControlsWindow clears both values.
        /// </summary>
        internal static void RequestControlsWindowPart( Part selected )
        {
            if ( !controlsWindowVisible ) return;
            queuedControlsPart = selected;
            controlsSelectionQueued = true;
            EditorPartSculptorControlsSelection.RememberPAWSelection();
        }

        internal static void SelectControlsWindowPart( Part selected )
        {
            // A null selection is allowed and shows the "Select a craft part" placeholder. A part
            // that is not in the current ship is rejected, so the current owner stays, but only
            // when EditorLogic and its ship exist.
            if ( !controlsWindowVisible || !HighLogic.LoadedSceneIsEditor ) return;
            if ( selected != null && EditorLogic.fetch != null && EditorLogic.fetch.ship != null &&
                 !EditorLogic.fetch.ship.parts.Contains( selected ) ) return;

            ModulePartSculptor newOwner = selected != null
                ? selected.FindModuleImplementing<ModulePartSculptor>()
                : null;
            // A part with no module, or with a module that is not initialized, gets a null owner
            // while staying selected, so the window shows "This part has no PartSculptor
            // controls."
            if ( newOwner != null && !newOwner.initialized ) newOwner = null;
            // Reselecting the same part with the same owner keeps the scroll position, status and
            // unapplied text.
            if ( selected == controlsWindowSelectedPart &&
                 newOwner == controlsWindowOwner )
            {
                return;
            }

            // On a real switch, the scroll, status and all dirty flags reset so the new owner's
            // values load. The owner is assigned before RefreshControlsWindowEdits(true) runs,
            // because that method returns unless it is the owner.
            ModulePartSculptor oldOwner = controlsWindowOwner;
            controlsWindowOwner = newOwner;
            controlsWindowSelectedPart = selected;
            controlsWindowScroll = Vector2.zero;
            controlsStatus = "";
            for ( int i = 0; i < 3; i++ ) controlsScaleDirty[i] = false;
            controlsTiltDirty = false;
            controlsPresetDirty = false;
            if ( newOwner != null ) newOwner.RefreshControlsWindowEdits( true );

            // The old owner's PAW label goes back to "Show" and the new owner's becomes "Hide".
            // The inequality check stops the same module from being updated twice.
            if ( oldOwner != null ) oldOwner.UpdateControlsWindowPAWLabel();
            if ( newOwner != null && newOwner != oldOwner ) newOwner.UpdateControlsWindowPAWLabel();
        }

        /// <summary>
        /// Sets the PAW button caption to "Hide" only while the window is visible and owned by this
        /// module, and to "Show" otherwise.
        /// </summary>
        private void UpdateControlsWindowPAWLabel()
        {
            if ( Events != null && Events["ToggleControlsWindow"] != null )
            {
                Events["ToggleControlsWindow"].guiName =
                    controlsWindowVisible && controlsWindowOwner == this
                        ? "Hide PartSculptor controls window"
                        : "Show PartSculptor controls window";
            }

            MarkNumericTiltPAWDirty();
        }

        /// <summary>
        /// Clears the owner before updating the old owner's label so that label reads "Show". It
        /// also drops any queued selection, so no pending request outlives the close.
        /// </summary>
        private static void CloseControlsWindow()
        {
            ModulePartSculptor oldOwner = controlsWindowOwner;
            controlsWindowOwner = null;
            controlsWindowSelectedPart = null;
            controlsWindowVisible = false;
            controlsSelectionQueued = false;
            queuedControlsPart = null;

            if ( oldOwner != null ) oldOwner.UpdateControlsWindowPAWLabel();
        }

        /// <summary>
        /// Used by the Close button in the owner's contents; it does nothing if another module has
        /// taken the window since then.
        /// </summary>
        private static void CloseControlsWindowFor( ModulePartSculptor module )
        {
            if ( controlsWindowOwner != module ) return;

            CloseControlsWindow();
        }

        /// <summary>
        /// Hides the window, if it is open, when leaving the editor.
        /// </summary>
        internal static void CloseControlsWindowOnEditorExit()
        {
            if ( controlsWindowVisible ) CloseControlsWindow();
        }

        /// <summary>
        /// Copies the module's current values into the window's text buffers. With force false,
        /// fields the user is editing stay untouched, and since this runs on every draw, unedited
        /// fields follow changes made elsewhere, such as with gizmos. Example: scaleX 1.23456
        /// becomes "1.235", and 2 becomes "2".
        /// </summary>
        private void RefreshControlsWindowEdits( bool force )
        {
            if ( controlsWindowOwner != this ) return;
            float[] scales = { scaleX, scaleY, scaleZ };
            for ( int axis = 0; axis < 3; axis++ )
            {
                if ( force || !controlsScaleDirty[axis] )
                {
                    controlsScaleText[axis] = scales[axis].ToString( "0.###",
                        CultureInfo.InvariantCulture );
                }
            }

            // A different tilt face discards pending X/Z text, because that text belonged to the
            // previous face. controlsLastTiltFace records which face the buffers describe.
            if ( force || !string.Equals( controlsLastTiltFace, numericTiltFace, StringComparison.Ordinal ) )
            {
                controlsTiltDirty = false;
                controlsLastTiltFace = numericTiltFace;
            }
            if ( force || !controlsTiltDirty )
            {
                // "0.##" keeps up to two decimals: 15.5 gives "15.5", 30 gives "30".
                controlsTiltXText = numericTiltXDegrees.ToString( "0.##", CultureInfo.InvariantCulture );
                controlsTiltZText = numericTiltZDegrees.ToString( "0.##", CultureInfo.InvariantCulture );
            }

            // The preset selector follows the module's scalePreset unless the user has cycled it.
            if ( force || !controlsPresetDirty ) controlsSelectedPreset = scalePreset;
        }

        /// <summary>
        /// Tries the invariant culture first so "1.5" works in every locale, then the current
        /// culture. NumberStyles.Float has no thousands separator, so "1,5" fails the invariant
        /// parse and can succeed as 1.5 where the comma is the decimal mark. Parsed NaN or infinity
        /// is rejected.
        /// </summary>
        private static bool TryControlsFloat( string text, out float value )
        {
            const NumberStyles styles = NumberStyles.Float;
            if ( !float.TryParse( text, styles, CultureInfo.InvariantCulture, out value ) &&
                 !float.TryParse( text, styles, CultureInfo.CurrentCulture, out value ) )
            {
                return false;
            }
            return !float.IsNaN( value ) && !float.IsInfinity( value );
        }

        /// <summary>
        /// Row with a 160-pixel caption column matching the other rows; a null value shows as
        /// empty.
        /// </summary>
        private static void DrawControlsLabel( string label, string value )
        {
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( label, GUILayout.Width( 160f ) );
                GUILayout.Label( value ?? "", GUILayout.ExpandWidth( true ) );
            }
        }

        /// <summary>
        /// Bold section caption with 9 pixels of space above it; the style is rebuilt on every
        /// call.
        /// </summary>
        private static void DrawControlsSection( string caption )
        {
            GUILayout.Space( 9f );
            GUIStyle style = new GUIStyle( GUI.skin.label );
            style.fontStyle = FontStyle.Bold;
            GUILayout.Label( caption, style );
        }

        /// <summary>
        /// Applies typed scale text to one axis (0 X, 1 Y, 2 Z). Text that cannot be parsed or lies
        /// outside Settings.MinScale..MaxScale sets an error and stays dirty, so the user can
        /// correct it.
        /// </summary>
        private void ApplyControlsScale( int axis )
        {
            float requested;
            if ( !TryControlsFloat( controlsScaleText[axis], out requested ) ||
                 requested < Settings.MinScale || requested > Settings.MaxScale )
            {
                controlsStatus = "Scale must be between " + Settings.MinScale + " and " +
                                 Settings.MaxScale + ".";
                return;
            }

            Vector3 current = GizmoScale;
            float currentValue = axis == 0 ? current.x : (axis == 1 ? current.y : current.z);
            // Compared against GizmoScale with a 0.00001 tolerance; a value already present clears
            // the dirty flag and records no undo step.
            if ( Mathf.Abs( requested - currentValue ) < 0.00001f )
            {
                controlsScaleDirty[axis] = false;
                controlsStatus = "Scale already has the requested value.";
                return;
            }

            EditorUndoSupport.RecordBeforeChange();
            SetGizmoAxis( axis, requested );
            // lastX/Y/Z are synced with the scales the part now holds after SetGizmoAxis.
            lastX = scaleX;
            lastY = scaleY;
            lastZ = scaleZ;
            controlsScaleDirty[axis] = false;

            // Lock logic or the total safety scaler can clamp the value after KSP applies it.
            // Report the actual accepted scale instead of reporting a false success for the request.
            float actualValue = axis == 0 ? scaleX : (axis == 1 ? scaleY : scaleZ);
            // Example: a request of 2 that settles at 1.8 under locked proportions differs by more
            // than 0.001, so it reports "constrained". The non-forced refresh then reloads this
            // axis's now clean text with the accepted value.
            controlsStatus = Mathf.Abs( actualValue - requested ) < 0.001f
                ? "Scale applied."
                : "Scale constrained by proportions or safety limits.";
            RefreshControlsWindowEdits( false );
        }

        /// <summary>
        /// morph selects lockMorphXZ, otherwise lockAxes. An unchanged value returns before
        /// recording undo. Symmetry counterparts get the same value, and their PAWs are marked for
        /// redraw so their toggles match.
        /// </summary>
        private void SetControlsPerPartLock( bool morph, bool enabled )
        {
            if ( morph ? lockMorphXZ == enabled : lockAxes == enabled ) return;

            EditorUndoSupport.RecordBeforeChange();
            if ( morph ) lockMorphXZ = enabled; else lockAxes = enabled;
            if ( part != null )
            {
                foreach ( Part counterpart in part.symmetryCounterparts )
                {
                    ModulePartSculptor counterpartModule = counterpart != null
                        ? counterpart.FindModuleImplementing<ModulePartSculptor>()
                        : null;
                    if ( counterpartModule == null ) continue;
                    if ( morph ) counterpartModule.lockMorphXZ = enabled;
                    else counterpartModule.lockAxes = enabled;
                    if ( counterpart.PartActionWindow != null ) counterpart.PartActionWindow.displayDirty = true;
                }
            }
            MarkNumericTiltPAWDirty();
            FireEditorShipModified();
        }

        /// <summary>
        /// Each toggle writes its field and then calls its On...Modified handler with a null
        /// argument. These toggles record no undo step.
        /// </summary>
        private void DrawControlsSharedToggles()
        {
            bool toggled = GUILayout.Toggle( scaleChildren, "Stretch children" );
            if ( toggled != scaleChildren )
            {
                scaleChildren = toggled;
                OnScaleChildrenModified( null );
                MarkNumericTiltPAWDirty();
            }
            toggled = GUILayout.Toggle( matchNodeSizes, "Match node sizes" );
            if ( toggled != matchNodeSizes )
            {
                matchNodeSizes = toggled;
                OnMatchNodeSizesModified( null );
                MarkNumericTiltPAWDirty();
            }
            toggled = GUILayout.Toggle( matchAttachedFaces, "Match attached faces" );
            if ( toggled != matchAttachedFaces )
            {
                matchAttachedFaces = toggled;
                OnMatchAttachedFacesModified( null );
                MarkNumericTiltPAWDirty();
            }
            toggled = GUILayout.Toggle( copyAttachedMorphSteps, "Copy attached morph steps" );
            if ( toggled != copyAttachedMorphSteps )
            {
                copyAttachedMorphSteps = toggled;
                OnCopyAttachedMorphStepsModified( null );
                MarkNumericTiltPAWDirty();
            }
        }

        /// <summary>
        /// Typing only stores text and marks the axis dirty; nothing is applied until Set is
        /// pressed. Input is limited to 24 characters.
        /// </summary>
        private void DrawControlsAxis( int axis, string caption )
        {
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( caption, GUILayout.Width( 160f ) );
                string edited = GUILayout.TextField( controlsScaleText[axis] ?? "",
                    24, GUILayout.Width( 60f ) );
                if ( edited != controlsScaleText[axis] )
                {
                    controlsScaleText[axis] = edited;
                    controlsScaleDirty[axis] = true;
                }
                if ( GUILayout.Button( "Set", GUILayout.Width( 58f ) ) ) ApplyControlsScale( axis );
            }
        }

        /// <summary>
        /// Preset selector with wraparound arrows, plus preset, reset and swap buttons. With no
        /// options, it shows only a message.
        /// </summary>
        private void DrawControlsPresets()
        {
            string[] options = ScalePresetRegistry.AbsoluteOptionNames();
            if ( options.Length == 0 )
            {
                GUILayout.Label( "No scale presets available." );
                return;
            }

            int selectedIndex = Array.IndexOf( options, controlsSelectedPreset );
            // A stored name that is not among the options starts the arrows from index 0.
            if ( selectedIndex < 0 ) selectedIndex = 0;
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( "Scale preset", GUILayout.Width( 160f ) );
                if ( GUILayout.Button( "<", GUILayout.Width( 28f ) ) )
                {
                    // Example with 4 options at index 0: "<" gives (0 + 4 - 1) % 4 = 3, and ">" at
                    // 3 gives (3 + 1) % 4 = 0.
                    selectedIndex = ( selectedIndex + options.Length - 1 ) % options.Length;
                    controlsPresetDirty = true;
                }
                GUIStyle centered = new GUIStyle( GUI.skin.label );
                centered.alignment = TextAnchor.MiddleCenter;
                // Shows the stored name even when it is not an option; if it is null, the option
                // at the index is shown.
                GUILayout.Label( controlsSelectedPreset ?? options[selectedIndex],
                    centered, GUILayout.Width( 120f ) );
                if ( GUILayout.Button( ">", GUILayout.Width( 28f ) ) )
                {
                    selectedIndex = ( selectedIndex + 1 ) % options.Length;
                    controlsPresetDirty = true;
                }
                // Written back on every draw, so a stored name that is not an option becomes
                // options[0] without marking the preset dirty.
                controlsSelectedPreset = options[selectedIndex];
                // Apply needs a preset the registry can find that is not named "Custom". The
                // forced refresh then discards any typed scale or tilt text.
                if ( GUILayout.Button( "Apply", GUILayout.Width( 62f ) ) &&
                     ScalePresetRegistry.Find( controlsSelectedPreset ) != null &&
                     controlsSelectedPreset != "Custom" )
                {
                    EditorUndoSupport.RecordBeforeChange();
                    ApplyPreset( controlsSelectedPreset );
                    controlsPresetDirty = false;
                    RefreshControlsWindowEdits( true );
                    controlsStatus = "Preset applied: " + controlsSelectedPreset;
                }
            }
            using ( new GUILayout.HorizontalScope() )
            {
                // Browsing records no undo step. The other three buttons record one, clear the
                // preset flag and force a refresh afterwards.
                if ( GUILayout.Button( "Browse presets" ) ) ShowPresets();
                if ( GUILayout.Button( "Repeat preset" ) )
                {
                    EditorUndoSupport.RecordBeforeChange();
                    controlsPresetDirty = false;
                    RepeatPreset();
                    RefreshControlsWindowEdits( true );
                }
            }
            using ( new GUILayout.HorizontalScope() )
            {
                if ( GUILayout.Button( "Reset scale" ) )
                {
                    EditorUndoSupport.RecordBeforeChange();
                    controlsPresetDirty = false;
                    ResetScale();
                    RefreshControlsWindowEdits( true );
                }
                if ( GUILayout.Button( "Swap X / Z" ) )
                {
                    EditorUndoSupport.RecordBeforeChange();
                    controlsPresetDirty = false;
                    SwapXZ();
                    RefreshControlsWindowEdits( true );
                }
            }
        }

        /// <summary>
        /// Any face value other than "Bottom" shows as "Top".
        /// </summary>
        private void DrawControlsNumericTilt()
        {
            DrawControlsLabel( "Bottom face tilt", displayBottomFaceTilt );
            DrawControlsLabel( "Top face tilt", displayTopFaceTilt );
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( "Tilt face", GUILayout.Width( 160f ) );
                int selected = numericTiltFace == "Bottom" ? 0 : 1;
                int next = GUILayout.SelectionGrid( selected,
                    new string[] { "Bottom", "Top" }, 2,
                    GUILayout.ExpandWidth( true ) );
                // After a face switch, the dirty flag is cleared before the non-forced refresh so
                // the X/Z text reloads for the new face.
                if ( next != selected )
                {
                    numericTiltFace = next == 0 ? "Bottom" : "Top";
                    OnNumericTiltFaceChanged( null, null );
                    controlsTiltDirty = false;
                    controlsLastTiltFace = numericTiltFace;
                    RefreshControlsWindowEdits( false );
                }
            }
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( "Tilt X (degrees)", GUILayout.Width( 160f ) );
                string edited = GUILayout.TextField( controlsTiltXText ?? "",
                    24, GUILayout.Width( 60f ) );
                if ( edited != controlsTiltXText )
                {
                    controlsTiltXText = edited;
                    controlsTiltDirty = true;
                }
            }
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( "Tilt Z (degrees)", GUILayout.Width( 160f ) );
                string edited = GUILayout.TextField( controlsTiltZText ?? "",
                    24, GUILayout.Width( 60f ) );
                if ( edited != controlsTiltZText )
                {
                    controlsTiltZText = edited;
                    controlsTiltDirty = true;
                }
            }
            using ( new GUILayout.HorizontalScope() )
            {
                if ( GUILayout.Button( "Apply face tilt" ) )
                {
                    float x;
                    float z;
                    // Both angles must parse as finite values strictly inside ±89 degrees, so 89
                    // itself is rejected. The parsed values are stored on the module before
                    // ApplyNumericFaceTilt.
                    if ( !TryControlsFloat( controlsTiltXText, out x ) ||
                         !TryControlsFloat( controlsTiltZText, out z ) ||
                         Mathf.Abs( x ) >= 89f || Mathf.Abs( z ) >= 89f )
                    {
                        controlsStatus = "Enter finite X/Z angles between -89 and 89 degrees.";
                    }
                    else
                    {
                        numericTiltXDegrees = x;
                        numericTiltZDegrees = z;
                        ApplyNumericFaceTilt();
                        controlsStatus = numericTiltStatus;
                        // Only statuses starting with "Applied " or "Face already has" count as
                        // success and reformat the text; otherwise the typed angles stay pending.
                        if ( controlsStatus.StartsWith( "Applied ", StringComparison.Ordinal ) ||
                             controlsStatus.StartsWith( "Face already has", StringComparison.Ordinal ) )
                        {
                            controlsTiltDirty = false;
                            RefreshControlsWindowEdits( false );
                        }
                    }
                }
            }
            // While text is dirty, a pending note replaces the module's tilt status.
            GUILayout.Label( "Numeric tilt status: " + (controlsTiltDirty
                ? "Pending — click Apply face tilt"
                : numericTiltStatus) );
        }

        /// <summary>
        /// Gizmo button captions depend on whether that gizmo is currently attached to this module.
        /// Only the reset and match actions record undo.
        /// </summary>
        private void DrawControlsActions()
        {
            using ( new GUILayout.HorizontalScope() )
            {
                if ( GUILayout.Button( FaceMorphGizmo.IsFor( this )
                    ? "Hide face morph handles"
                    : "Show face morph handles" ) )
                {
                    ToggleFaceMorphGizmo();
                }
                if ( GUILayout.Button( "Reset face morph" ) )
                {
                    EditorUndoSupport.RecordBeforeChange();
                    ResetFaceMorph();
                }
            }
            using ( new GUILayout.HorizontalScope() )
            {
                if ( GUILayout.Button( ScaleGizmo.IsFor( this ) ? "Hide scaling gizmo" : "Show scaling gizmo" ) ) ToggleScalingGizmo();
                if ( GUILayout.Button( "Show scaled values" ) ) ShowScaledValues();
            }
            if ( GUILayout.Button( "Match face to parent now" ) )
            {
                EditorUndoSupport.RecordBeforeChange();
                MatchFaceToParentNow();
            }
        }

        /// <summary>
        /// Body of the owner's window. The 25 pixels of space at the top clear the title bar, and
        /// the part title falls back to part.name when partInfo is null.
        /// </summary>
        private void DrawControlsWindowContents( int id )
        {
            GUILayout.Space( 25f );
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( "Part:", GUILayout.ExpandWidth( false ) );
                GUIStyle headerStyle = new GUIStyle( GUI.skin.label );
                headerStyle.fontStyle = FontStyle.Bold;
                GUILayout.Label( part.partInfo != null ? part.partInfo.title : part.name,
                    headerStyle, GUILayout.ExpandWidth( true ) );
                if ( GUILayout.Button( "Close", GUILayout.Width( 66f ) ) ) CloseControlsWindowFor( this );
            }

            // This toggle stays inside the all-controls window too. It hides all other
            // PartSculptor PAW controls so the PartSculptor Controls button remains usable.
            bool newHidePAWControls = GUILayout.Toggle( Settings.HidePartSculptorPAWControls,
                "Hide other PartSculptor PAW controls (keep window button)" );
            // A failed save shows the returned error in the status line instead of the
            // confirmation.
            if ( newHidePAWControls != Settings.HidePartSculptorPAWControls )
            {
                string error;
                if ( !ScaleUserSettings.SaveHidePAWOnly( newHidePAWControls, out error ) )
                {
                    controlsStatus = error;
                }
                else
                {
                    controlsStatus = newHidePAWControls
                        ? "PartSculptor PAW controls hidden."
                        : "PartSculptor PAW controls restored.";
                }
            }

            controlsWindowScroll = GUILayout.BeginScrollView( controlsWindowScroll,
                false, true );

            // Scaling is checked once per draw. The scale rows, proportion lock and presets are
            // disabled while it is not allowed; the other sections stay active.
            bool scaleAllowed = CanUseScaleGizmo;
            if ( !scaleAllowed && !string.IsNullOrEmpty( restrictedReason ) )
            {
                GUILayout.Label( "Scaling restricted: " + restrictedReason );
            }

            DrawControlsSection( "Scaling" );
            // The earlier GUI.enabled is restored instead of true, so an outer disabled state is
            // kept.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && scaleAllowed;
            DrawControlsAxis( 0, "Scale X (width)" );
            DrawControlsAxis( 1, "Scale Y (height)" );
            DrawControlsAxis( 2, "Scale Z (depth)" );
            bool newLockAxes = GUILayout.Toggle( lockAxes, "Lock proportions" );
            if ( newLockAxes != lockAxes ) SetControlsPerPartLock( false, newLockAxes );
            GUI.enabled = wasEnabled;

            DrawControlsSection( "Attachment options" );
            DrawControlsSharedToggles();

            DrawControlsSection( "Morphing" );
            bool newLockXZ = GUILayout.Toggle( lockMorphXZ, "Lock X/Z" );
            if ( newLockXZ != lockMorphXZ ) SetControlsPerPartLock( true, newLockXZ );
            DrawControlsNumericTilt();

            DrawControlsSection( "Calculated values" );
            DrawControlsLabel( "Volume multiplier", displayVolume );
            DrawControlsLabel( "Dry mass", displayDryMass );
            DrawControlsLabel( "Dry cost", displayDryCost );
            DrawControlsLabel( "Tank capacity", displayCapacity );
            DrawControlsLabel( "Scale safety", displayScaleSafety );
            DrawControlsLabel( "Career scale limits", displayCareerLimits );

            DrawControlsSection( "Presets" );
            GUI.enabled = wasEnabled && scaleAllowed;
            DrawControlsPresets();
            GUI.enabled = wasEnabled;

            DrawControlsSection( "Actions" );
            DrawControlsActions();

            if ( !string.IsNullOrEmpty( controlsStatus ) )
            {
                GUILayout.Space( 8f );
                GUILayout.Label( controlsStatus );
            }
            // Must pair with BeginScrollView. DragWindow comes last so the controls above receive
            // their clicks before the window takes the drag.
            GUILayout.EndScrollView();
            GUI.DragWindow();
        }

        /// <summary>
        /// Window callback. With an owner, it refreshes the text buffers without forcing and draws
        /// the owner's contents. Without one, it shows a placeholder whose message depends on
        /// whether a part is selected.
        /// </summary>
        private static void DrawControlsWindowForSelectedPart( int id )
        {
            ModulePartSculptor module = controlsWindowOwner;
            if ( module != null && module.part != null )
            {
                module.RefreshControlsWindowEdits( false );
                module.DrawControlsWindowContents( id );
                return;
            }

            GUILayout.Space( 25f );
            using ( new GUILayout.HorizontalScope() )
            {
                GUILayout.Label( controlsWindowSelectedPart == null
                    ? "Select a craft part to display its controls."
                    : "This part has no PartSculptor controls.",
                    GUILayout.ExpandWidth( true ) );
                if ( GUILayout.Button( "Close", GUILayout.Width( 66f ) ) ) CloseControlsWindow();
            }
            GUI.DragWindow();
        }

        /// <summary>
        /// Each pass it limits the window to the screen size minus 8 pixels and keeps it partly on
        /// screen both before and after drawing, since dragging can move it. It uses
        /// ClickThroughFix's GUIWindow with one fixed id shared by every module.
        /// </summary>
        internal static void DrawControlsWindow()
        {
            if ( !controlsWindowVisible || !HighLogic.LoadedSceneIsEditor ) return;
            controlsWindowRect.width = Mathf.Min( controlsWindowRect.width, Screen.width - 8f );
            controlsWindowRect.height = Mathf.Min( controlsWindowRect.height, Screen.height - 8f );
            InspectorWindowPosition.KeepPartiallyVisible( ref controlsWindowRect );
            GUISkin previousSkin = GUI.skin;
            try
            {
                // The skin is swapped for the window and restored in finally, so an exception
                // while drawing cannot leave the custom skin on other GUI.
                GUI.skin = ScaleUserSettings.WindowSkin( previousSkin );
                controlsWindowRect = ClickThruBlocker.GUIWindow( 332857,
                    controlsWindowRect, DrawControlsWindowForSelectedPart,
                    "PartSculptor - All Controls" );
                InspectorWindowPosition.KeepPartiallyVisible( ref controlsWindowRect );
            }
            finally { GUI.skin = previousSkin; }
        }
    }
}
