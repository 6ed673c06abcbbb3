/*
 * Links fuel-switch modules on a part to the part's scaling. FuelSwitchSupport finds
 * ModuleFuelTanks, FSfuelSwitch and InterstellarFuelSwitch modules by name and records where each
 * sits in the module list. It builds a signature from their selected modes so that changes can be
 * detected, and sums mass and cost contributions from the non-MFT providers. MFTVolumeSupport
 * binds every ModuleFuelTanks module by reflection and fixes a native volume baseline for each,
 * writing it into the caller's saved dictionary. Its Apply method resizes each tank through
 * whichever volume-change route takes effect, then restores resource amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace PartSculptor
{
    internal sealed class FuelSwitchSupport
    {
        /// <summary>
        /// Index is the provider's position in part.Modules, counting nulls and unrelated modules,
        /// so it stays stable when only providers change.
        /// </summary>
        private enum ProviderKind { ModularFuelTanks, Firespitter, InterstellarFuelSwitch }
        private sealed class Provider
        {
            internal PartModule Module;
            internal ProviderKind Kind;
            internal int Index;
        }
        /// <summary>
        /// Separate reentrancy guards for mass and cost, so a cost query made during a mass sum is
        /// not blocked.
        /// </summary>
        private bool queryingMass;
        private bool queryingCost;
        private readonly List<Provider> providers = new List<Provider>();

        /// <summary>
        /// index advances for every module, including null and non-provider ones, before the next
        /// iteration. moduleName falls back to the type name only when it is null.
        /// </summary>
        private FuelSwitchSupport(Part part)
        {
            if (part == null || part.Modules == null)
                return;
            int index = 0;
            foreach (PartModule module in part.Modules)
            {
                if (module == null)
                {
                    index++;
                    continue;
                }
                string name = module.moduleName ?? module.GetType().Name;
                ProviderKind kind;
                if (string.Equals(name, "ModuleFuelTanks", StringComparison.OrdinalIgnoreCase))
                    kind = ProviderKind.ModularFuelTanks;
                else if (string.Equals(name, "FSfuelSwitch", StringComparison.OrdinalIgnoreCase))
                    kind = ProviderKind.Firespitter;
                else if (string.Equals(name, "InterstellarFuelSwitch", StringComparison.OrdinalIgnoreCase))
                    kind = ProviderKind.InterstellarFuelSwitch;
                else
                {
                    index++;
                    continue;
                }
                providers.Add(new Provider { Module = module, Kind = kind, Index = index });
                index++;
            }
        }

        /// <summary>
        /// Returns null rather than an empty instance when the part has no fuel-switch provider.
        /// </summary>
        internal static FuelSwitchSupport Create(Part part)
        {
            FuelSwitchSupport support = new FuelSwitchSupport(part);
            return support.providers.Count > 0 ? support : null;
        }

        /// <summary>
        /// Returns "" for a missing member, a null value or any read failure, so callers cannot
        /// tell these cases apart.
        /// </summary>
        private static string Read(PartModule module, string name)
        {
            try
            {
                MemberInfo member = ExponentBinding.FindMember(module.GetType(), name);
                if (member == null)
                    return "";
                object value = ExponentBinding.Read(member, module);
                return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The MFT mode combines tank type and utilization, such as "Default:86". Both other kinds
        /// use selectedTankSetup.
        /// </summary>
        private static string Mode(Provider provider)
        {
            switch (provider.Kind)
            {
                case ProviderKind.ModularFuelTanks:
                    return Read(provider.Module, "type") + ":" + Read(provider.Module, "utilization");
                case ProviderKind.Firespitter:
                    return Read(provider.Module, "selectedTankSetup");
                default:
                    return Read(provider.Module, "selectedTankSetup");
            }
        }

        /// <summary>
        /// Each entry is index:kind:length:mode. For example, a Firespitter provider at module
        /// index 3 with mode "2" gives "3:Firespitter:1:2". The length prefix marks where the mode
        /// ends even if it contains ':' or '|'. With no providers the result is "".
        /// </summary>
        internal string Signature
        {
            get
            {
                List<string> parts = new List<string>();
                foreach (Provider provider in providers)
                {
                    string mode = Mode(provider) ?? "";
                    parts.Add(provider.Index.ToString(CultureInfo.InvariantCulture) + ":" + provider.Kind +
                              ":" + mode.Length + ":" + mode);
                }
                return string.Join("|", parts.ToArray());
            }
        }

        /// <summary>
        /// A readable list such as "Firespitter (2), ModularFuelTanks (Default:86)", intended for
        /// display and not for comparison.
        /// </summary>
        internal string Description
        {
            get
            {
                List<string> parts = new List<string>();
                foreach (Provider provider in providers)
                    parts.Add(provider.Kind + " (" + Mode(provider) + ")");
                return string.Join(", ", parts.ToArray());
            }
        }

        /// <summary>
        /// Sums GetModuleMass over enabled providers that implement IPartMassModifier. A call made
        /// while a sum is already running returns 0 instead of recursing. ModuleFuelTanks is left
        /// out: it sizes its own mass and cost by the volume it is given, so its report is no
        /// native value to scale.
        /// </summary>
        internal float NativeMass(float native, ModifierStagingSituation sit)
        {
            // A nested call returns 0 so the outer sum is not counted twice or recursed into.
            if (queryingMass)
                return 0f;
            queryingMass = true;
            try
            {
                float total = 0f;
                foreach (Provider provider in providers)
                {
                    IPartMassModifier modifier = provider.Module as IPartMassModifier;
                    // Disabled modules and ModuleFuelTanks contribute nothing.
                    if (modifier == null || !provider.Module.isEnabled || provider.Kind == ProviderKind.ModularFuelTanks)
                        continue;
                    // A throwing modifier is logged and counts as 0, and the sum goes on with the
                    // remaining providers.
                    try { total += modifier.GetModuleMass(native, sit); }
                    catch (Exception e)
                    {
                        RegisterToolbar.Log.Warning(provider.Kind + " mass modifier: " + e.Message);
                    }
                }
                return total;
            }
            finally
            {
                // Runs even if a provider throws, so later queries are not stuck returning 0.
                queryingMass = false;
            }
        }

        /// <summary>
        /// Same rules as NativeMass, applied to IPartCostModifier with its own guard flag.
        /// </summary>
        internal float NativeCost(float native, ModifierStagingSituation sit)
        {
            if (queryingCost)
                return 0f;
            queryingCost = true;
            try
            {
                float total = 0f;
                foreach (Provider provider in providers)
                {
                    IPartCostModifier modifier = provider.Module as IPartCostModifier;
                    if (modifier == null || !provider.Module.isEnabled || provider.Kind == ProviderKind.ModularFuelTanks)
                        continue;
                    try { total += modifier.GetModuleCost(native, sit); }
                    catch (Exception e)
                    {
                        RegisterToolbar.Log.Warning(provider.Kind + " cost modifier: " + e.Message);
                    }
                }
                return total;
            }
            finally
            {
                queryingCost = false;
            }
        }

        /// <summary>
        /// Fuel-switch resource keys share the key format used by B9PartSwitchSupport.
        /// </summary>
        internal static string Key(string signature, string name)
        {
            return B9PartSwitchSupport.ResourceKey(signature, name);
        }

        internal static bool SplitKey(string key, out string signature, out string name)
        {
            return B9PartSwitchSupport.SplitResourceKey(key, out signature, out name);
        }
    }

    internal sealed class MFTVolumeSupport
    {
        private sealed class VolumeBinding
        {
            /// <summary>
            /// Position among the ModuleFuelTanks modules on the live part, as text. It is also the
            /// key in the saved baseline dictionary.
            /// </summary>
            internal string Id;
            internal PartModule Module;
            internal MemberInfo Volume;
            internal MethodInfo ChangeVolume;
            internal MethodInfo ChangeTotalVolume;
            internal MemberInfo TotalVolume;
            internal MemberInfo Utilization;
            /// <summary>
            /// Baseline volume before stretching and tweaking, fed into ScaleMath.MFTManagedVolume.
            /// </summary>
            internal double Native;
            /// <summary>
            /// Suppresses repeat warnings for this tank until a resize succeeds and clears it.
            /// </summary>
            internal bool Warned;
        }

        /// <summary>
        /// Returns NaN when the module or member is missing or the value cannot be converted. NaN
        /// fails both PositiveFinite and Close, so it never counts as a match.
        /// </summary>
        private static double ReadVolume(PartModule module, MemberInfo member)
        {
            if (module == null || member == null)
                return double.NaN;
            try
            {
                object value = ExponentBinding.Read(member, module);
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Also accepts subclasses, by walking the type chain for a type named ModuleFuelTanks.
        /// </summary>
        private static bool IsMFT(PartModule module)
        {
            if (module == null)
                return false;
            if (string.Equals(module.moduleName, "ModuleFuelTanks", StringComparison.OrdinalIgnoreCase))
                return true;
            for (Type type = module.GetType(); type != null && type != typeof(object); type = type.BaseType)
                if (string.Equals(type.Name, "ModuleFuelTanks", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Searches from the most-derived type upward, using DeclaredOnly so each level is scanned
        /// once. It accepts a ChangeTotalVolume taking a double or float, optionally followed by a
        /// bool.
        /// </summary>
        private static MethodInfo FindChangeTotalVolume(Type type)
        {
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != "ChangeTotalVolume")
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length < 1 || parameters.Length > 2)
                        continue;
                    if (parameters[0].ParameterType != typeof(double) && parameters[0].ParameterType != typeof(float))
                        continue;
                    if (parameters.Length == 2 && parameters[1].ParameterType != typeof(bool))
                        continue;
                    return method;
                }
            return null;
        }

        /// <summary>
        /// Converts the wanted usable volume into a total-volume target using the live volume,
        /// total volume and utilization. It counts as success only if the volume read back
        /// afterwards is close to wanted.
        /// </summary>
        private static bool ApplyTotalVolume(VolumeBinding binding, double wanted, double live)
        {
            if (binding.ChangeTotalVolume == null)
                return false;
            double total = ReadVolume(binding.Module, binding.TotalVolume);
            double utilization = ReadVolume(binding.Module, binding.Utilization);
            double totalTarget = ScaleMath.MFTTotalVolumeTarget(wanted, live, total, utilization);
            if (!ScaleMath.PositiveFinite(totalTarget))
                return false;
            ParameterInfo[] parameters = binding.ChangeTotalVolume.GetParameters();
            object value = Convert.ChangeType(totalTarget, parameters[0].ParameterType, CultureInfo.InvariantCulture);
            // For the two-parameter overload, the bool argument is false.
            object[] args = parameters.Length == 2 ? new[] { value, false } : new[] { value };
            binding.ChangeTotalVolume.Invoke(binding.Module, args);
            return FuelSwitchMath.Close(ReadVolume(binding.Module, binding.Volume), wanted);
        }

        // Prefers a single-double ChangeVolume overload, then a single-float one.
        private static MethodInfo FindChangeVolume(Type type)
        {
            // The double-then-float preference applies within each type level. A float overload
            // declared on a derived type therefore wins over a double overload declared on its
            // base.
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
                for (int pass = 0; pass < 2; pass++)
                    foreach (MethodInfo method in current.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != "ChangeVolume")
                            continue;
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length != 1)
                            continue;
                        Type wanted = pass == 0 ? typeof(double) : typeof(float);
                        if (parameters[0].ParameterType == wanted)
                            return method;
                    }

            return null;
        }

        // Falls back to Unity messaging, first with a float, then with a double.
        private static bool SendLegacyVolumeChange(VolumeBinding binding, double wanted)
        {
            try
            {
                binding.Module.SendMessage("ChangeVolume", (float)wanted, SendMessageOptions.DontRequireReceiver);
                // DontRequireReceiver keeps a missing handler from raising an error. Success is
                // judged only by reading the volume back; if the float message does not land or
                // throws, the double form is tried.
                if (FuelSwitchMath.Close(ReadVolume(binding.Module, binding.Volume), wanted))
                    return true;
            }
            catch (Exception)
            {
            }
            try
            {
                binding.Module.SendMessage("ChangeVolume", wanted, SendMessageOptions.DontRequireReceiver);
                return FuelSwitchMath.Close(ReadVolume(binding.Module, binding.Volume), wanted);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private readonly List<VolumeBinding> bindings = new List<VolumeBinding>();

        /// <summary>
        /// Prefab tanks are collected in module order and paired with live tanks by position. The
        /// saved dictionary must be non-null because it is both read and written.
        /// </summary>
        private MFTVolumeSupport(Part part, IDictionary<string, double> saved, double currentTotalVolume)
        {
            Part prefab = part.partInfo != null ? part.partInfo.partPrefab : null;
            List<PartModule> prefabTanks = new List<PartModule>();
            if (prefab != null && prefab.Modules != null)
                foreach (PartModule module in prefab.Modules)
                    if (IsMFT(module))
                        prefabTanks.Add(module);

            int liveIndex = 0;
            foreach (PartModule module in part.Modules)
            {
                if (!IsMFT(module))
                    continue;
                string id = liveIndex.ToString(CultureInfo.InvariantCulture);
                MemberInfo liveVolume = ExponentBinding.FindMember(module.GetType(), "volume");
                double native;
                // Saved baselines take precedence; otherwise the prefab tank at
                // the same position, then the live volume.
                if (!saved.TryGetValue(id, out native) || !ScaleMath.PositiveFinite(native))
                {
                    // The prefab tank at the same MFT position supplies its own volume.
                    native = liveIndex < prefabTanks.Count ? ReadVolume(prefabTanks[liveIndex], ExponentBinding.FindMember(prefabTanks[liveIndex].GetType(), "volume")) : double.NaN;
                    if (!ScaleMath.PositiveFinite(native))
                    {
                        double actual = ReadVolume(module, liveVolume);
                        // Last resort: the live volume, divided by currentTotalVolume when that is
                        // positive. For example, 800 with currentTotalVolume 2 gives a native
                        // volume of 400.
                        native = ScaleMath.PositiveFinite(currentTotalVolume) ? actual / currentTotalVolume : actual;
                    }
                }
                // Valid baselines are written back, so later instances built from the same
                // dictionary reuse them instead of rereading live values.
                if (ScaleMath.PositiveFinite(native))
                    saved[id] = native;
                bindings.Add(new VolumeBinding
                {
                    Id = id,
                    Module = module,
                    Volume = liveVolume,
                    ChangeVolume = FindChangeVolume(module.GetType()),
                    ChangeTotalVolume = FindChangeTotalVolume(module.GetType()),
                    TotalVolume = ExponentBinding.FindMember(module.GetType(), "totalVolume"),
                    Utilization = ExponentBinding.FindMember(module.GetType(), "utilization"),
                    Native = native
                });
                liveIndex++;
            }
        }

        /// <summary>
        /// Returns null when the part or its module list is missing, or when it has no
        /// ModuleFuelTanks.
        /// </summary>
        internal static MFTVolumeSupport Create(Part part, IDictionary<string, double> saved, double currentTotalVolume)
        {
            if (part == null || part.Modules == null)
                return null;
            MFTVolumeSupport support = new MFTVolumeSupport(part, saved, currentTotalVolume);
            return support.bindings.Count > 0 ? support : null;
        }

        /// <summary>
        /// Resizes every enabled tank to its native volume scaled by stretch and tweak. It returns
        /// true if at least one tank actually changed size. The editor flag only decides how
        /// resource amounts are restored afterwards.
        /// </summary>
        internal bool Apply(Part part, double stretchVolume, double tweakVolume, bool editor)
        {
            if (part == null)
                return false;
            bool changed = false;
            foreach (VolumeBinding binding in bindings)
            {
                if (binding.Module == null || !binding.Module.isEnabled)
                    continue;
                double scaled = ScaleMath.MFTManagedVolume(binding.Native, stretchVolume, tweakVolume);
                if (!ScaleMath.PositiveFinite(scaled))
                    continue;
                double current = ReadVolume(binding.Module, binding.Volume);
                // A tank already at its target gets no call and no resource snapshot.
                if (ScaleMath.PositiveFinite(current) && FuelSwitchMath.Close(current, scaled))
                    continue;
                // Without a readable volume member no resize can be verified, so the tank is
                // skipped with a single warning.
                if (binding.Volume == null)
                {
                    if (!binding.Warned)
                    {
                        RegisterToolbar.Log.Warning("Cannot read ModuleFuelTanks.volume on " + binding.Module.GetType().FullName + "; unable to resize tank.");
                        binding.Warned = true;
                    }
                    continue;
                }

                // Resource amounts and fill fractions are captured before resizing, because the
                // tank calls may rewrite them. Fractions are only kept where maxAmount is
                // positive.
                Dictionary<string, double> quantities = new Dictionary<string, double>(StringComparer.Ordinal);
                Dictionary<string, double> fractions = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (PartResource resource in part.Resources)
                {
                    if (resource == null)
                        continue;
                    quantities[resource.resourceName] = resource.amount;
                    if (resource.maxAmount > 0)
                        fractions[resource.resourceName] = resource.amount / resource.maxAmount;
                }

                try
                {
                    // Tries up to three strategies in order, each verified by reading the volume
                    // back: ChangeTotalVolume, then ChangeVolume, then messaging.
                    Exception lastError = null;
                    bool applied = false;
                    // The total-volume call is made with calledByUser=false.
                    if (binding.ChangeTotalVolume != null)
                    {
                        // Reflection wraps exceptions thrown by the target, so the inner exception
                        // is what gets kept for the warning.
                        try { applied = ApplyTotalVolume(binding, scaled, current); }
                        catch (Exception e) { lastError = e.InnerException ?? e; }
                    }
                    if (!applied && binding.ChangeVolume != null)
                    {
                        try
                        {
                            Type parameter = binding.ChangeVolume.GetParameters()[0].ParameterType;
                            object value = Convert.ChangeType(scaled, parameter, CultureInfo.InvariantCulture);
                            binding.ChangeVolume.Invoke(binding.Module, new[] { value });
                            applied = FuelSwitchMath.Close(ReadVolume(binding.Module, binding.Volume), scaled);
                        }
                        catch (Exception e)
                        {
                            lastError = e.InnerException ?? e;
                        }
                    }
                    // Reached whenever neither reflected method applied the change, including when
                    // both are missing.
                    if (!applied)
                        applied = SendLegacyVolumeChange(binding, scaled);
                    if (!applied)
                    {
                        if (!binding.Warned)
                        {
                            RegisterToolbar.Log.Warning("ModuleFuelTanks volume update did not take effect on " + binding.Module.GetType().FullName + " (assembly " + binding.Module.GetType().Assembly.GetName().Name + "): requested " + scaled.ToString("R", CultureInfo.InvariantCulture) + ", current " + ReadVolume(binding.Module, binding.Volume).ToString("R", CultureInfo.InvariantCulture) + (lastError != null ? "; error: " + lastError.Message : "") + ". RealFuels 15.16.1 requires ChangeTotalVolume(totalVolume, false); check utilization and module state.");
                            binding.Warned = true;
                        }
                        continue;
                    }
                    // A success re-arms the warning, so a later failure is reported again.
                    binding.Warned = false;
                    changed = true;
                    ScaleDebug.Change(part, "MFT", "ModuleFuelTanks[" + binding.Id + "].volume", current, ReadVolume(binding.Module, binding.Volume), "native=" + ScaleDebug.Format(binding.Native) + "; " + "stretch=" + ScaleDebug.Format(stretchVolume));
                }
                catch (Exception e)
                {
                    // Other exceptions during this tank's update are logged once and the loop
                    // moves on.
                    if (!binding.Warned)
                    {
                        RegisterToolbar.Log.Warning("MFT/RealFuels volume update failed: " + (e.InnerException ?? e).Message);
                        binding.Warned = true;
                    }
                }
                finally
                {
                    // Keep absolute quantities outside the editor; restore
                    // fill fractions in the editor.
                    foreach (PartResource resource in part.Resources)
                    {
                        double q;
                        if (resource == null || !quantities.TryGetValue(resource.resourceName, out q))
                            continue;
                        double fraction;
                        // For example, 50 of 100 units is a fraction of 0.5. If the tank grows to
                        // a maximum of 200, the editor restores 100, while in flight the amount
                        // stays at 50.
                        double restored = editor && fractions.TryGetValue(resource.resourceName, out fraction) ? fraction * resource.maxAmount : q;
                        // Clamps to the range 0 to maxAmount. Resources absent from the snapshot,
                        // such as newly added ones, are not touched.
                        resource.amount = Math.Max(0d, Math.Min(resource.maxAmount, restored));
                    }
                }
            }
            // Marks the part action window for refresh so it shows the new capacities.
            if (changed && part.PartActionWindow != null)
                part.PartActionWindow.displayDirty = true;
            return changed;
        }

        /// <summary>
        /// Adds one entry per tank with its native and current volumes, disabled tanks included.
        /// </summary>
        internal void CollectVolumeValues(List<ScaledValue> values)
        {
            foreach (VolumeBinding binding in bindings)
                values.Add(new ScaledValue("ModularFuelTanks", "Tank[" + binding.Id + "] volume", binding.Native, ReadVolume(binding.Module, binding.Volume), "MFT volume units"));
        }
    }
}
