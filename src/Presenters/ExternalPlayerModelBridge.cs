/*
 * Keeps replacement avatars posed from the game's standard player skeleton while interaction
 * sessions are registered. Callers register one session state per owner. Each player gets a
 * tracker from GetOrUpdateTracker; the tracker finds the replacement model through reflection,
 * caches its humanoid bones in CustomAvatarRigCache objects, and copies vanilla rotations onto the
 * body, shadow and first-person rigs. SyncAllActivePlayers poses every registered player, and
 * SyncBeforeRenderFingers is a separate pass that only touches fingers. UnregisterSession and
 * Shutdown put bind-local bone positions back. All state is static and shared, and the sync runner
 * is switched on only while compatibility is enabled and a session or exit-pose blend is live.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorlaTra.InteractionAnimationApi.Presenters;

internal static class ExternalPlayerModelBridge
{
    /// <summary>
    /// The provider's fields, properties and methods are reached by reflection, so public and
    /// non-public instance members are both searched.
    /// </summary>
    private const BindingFlags AllInstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags AllStaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Layer that ResolveFirstPersonPropLayer returns when no view-model renderer sits on a layer
    /// other than MrapiInvisibleLayer.
    /// </summary>
    private const int MrapiArmsLayer = 4;
    /// <summary>
    /// Layer that the vanilla first-person arms are moved to while a custom view model is shown. It
    /// is also the only fallback layer that ResolveFirstPersonPropLayer replaces.
    /// </summary>
    private const int MrapiInvisibleLayer = 31;

    /// <summary>
    /// Pairs each vanilla skeleton bone name with a Unity humanoid bone, and each humanoid bone
    /// appears once. Distal finger bones of index to little are not listed; they are driven through
    /// DistalFingerLinks instead. TryMapBoneNameToHumanBone returns the first name match, and the
    /// rig cache maps the spine entries specially.
    /// </summary>
    private static readonly (string LcName, HumanBodyBones HumanBone)[] BodyBoneMap =
    {
        ("spine", HumanBodyBones.Hips),
        ("spine.001", HumanBodyBones.Spine),
        ("spine.002", HumanBodyBones.Chest),
        ("spine.003", HumanBodyBones.UpperChest),
        ("spine.004", HumanBodyBones.Head),
        ("shoulder.L", HumanBodyBones.LeftShoulder),
        ("arm.L_upper", HumanBodyBones.LeftUpperArm),
        ("arm.L_lower", HumanBodyBones.LeftLowerArm),
        ("hand.L", HumanBodyBones.LeftHand),
        ("finger1.L", HumanBodyBones.LeftThumbProximal),
        ("finger1.L.001", HumanBodyBones.LeftThumbDistal),
        ("finger2.L", HumanBodyBones.LeftIndexProximal),
        ("finger2.L.001", HumanBodyBones.LeftIndexIntermediate),
        ("finger3.L", HumanBodyBones.LeftMiddleProximal),
        ("finger3.L.001", HumanBodyBones.LeftMiddleIntermediate),
        ("finger4.L", HumanBodyBones.LeftRingProximal),
        ("finger4.L.001", HumanBodyBones.LeftRingIntermediate),
        ("finger5.L", HumanBodyBones.LeftLittleProximal),
        ("finger5.L.001", HumanBodyBones.LeftLittleIntermediate),
        ("shoulder.R", HumanBodyBones.RightShoulder),
        ("arm.R_upper", HumanBodyBones.RightUpperArm),
        ("arm.R_lower", HumanBodyBones.RightLowerArm),
        ("hand.R", HumanBodyBones.RightHand),
        ("finger1.R", HumanBodyBones.RightThumbProximal),
        ("finger1.R.001", HumanBodyBones.RightThumbDistal),
        ("finger2.R", HumanBodyBones.RightIndexProximal),
        ("finger2.R.001", HumanBodyBones.RightIndexIntermediate),
        ("finger3.R", HumanBodyBones.RightMiddleProximal),
        ("finger3.R.001", HumanBodyBones.RightMiddleIntermediate),
        ("finger4.R", HumanBodyBones.RightRingProximal),
        ("finger4.R.001", HumanBodyBones.RightRingIntermediate),
        ("finger5.R", HumanBodyBones.RightLittleProximal),
        ("finger5.R.001", HumanBodyBones.RightLittleIntermediate),
        ("thigh.L", HumanBodyBones.LeftUpperLeg),
        ("shin.L", HumanBodyBones.LeftLowerLeg),
        ("foot.L", HumanBodyBones.LeftFoot),
        ("toe.L", HumanBodyBones.LeftToes),
        ("thigh.R", HumanBodyBones.RightUpperLeg),
        ("shin.R", HumanBodyBones.RightLowerLeg),
        ("foot.R", HumanBodyBones.RightFoot),
        ("toe.R", HumanBodyBones.RightToes)
    };

    /// <summary>
    /// Holds at most one entry per Owner, which RegisterOrUpdateSession enforces. Several owners
    /// may share one Player, and FindActiveSessionForPlayer then returns the most recently added of
    /// them.
    /// </summary>
    private static readonly List<ActiveCustomSuitSessionState> ActiveStates = new();
    /// <summary>
    /// Entries are created on demand by GetOrUpdateTracker and removed only by PruneDeadTrackers or
    /// Shutdown. A tracker can therefore outlive the sessions of its player.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, PlayerCustomModelTracker> Trackers = new();
    /// <summary>
    /// Scratch list reused by PruneDeadTrackers, so keys are collected first and removed after
    /// enumeration instead of changing Trackers while iterating it.
    /// </summary>
    private static readonly List<PlayerControllerB> DeadTrackerKeys = new();

    /// <summary>
    /// Shoulders, arms, hands and the finger bones of both sides, ordered parent before child. Copy
    /// loops set world rotations in this order, so a child is written after its parent has moved
    /// and keeps its target rotation.
    /// </summary>
    private static readonly string[] ArmChainBoneNames =
    {
        "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L",
        "finger1.L", "finger1.L.001", "finger2.L", "finger2.L.001",
        "finger3.L", "finger3.L.001", "finger4.L", "finger4.L.001",
        "finger5.L", "finger5.L.001",
        "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R",
        "finger1.R", "finger1.R.001", "finger2.R", "finger2.R.001",
        "finger3.R", "finger3.R.001", "finger4.R", "finger4.R.001",
        "finger5.R", "finger5.R.001"
    };

    /// <summary>
    /// Same as ArmChainBoneNames but without the shoulders and upper arms. Restoring with it leaves
    /// the local positions of those two bones as they are.
    /// </summary>
    private static readonly string[] SubUpperArmChainBoneNames =
    {
        "arm.L_lower", "hand.L",
        "finger1.L", "finger1.L.001", "finger2.L", "finger2.L.001",
        "finger3.L", "finger3.L.001", "finger4.L", "finger4.L.001",
        "finger5.L", "finger5.L.001",
        "arm.R_lower", "hand.R",
        "finger1.R", "finger1.R.001", "finger2.R", "finger2.R.001",
        "finger3.R", "finger3.R.001", "finger4.R", "finger4.R.001",
        "finger5.R", "finger5.R.001"
    };

    /// <summary>
    /// Exactly ten left-hand names followed by ten right-hand names. CopyHandFingerRotations
    /// depends on this split, reading indices 0 to 9 for the left hand and 10 to 19 for the right.
    /// </summary>
    private static readonly string[] FingerBoneNames =
    {
        "finger1.L", "finger1.L.001", "finger2.L", "finger2.L.001",
        "finger3.L", "finger3.L.001", "finger4.L", "finger4.L.001",
        "finger5.L", "finger5.L.001",
        "finger1.R", "finger1.R.001", "finger2.R", "finger2.R.001",
        "finger3.R", "finger3.R.001", "finger4.R", "finger4.R.001",
        "finger5.R", "finger5.R.001"
    };

    /// <summary>
    /// Set before the lookup runs, so a failed or partial lookup is never retried. Assemblies
    /// loaded after the first tracker request are not scanned.
    /// </summary>
    private static bool reflectionResolved;
    /// <summary>
    /// The mr* members stay null when the provider assembly or the named member is absent, and
    /// every use checks for null first.
    /// </summary>
    private static Type? mrBodyReplacementBaseType;
    private static Type? mrViewStateManagerType;
    private static Type? mrRotationOffsetType;
    
    private static FieldInfo? mrReplacementModelField;
    private static FieldInfo? mrReplacementShadowField;
    private static FieldInfo? mrReplacementViewModelField;
    private static FieldInfo? mrIsActiveField;
    
    private static PropertyInfo? mrAvatarProp;
    private static PropertyInfo? mrShadowAvatarProp;
    private static PropertyInfo? mrViewModelAvatarProp;
    private static FieldInfo? mrCosmeticManagerField;
    
    private static MethodInfo? mrAvatarUpdateMethod;
    private static MethodInfo? mrViewModelUpdateMethod;
    private static MethodInfo? mrViewModelUpdateDirectMethod;
    private static MethodInfo? mrCosmeticUpdateMethod;
    private static MethodInfo? mrGetViewStateMethod;
    private static FieldInfo? mrRotationOffsetQuatField;

    /// <summary>
    /// The betterVrm* members are resolved by the same scan from the VRM provider's assembly and
    /// are likewise null when it is missing.
    /// </summary>
    private static Type? betterVrmManagerType;
    private static FieldInfo? betterVrmInstancesField;
    private static FieldInfo? betterVrmInstanceObjField;
    private static FieldInfo? betterVrmRenderersField;
    private static MethodInfo? betterVrmAnimateMethod;

    internal static int ActiveSessionCount => ActiveStates.Count;

    /// <summary>
    /// Replaces the entry with the same Owner in place, keeping its position in the list, or else
    /// appends the state. A null state or owner is ignored. The runner state is recomputed in both
    /// cases.
    /// </summary>
    internal static void RegisterOrUpdateSession(ActiveCustomSuitSessionState state)
    {
        if (state == null || state.Owner == null) return;

        for (int i = 0; i < ActiveStates.Count; ++i)
        {
            if (ActiveStates[i].Owner == state.Owner)
            {
                ActiveStates[i] = state;
                RefreshRunnerState();
                return;
            }
        }

        ActiveStates.Add(state);
        RefreshRunnerState();
    }

    /// <summary>
    /// Removes every entry for the owner, walking backwards so RemoveAt does not skip the element
    /// that slides down. The tracker is restored only when the player has no session left from
    /// another owner.
    /// </summary>
    internal static void UnregisterSession(object owner)
    {
        if (owner == null) return;

        PlayerControllerB? affectedPlayer = null;
        for (int i = ActiveStates.Count - 1; i >= 0; --i)
        {
            if (ActiveStates[i].Owner == owner)
            {
                // Only the first matching player found by the backward walk is considered, which
                // is the latest such entry in list order.
                if (affectedPlayer == null) affectedPlayer = ActiveStates[i].Player;
                ActiveStates.RemoveAt(i);
            }
        }

        if (affectedPlayer != null && !HasActiveSessionForPlayer(affectedPlayer))
        {
            if (Trackers.TryGetValue(affectedPlayer, out PlayerCustomModelTracker? tracker) && tracker != null)
            {
                // A throwing restore is swallowed so the runner state below is still recomputed.
                try { tracker.RestoreOnSessionEnd(); } catch { }
            }
        }

        RefreshRunnerState();
    }

    internal static void RefreshRunnerState()
    {
        // The runner stays active after the last session ends while exit-pose blends are live,
        // because SyncAllActivePlayers keeps posing players during those blends.
        ExternalModelSyncRunner.SetRunning(CustomSuitSettings.EnableCompatibility && (ActiveStates.Count > 0 || ExitPoseBlend.LiveCount > 0));
    }

    /// <summary>
    /// Bind-local positions are restored before the dictionaries are cleared, because no reference
    /// to the rigs remains once Trackers is empty.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (KeyValuePair<PlayerControllerB, PlayerCustomModelTracker> pair in Trackers)
        {
            try
            {
                pair.Value?.RestoreAllBindLocalPositions();
            }
            catch
            {
            }
        }

        ActiveStates.Clear();
        Trackers.Clear();
        DeadTrackerKeys.Clear();
        ExternalModelSyncRunner.SetRunning(false);
    }

    /// <summary>
    /// Every query goes through GetOrUpdateTracker, which may create a tracker and refreshes it at
    /// most once per frame. Any exception reports false.
    /// </summary>
    internal static bool HasActiveCustomModel(PlayerControllerB player)
    {
        if (!CustomSuitSettings.EnableCompatibility || player == null) return false;

        try
        {
            if (player.gameObject == null) return false;
            PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
            return tracker != null && tracker.HasActiveBodyModel;
        }
        catch
        {
            return false;
        }
    }

    internal static bool HasActiveCustomViewModel(PlayerControllerB player)
    {
        if (!CustomSuitSettings.EnableCompatibility || player == null) return false;

        try
        {
            if (player.gameObject == null) return false;
            PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
            return tracker != null && tracker.HasActiveViewModel;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hides the vanilla first-person arms only when the tracker has a custom view model. It does
    /// nothing for other players or when compatibility is off.
    /// </summary>
    internal static void EnforceCustomViewModelHidesVanillaArms(PlayerControllerB player)
    {
        if (!CustomSuitSettings.EnableCompatibility || player == null) return;

        try
        {
            if (player.gameObject == null) return;
            PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
            tracker?.EnforceVanillaArmsHiddenForCustomViewModel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Worked example: with an active view model and a fallback of 31, the result is the layer of
    /// the first view-model renderer not on layer 31, or 4 if there is none. A fallback such as 0
    /// comes back unchanged. Either way the vanilla arms are hidden as a side effect.
    /// </summary>
    internal static int ResolveFirstPersonPropLayer(PlayerControllerB player, int fallbackLayer)
    {
        if (!CustomSuitSettings.EnableCompatibility || player == null)
            return fallbackLayer;

        try
        {
            if (player.gameObject == null) return fallbackLayer;
            PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
            if (tracker == null || !tracker.HasActiveViewModel)
                return fallbackLayer;

            tracker.EnforceVanillaArmsHiddenForCustomViewModel();
            // Only replace the vanilla first-person hidden layer used by the
            // grabbed prop. Other first-person uses of layer 31 remain authoritative.
            if (fallbackLayer != MrapiInvisibleLayer)
                return fallbackLayer;

            return tracker.ResolveViewModelVisibleLayer(MrapiArmsLayer);
        }
        catch
        {
            return fallbackLayer;
        }
    }

    /// <summary>
    /// Copies the vanilla elbow/wrist pose onto the custom first-person viewmodel.
    /// Bind-local positions are restored first so direct transform edits cannot
    /// over-extend the sleeve.
    /// </summary>
    internal static bool SyncCustomViewModelFromVanillaArms(PlayerControllerB player)
    {
        // Returns false for a dead player or when there is no custom view model. A null session
        // state is allowed and turns the first-person weight to zero.
        if (!CustomSuitSettings.EnableCompatibility || player == null) return false;

        try
        {
            if (player.gameObject == null || player.isPlayerDead) return false;
            PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
            if (tracker == null || !tracker.HasActiveViewModel) return false;

            ActiveCustomSuitSessionState? state = FindActiveSessionForPlayer(player);
            tracker.SyncViewModelFromVanillaArmsNow(state);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Vanilla poses are imported first, and only then do session adaptations overwrite arms,
    /// fingers and props. Running them in the other order would lose the adaptations.
    /// </summary>
    internal static bool TrySyncExternalAvatar(PlayerControllerB player)
    {
        if (!CustomSuitSettings.EnableCompatibility || player == null) return false;

        try
        {
            if (player.gameObject == null || player.isPlayerDead) return false;
            PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
            if (tracker == null || !tracker.HasActiveBodyModel && !tracker.HasActiveViewModel) return false;

            tracker.SyncFromVanillaSkeleton();
            ActiveCustomSuitSessionState? state = FindActiveSessionForPlayer(player);
            if (state != null)
                tracker.ApplySessionAdaptations(state);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A remote player resolves to Remote and returns true without needing a custom body. The local
    /// player needs an active body model, and its first- or third-person answer comes from the
    /// tracker. On false, viewer is LocalFirstPerson.
    /// </summary>
    internal static bool TryResolveViewer(PlayerControllerB player, out InteractionAnimationViewer viewer)
    {
        viewer = InteractionAnimationViewer.LocalFirstPerson;
        if (!CustomSuitSettings.EnableCompatibility || player == null)
            return false;

        if (!IsLocalPlayer(player))
        {
            viewer = InteractionAnimationViewer.Remote;
            return true;
        }

        PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
        if (tracker == null || !tracker.HasActiveBodyModel)
            return false;

        viewer = tracker.IsLocalThirdPerson()
            ? InteractionAnimationViewer.LocalThirdPerson
            : InteractionAnimationViewer.LocalFirstPerson;
        return true;
    }

    /// <summary>
    /// Renderer.isVisible is true when any camera renders the renderer, so this answers for all
    /// cameras, not for one in particular.
    /// </summary>
    internal static bool IsAnyCustomBodyRendererVisible(PlayerControllerB player)
    {
        if (!CustomSuitSettings.EnableCompatibility || player == null)
            return false;

        PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
        return tracker != null && tracker.HasActiveBodyModel && tracker.IsAnyBodyRendererVisible();
    }

    /// <summary>
    /// Returns true whenever an active body exists, even if nothing is drawn; rendered carries the
    /// answer. activeLayer is the layer of the first renderer that passes the check, and 0
    /// otherwise.
    /// </summary>
    internal static bool TryEvaluateBodyRenderedForCamera(
        PlayerControllerB player,
        Camera camera,
        out bool rendered,
        out int activeLayer)
    {
        rendered = false;
        activeLayer = 0;

        if (!CustomSuitSettings.EnableCompatibility || player == null || camera == null)
            return false;

        PlayerCustomModelTracker? tracker = GetOrUpdateTracker(player);
        if (tracker == null || !tracker.HasActiveBodyModel)
            return false;

        rendered = tracker.IsRenderedByCamera(camera, out activeLayer);
        return true;
    }

    /// <summary>
    /// Prunes destroyed players first, then poses each registered, living player. A per-player try
    /// keeps one failing player from stopping the rest.
    /// </summary>
    internal static void SyncAllActivePlayers()
    {
        if (!CustomSuitSettings.EnableCompatibility) return;

        PruneDeadTrackers();

        for (int i = 0; i < ActiveStates.Count; ++i)
        {
            ActiveCustomSuitSessionState? state = ActiveStates[i];
            if (state?.Player == null || state.Player.isPlayerDead)
                continue;

            try
            {
                PlayerCustomModelTracker? tracker = GetOrUpdateTracker(state.Player);
                if (tracker == null || !tracker.HasActiveBodyModel && !tracker.HasActiveViewModel)
                    continue;

                tracker.SyncFromVanillaSkeleton();
                tracker.ApplySessionAdaptations(state);
            }
            catch
            {
            }
        }

        // Keep an external third-person avatar posed while its cosmetic exit pose
        // blends back to native vanilla. Without this, the component can remain on
        // the last forced interaction pose until the blend expires.
        if (ExitPoseBlend.LiveCount > 0 && StartOfRound.Instance?.allPlayerScripts != null)
        {
            // Only controlled players without a session are handled here. Players that have a
            // session were already posed by the loop above.
            foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
            {
                if (candidate == null || !candidate.isPlayerControlled) continue;
                if (HasActiveSessionForPlayer(candidate)) continue;

                try
                {
                    PlayerCustomModelTracker? tracker = GetOrUpdateTracker(candidate);
                    if (tracker == null) continue;
                    if (!tracker.HasActiveBodyModel && !tracker.HasActiveViewModel)
                    {
                        continue;
                    }

                    tracker.SyncFromVanillaSkeleton();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Uses Trackers directly, without Refresh or reflection work, so it only affects players whose
    /// tracker an earlier call created. It writes finger bones and nothing else.
    /// </summary>
    internal static void SyncBeforeRenderFingers()
    {
        if (!CustomSuitSettings.EnableCompatibility || ActiveStates.Count == 0)
            return;

        for (int i = 0; i < ActiveStates.Count; ++i)
        {
            ActiveCustomSuitSessionState? state = ActiveStates[i];
            if (state?.Player == null || state.Player.isPlayerDead)
                continue;

            try
            {
                if (!Trackers.TryGetValue(state.Player, out PlayerCustomModelTracker? tracker) || tracker == null)
                    continue;
                tracker.SyncFingersOnly(state);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Searches from the end, so the most recently added session for the player wins.
    /// </summary>
    private static ActiveCustomSuitSessionState? FindActiveSessionForPlayer(PlayerControllerB player)
    {
        for (int i = ActiveStates.Count - 1; i >= 0; --i)
        {
            if (ActiveStates[i]?.Player == player)
                return ActiveStates[i];
        }

        return null;
    }

    private static bool HasActiveSessionForPlayer(PlayerControllerB player)
    {
        return FindActiveSessionForPlayer(player) != null;
    }

    /// <summary>
    /// Unity's overloaded == treats a destroyed player as null. Such entries are collected first
    /// and then removed, which avoids changing the dictionary while enumerating it.
    /// </summary>
    private static void PruneDeadTrackers()
    {
        if (Trackers.Count == 0) return;

        DeadTrackerKeys.Clear();
        foreach (KeyValuePair<PlayerControllerB, PlayerCustomModelTracker> pair in Trackers)
        {
            if (pair.Key == null)
                DeadTrackerKeys.Add(pair.Key);
        }

        for (int i = 0; i < DeadTrackerKeys.Count; ++i)
            Trackers.Remove(DeadTrackerKeys[i]);
        DeadTrackerKeys.Clear();
    }

    /// <summary>
    /// Resolves reflection lazily on first use. Refresh runs on every call but does its work only
    /// once per frame.
    /// </summary>
    private static PlayerCustomModelTracker? GetOrUpdateTracker(PlayerControllerB player)
    {
        if (player == null) return null;
        EnsureReflectionResolved();

        if (!Trackers.TryGetValue(player, out PlayerCustomModelTracker? tracker))
        {
            tracker = new PlayerCustomModelTracker(player);
            Trackers[player] = tracker;
        }

        tracker.Refresh();
        return tracker;
    }

    /// <summary>
    /// Matches assembly names by case-insensitive substring. Types are fetched by full name with
    /// throwOnError false, so anything missing just stays null.
    /// </summary>
    private static void EnsureReflectionResolved()
    {
        if (reflectionResolved) return;
        reflectionResolved = true;

        try
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; ++i)
            {
                Assembly asm = assemblies[i];
                string name = asm.GetName().Name ?? string.Empty;

                if (mrBodyReplacementBaseType == null && name.IndexOf("ModelReplacementAPI", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    mrBodyReplacementBaseType = asm.GetType("ModelReplacement.BodyReplacementBase", false);
                    mrViewStateManagerType = asm.GetType("ModelReplacement.ViewStateManager", false);
                    // Two candidate full names are tried for the rotation-offset type; the first
                    // one found is used.
                    mrRotationOffsetType = asm.GetType("ModelReplacement.AvatarBodyUpdater.RotationOffset", false)
                        ?? asm.GetType("ModelReplacement.Scripts.RotationOffset", false);

                    if (mrBodyReplacementBaseType != null)
                    {
                        mrReplacementModelField = mrBodyReplacementBaseType.GetField("replacementModel", AllInstanceFlags);
                        mrReplacementShadowField = mrBodyReplacementBaseType.GetField("replacementModelShadow", AllInstanceFlags);
                        mrReplacementViewModelField = mrBodyReplacementBaseType.GetField("replacementViewModel", AllInstanceFlags);
                        mrIsActiveField = mrBodyReplacementBaseType.GetField("IsActive", AllInstanceFlags);

                        mrAvatarProp = mrBodyReplacementBaseType.GetProperty("avatar", AllInstanceFlags);
                        mrShadowAvatarProp = mrBodyReplacementBaseType.GetProperty("shadowAvatar", AllInstanceFlags);
                        mrViewModelAvatarProp = mrBodyReplacementBaseType.GetProperty("viewModelAvatar", AllInstanceFlags);
                        mrCosmeticManagerField = mrBodyReplacementBaseType.GetField("cosmeticManager", AllInstanceFlags);

                        Type? updaterType = asm.GetType("ModelReplacement.AvatarBodyUpdater.AvatarUpdater", false);
                        // Type.EmptyTypes limits the lookup to parameterless overloads, which
                        // matches the later Invoke calls with null arguments.
                        mrAvatarUpdateMethod = updaterType?.GetMethod("Update", AllInstanceFlags, null, Type.EmptyTypes, null);

                        Type? bprUpdaterType = asm.GetType("ModelReplacement.Scripts.Player.ViewModelUpdater", false);
                        mrViewModelUpdateMethod = bprUpdaterType?.GetMethod("Update", AllInstanceFlags, null, Type.EmptyTypes, null);
                        // Both view-model methods are resolved. Callers prefer UpdateViewModel and
                        // fall back to Update.
                        mrViewModelUpdateDirectMethod = bprUpdaterType?.GetMethod("UpdateViewModel", AllInstanceFlags, null, Type.EmptyTypes, null);

                        Type? cosmeticManagerType = asm.GetType("ModelReplacement.Monobehaviors.MoreCompanyCosmeticManager", false);
                        mrCosmeticUpdateMethod = cosmeticManagerType?.GetMethod("UpdateModelReplacement", AllInstanceFlags, null, Type.EmptyTypes, null);
                    }

                    if (mrViewStateManagerType != null)
                    {
                        mrGetViewStateMethod = mrViewStateManagerType.GetMethod("GetViewState", AllInstanceFlags, null, Type.EmptyTypes, null);
                    }

                    if (mrRotationOffsetType != null)
                    {
                        mrRotationOffsetQuatField = mrRotationOffsetType.GetField("offset", AllInstanceFlags);
                    }
                }

                // B.L.VRM (BetterLethalVRM)
                if (betterVrmManagerType == null && name.IndexOf("BetterLethalVRM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The VRM manager and instance types are looked up on their own, so either can
                    // resolve without the other.
                    betterVrmManagerType = asm.GetType("OomJan.BetterLethalVRM.BetterLethalVRMManager", false);
                    Type? instanceType = asm.GetType("OomJan.BetterLethalVRM.BetterLethalVRMInstance", false);

                    if (betterVrmManagerType != null)
                    {
                        betterVrmInstancesField = betterVrmManagerType.GetField("Instances", AllInstanceFlags);
                        betterVrmAnimateMethod = betterVrmManagerType.GetMethod("AnimateBonePairs", AllInstanceFlags, null, Type.EmptyTypes, null);
                    }

                    if (instanceType != null)
                    {
                        betterVrmInstanceObjField = instanceType.GetField("Vrm10Instance", AllInstanceFlags);
                        betterVrmRenderersField = instanceType.GetField("Renderers", AllInstanceFlags);
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static bool IsLocalPlayer(PlayerControllerB player)
    {
        try
        {
            // Prefers the network manager's local controller and falls back to the round's. The
            // comparison is by reference.
            PlayerControllerB? localPlayer = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
            return ReferenceEquals(player, localPlayer);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Snapshot of one replacement model root: its renderers, humanoid bones keyed by vanilla name
    /// and by humanoid bone, rest data for distal fingers, and wrist binds. BaseRot is the rotation
    /// offset read from the bone's offset component, or identity, and callers append it on the
    /// right: target = source.rotation * BaseRot. A cache is built once per root and replaced when
    /// the root changes.
    /// </summary>
    private sealed class CustomAvatarRigCache
    {
        internal readonly GameObject? Root;
        internal readonly Animator? Animator;
        internal readonly Renderer[] Renderers;
        /// <summary>
        /// Each entry keeps the bone, its rotation offset and its local position at construction
        /// time, which restore methods write back.
        /// </summary>
        internal readonly Dictionary<string, (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos)> BonesByLcName = new(StringComparer.Ordinal);
        internal readonly Dictionary<HumanBodyBones, (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos)> BonesByHuman = new();
        /// <summary>
        /// Each entry keeps an intermediate finger bone, its direct-child distal bone, and the
        /// distal bone's rest local rotation and position, plus the hand side.
        /// </summary>
        internal readonly List<(Transform InterBone, Transform DistalBone, Quaternion BaseRot, Vector3 BaseLocalPos, bool IsLeft)> DistalFingerLinks = new();
        /// <summary>
        /// Worked examples: a head-to-left-foot height of 1.4 gives 1.4 / 1.75 = 0.8. A height of
        /// 0.1 is not above 0.15, so the ratio stays 1. A height of 5 is clamped to 2.5.
        /// </summary>
        internal readonly float HeightScaleRatio;

        // Precomputed one-time arm bind axes. Stored in actual unscaled HumanBodyBones direction space.
        private readonly bool hasLeftWristBind;
        private readonly Vector3 leftLocalLowerToHandAxis;
        private readonly Quaternion leftHandInLowerBindRot;

        private readonly bool hasRightWristBind;
        private readonly Vector3 rightLocalLowerToHandAxis;
        private readonly Quaternion rightHandInLowerBindRot;

        /// <summary>
        /// The first-person arguments are passed only for view-model rigs; they enable shoulder
        /// calibration against the vanilla arms.
        /// </summary>
        internal CustomAvatarRigCache(GameObject? root, Transform? firstPersonSpine003 = null, Dictionary<string, Transform>? firstPersonArmsBones = null)
        {
            Root = root;
            Animator = root != null ? root.GetComponentInChildren<Animator>(true) : null;
            Renderers = root != null ? root.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
            HeightScaleRatio = 1f;

            // Skinned meshes recompute their bounds every frame, so a rig posed far from its
            // original bounds is not culled.
            for (int i = 0; i < Renderers.Length; ++i)
            {
                if (Renderers[i] is SkinnedMeshRenderer smr)
                    smr.updateWhenOffscreen = true;
            }

            // A non-humanoid root keeps empty bone maps. Root is still set, so the tracker reports
            // the model as active, but the bone writes find nothing.
            if (Animator == null || !Animator.isHuman)
                return;

            // When an upper chest exists, spine.002 maps to Chest and spine.003 to UpperChest.
            // When it does not, spine.002 is skipped and spine.003 takes Chest, so
            // BonesByHuman[UpperChest] then holds the chest bone.
            bool hasUpperChest = Animator.GetBoneTransform(HumanBodyBones.UpperChest) != null;

            for (int i = 0; i < BodyBoneMap.Length; ++i)
            {
                string lcName = BodyBoneMap[i].LcName;
                HumanBodyBones humanBone = BodyBoneMap[i].HumanBone;

                Transform? bone = null;
                if (lcName == "spine.002")
                    bone = hasUpperChest ? Animator.GetBoneTransform(HumanBodyBones.Chest) : null;
                else if (lcName == "spine.003")
                    bone = hasUpperChest ? Animator.GetBoneTransform(HumanBodyBones.UpperChest) : Animator.GetBoneTransform(HumanBodyBones.Chest);
                else
                {
                    bone = Animator.GetBoneTransform(humanBone);
                    // Rigs without a head bone map spine.004 to the neck.
                    if (bone == null && lcName == "spine.004")
                        bone = Animator.GetBoneTransform(HumanBodyBones.Neck);
                }

                if (bone == null)
                    continue;

                Quaternion baseRot = ReadRotationOffset(bone);
                Vector3 basePos = bone.localPosition;

                BonesByLcName[lcName] = (bone, baseRot, basePos);
                // The first bone stored for a humanoid bone is kept. CalibrateFirstPersonShoulder
                // later overwrites the shoulders on purpose.
                if (!BonesByHuman.ContainsKey(humanBone))
                    BonesByHuman[humanBone] = (bone, baseRot, basePos);
            }

            // Only index to little fingers are linked; thumbs are already covered through their
            // mapped distal bones.
            RegisterDistalFingerLink(Animator, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal, true);
            RegisterDistalFingerLink(Animator, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal, true);
            RegisterDistalFingerLink(Animator, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal, true);
            RegisterDistalFingerLink(Animator, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal, true);
            RegisterDistalFingerLink(Animator, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal, false);
            RegisterDistalFingerLink(Animator, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal, false);
            RegisterDistalFingerLink(Animator, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal, false);
            RegisterDistalFingerLink(Animator, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal, false);

            Transform? humanHead = Animator.GetBoneTransform(HumanBodyBones.Head);
            Transform? humanLeftFoot = Animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            if (humanHead != null && humanLeftFoot != null)
            {
                float humanBodyLen = Mathf.Abs(humanHead.position.y - humanLeftFoot.position.y);
                if (humanBodyLen > 0.15f)
                {
                    HeightScaleRatio = Mathf.Clamp(humanBodyLen / 1.75f, 0.35f, 2.5f);
                }
            }

            // Pre-cache one-time wrist bind configurations
            hasLeftWristBind = TryCaptureWristTwistBind("arm.L_lower", "hand.L", out leftLocalLowerToHandAxis, out leftHandInLowerBindRot);
            hasRightWristBind = TryCaptureWristTwistBind("arm.R_lower", "hand.R", out rightLocalLowerToHandAxis, out rightHandInLowerBindRot);

            // Calibration runs once, here, so it uses the pose the vanilla arms have at the moment
            // the view-model cache is built.
            if (firstPersonSpine003 != null && firstPersonArmsBones != null)
            {
                CalibrateFirstPersonShoulder("shoulder.L", HumanBodyBones.LeftShoulder, firstPersonSpine003, firstPersonArmsBones);
                CalibrateFirstPersonShoulder("shoulder.R", HumanBodyBones.RightShoulder, firstPersonSpine003, firstPersonArmsBones);
            }
        }

        /// <summary>
        /// Returns the precomputed bind for one side. When the capture failed, it returns false
        /// with a zero axis and an identity rotation.
        /// </summary>
        internal bool TryGetWristTwistBind(bool isLeft, out Vector3 localLowerToHandAxis, out Quaternion handInLowerBindRot)
        {
            if (isLeft)
            {
                localLowerToHandAxis = leftLocalLowerToHandAxis;
                handInLowerBindRot = leftHandInLowerBindRot;
                return hasLeftWristBind;
            }

            localLowerToHandAxis = rightLocalLowerToHandAxis;
            handInLowerBindRot = rightHandInLowerBindRot;
            return hasRightWristBind;
        }

        /// <summary>
        /// Uses the hand's rest local position, which is in the space of its parent, as the
        /// forearm-to-hand axis. A hand at its parent's origin gives no axis and returns false. The
        /// rotation comes from mesh bindposes when possible, otherwise from the two rotation
        /// offsets.
        /// </summary>
        private bool TryCaptureWristTwistBind(string lowerKey, string handKey, out Vector3 localLowerToHandAxis, out Quaternion handInLowerBindRot)
        {
            localLowerToHandAxis = Vector3.zero;
            handInLowerBindRot = Quaternion.identity;

            if (!BonesByLcName.TryGetValue(lowerKey, out var lowerInfo) || lowerInfo.Bone == null ||
                !BonesByLcName.TryGetValue(handKey, out var handInfo) || handInfo.Bone == null)
            {
                return false;
            }

            // Capture one-time geometric bind axis: vector from lower bone origin to hand bone rest origin
            localLowerToHandAxis = handInfo.BaseLocalPos;
            if (localLowerToHandAxis.sqrMagnitude <= 1e-8f)
                return false;

            localLowerToHandAxis = localLowerToHandAxis.normalized;

            // Robustly decompose static rest rotation from mesh bindposes
            if (!TryExtractRelativeBindRotationFromMesh(lowerInfo.Bone, handInfo.Bone, out handInLowerBindRot))
            {
                // Fallback to standard math composition
                handInLowerBindRot = Quaternion.Inverse(lowerInfo.BaseRot) * handInfo.BaseRot;
            }

            return true;
        }

        /// <summary>
        /// Computes a new rotation offset for one shoulder so the view-model shoulder lines up with
        /// the vanilla arms' shoulder relative to spine.003. It stops quietly if either rig lacks
        /// spine.003 or the shoulder.
        /// </summary>
        private void CalibrateFirstPersonShoulder(string shoulderKey, HumanBodyBones humanShoulder, Transform firstPersonSpine003, Dictionary<string, Transform> firstPersonArmsBones)
        {
            if (!BonesByLcName.TryGetValue("spine.003", out var spine003Info) || spine003Info.Bone == null)
                return;

            if (!BonesByLcName.TryGetValue(shoulderKey, out var shoulderInfo) || shoulderInfo.Bone == null)
                return;

            if (!firstPersonArmsBones.TryGetValue(shoulderKey, out Transform? fpShoulder) || fpShoulder == null)
                return;

            // Decompose geometric shoulder relative bind from mesh vertex bone map
            if (!TryExtractRelativeBindRotationFromMesh(spine003Info.Bone, shoulderInfo.Bone, out Quaternion triRelShoulderBindRot))
            {
                triRelShoulderBindRot = Quaternion.Inverse(spine003Info.BaseRot) * shoulderInfo.BaseRot;
            }

            // Combines live world rotations of the vanilla arms rig with this rig's offsets and
            // its relative bind rotation.
            Quaternion solvedOffsetBind = CustomSuitKinematicsMath.CalibrateFirstPersonShoulderOffset(
                firstPersonSpine003.rotation,
                spine003Info.BaseRot,
                fpShoulder.rotation,
                shoulderInfo.BaseRot,
                triRelShoulderBindRot);

            // Both maps get the calibrated offset, so lookups by name and by humanoid bone stay
            // consistent.
            BonesByLcName[shoulderKey] = (shoulderInfo.Bone, solvedOffsetBind, shoulderInfo.BaseLocalPos);
            BonesByHuman[humanShoulder] = (shoulderInfo.Bone, solvedOffsetBind, shoulderInfo.BaseLocalPos);
        }

        /// <summary>
        /// Bindpose matrices map world space to each bone's bind space. parentBind *
        /// inverse(childBind) is therefore the child's bind transform in parent space. Its third
        /// and second columns are the child's forward and up axes, which LookRotation rebuilds into
        /// a rotation with scale removed by normalizing. The first renderer that skins both bones
        /// and gives usable axes wins.
        /// </summary>
        private bool TryExtractRelativeBindRotationFromMesh(Transform parentBone, Transform childBone, out Quaternion childInParentBindRot)
        {
            childInParentBindRot = Quaternion.identity;

            if (Renderers == null || parentBone == null || childBone == null)
                return false;

            for (int r = 0; r < Renderers.Length; ++r)
            {
                if (!(Renderers[r] is SkinnedMeshRenderer smr) || smr == null) continue;

                Mesh mesh = smr.sharedMesh;
                Transform[] bones = smr.bones;
                if (mesh == null || bones == null || bones.Length == 0) continue;

                int parentBoneIndex = -1;
                int childBoneIndex = -1;
                for (int i = 0; i < bones.Length; ++i)
                {
                    if (parentBoneIndex < 0 && bones[i] == parentBone) parentBoneIndex = i;
                    if (childBoneIndex < 0 && bones[i] == childBone) childBoneIndex = i;
                    // Stops scanning once both indices are found, keeping the first occurrence of
                    // each.
                    if (parentBoneIndex >= 0 && childBoneIndex >= 0) break;
                }

                if (parentBoneIndex >= 0 && childBoneIndex >= 0)
                {
                    Matrix4x4[] bindposes = mesh.bindposes;
                    if (bindposes != null && parentBoneIndex < bindposes.Length && childBoneIndex < bindposes.Length)
                    {
                        Matrix4x4 stripRelBind = bindposes[parentBoneIndex] * bindposes[childBoneIndex].inverse;

                        Vector3 localChildAxis = new Vector3(stripRelBind.m02, stripRelBind.m12, stripRelBind.m22);
                        Vector3 localChildUp = new Vector3(stripRelBind.m01, stripRelBind.m11, stripRelBind.m21);

                        // Degenerate columns skip this renderer, and the search continues with the
                        // next.
                        if (localChildAxis.sqrMagnitude > 1e-8f && localChildUp.sqrMagnitude > 1e-8f)
                        {
                            childInParentBindRot = Quaternion.LookRotation(
                                localChildAxis.normalized,
                                localChildUp.normalized);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Restores the full arm chain and every distal finger.
        /// </summary>
        internal void RestoreArmChainBindLocalPositions()
        {
            RestoreNamedBindLocalPositions(ArmChainBoneNames);
            RestoreDistalFingerBindLocalPositions();
        }

        /// <summary>
        /// Restores below the upper arms and every distal finger, leaving shoulder and upper-arm
        /// positions as set elsewhere.
        /// </summary>
        internal void RestoreSubUpperArmBindLocalPositions()
        {
            RestoreNamedBindLocalPositions(SubUpperArmChainBoneNames);
            RestoreDistalFingerBindLocalPositions();
        }

        private void RestoreNamedBindLocalPositions(string[] lcNames)
        {
            // A destroyed root compares equal to null in Unity, so nothing is written to its
            // bones.
            if (Root == null || BonesByLcName.Count == 0) return;
            for (int i = 0; i < lcNames.Length; ++i)
            {
                if (!BonesByLcName.TryGetValue(lcNames[i], out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) entry))
                    continue;
                if (entry.Bone == null) continue;
                entry.Bone.localPosition = entry.BaseLocalPos;
            }
        }

        private void RestoreDistalFingerBindLocalPositions()
        {
            for (int i = 0; i < DistalFingerLinks.Count; ++i)
            {
                var link = DistalFingerLinks[i];
                if (link.DistalBone != null)
                    link.DistalBone.localPosition = link.BaseLocalPos;
            }
        }

        /// <summary>
        /// A link is kept only when the distal bone is a direct child of the intermediate, because
        /// its localRotation is later derived from the intermediate's local rotation.
        /// </summary>
        private void RegisterDistalFingerLink(Animator animator, HumanBodyBones interHuman, HumanBodyBones distalHuman, bool isLeft)
        {
            Transform? interBone = animator.GetBoneTransform(interHuman);
            Transform? distalBone = animator.GetBoneTransform(distalHuman);
            if (interBone == null || distalBone == null) return;
            if (distalBone.parent != interBone) return;

            DistalFingerLinks.Add((interBone, distalBone, distalBone.localRotation, distalBone.localPosition, isLeft));
        }

        /// <summary>
        /// Returns the quaternion stored on the bone's rotation-offset component. Identity is used
        /// when the type, field or component is missing, or when reading it throws.
        /// </summary>
        private static Quaternion ReadRotationOffset(Transform bone)
        {
            if (bone == null || mrRotationOffsetType == null || mrRotationOffsetQuatField == null)
                return Quaternion.identity;

            try
            {
                Component? rotOffComp = bone.GetComponent(mrRotationOffsetType);
                if (rotOffComp != null)
                {
                    object? val = mrRotationOffsetQuatField.GetValue(rotOffComp);
                    if (val is Quaternion q)
                        return q;
                }
            }
            catch
            {
            }
            return Quaternion.identity;
        }
    }

    /// <summary>
    /// One per player. It keeps name lookups for the vanilla body, the vanilla arms and an optional
    /// dedicated arms source, plus rig caches for the replacement body, shadow and view model.
    /// Refresh rebuilds caches when their roots change, and the sync methods write the custom bones
    /// from those lookups.
    /// </summary>
    private sealed class PlayerCustomModelTracker
    {
        private readonly PlayerControllerB player;
        /// <summary>
        /// The vanilla arms metarig branch is excluded when filling this map, so its same-named
        /// bones do not shadow the body's.
        /// </summary>
        private readonly Dictionary<string, Transform> vanillaBodyBones = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys are normalized through NormalizeArmBoneAlias, so upper_arm, arm and forearm
        /// spellings all land on the arm.*_upper and arm.*_lower keys.
        /// </summary>
        private readonly Dictionary<string, Transform> vanillaArmsBones = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled from a session's CustomArmsSourceRoot and rebuilt only when a different root is
        /// passed.
        /// </summary>
        private readonly Dictionary<string, Transform> dedicatedArmsBones = new(StringComparer.Ordinal);

        private Transform? cachedBodyRoot;
        private Transform? cachedArmsRoot;
        private Transform? bodySpine003;
        /// <summary>
        /// Passed to the view-model cache for shoulder calibration.
        /// </summary>
        private Transform? armsSpine003;

        private Component? mrBodyComponent;
        private Component? mrViewStateComponent;

        /// <summary>
        /// Found once through a scene search and then reused.
        /// </summary>
        private Component? betterVrmManager;
        private object? betterVrmEntry;

        private CustomAvatarRigCache? bodyRig;
        private CustomAvatarRigCache? shadowRig;
        private CustomAvatarRigCache? viewModelRig;
        private Transform? cachedDedicatedRoot;

        /// <summary>
        /// Frame of the last Refresh. The initial -1 ensures the first call always refreshes.
        /// </summary>
        private int lastRefreshFrame = -1;

        internal PlayerCustomModelTracker(PlayerControllerB player)
        {
            this.player = player;
        }

        /// <summary>
        /// Unity's null check on Root makes a destroyed model count as inactive before the next
        /// Refresh drops it.
        /// </summary>
        internal bool HasActiveBodyModel =>
            bodyRig != null && bodyRig.Root != null;

        internal bool HasActiveViewModel =>
            viewModelRig != null && viewModelRig.Root != null;

        /// <summary>
        /// Acts only for the local player, with a provider component and an active view model. The
        /// layer is written only when it differs.
        /// </summary>
        internal void EnforceVanillaArmsHiddenForCustomViewModel()
        {
            if (!HasActiveViewModel || mrBodyComponent == null || !IsLocalPlayer(player))
                return;

            try
            {
                SkinnedMeshRenderer? vanillaArms = player.thisPlayerModelArms;
                if (vanillaArms != null && vanillaArms.gameObject.layer != MrapiInvisibleLayer)
                    vanillaArms.gameObject.layer = MrapiInvisibleLayer;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the layer of the first view-model renderer not on the invisible layer, in the
        /// order GetComponentsInChildren returned them, and defaultLayer otherwise.
        /// </summary>
        internal int ResolveViewModelVisibleLayer(int defaultLayer)
        {
            Renderer[]? rigRenderers = viewModelRig?.Renderers;
            if (rigRenderers != null)
            {
                for (int i = 0; i < rigRenderers.Length; ++i)
                {
                    Renderer? renderer = rigRenderers[i];
                    if (renderer == null) continue;

                    int layer = renderer.gameObject.layer;
                    if (layer != MrapiInvisibleLayer)
                        return layer;
                }
            }

            return defaultLayer;
        }

        /// <summary>
        /// Resets bind-local positions on all three rigs; absent rigs are skipped.
        /// </summary>
        internal void RestoreAllBindLocalPositions()
        {
            bodyRig?.RestoreArmChainBindLocalPositions();
            shadowRig?.RestoreArmChainBindLocalPositions();
            viewModelRig?.RestoreArmChainBindLocalPositions();
        }

        /// <summary>
        /// Ends an interaction session: restore arm bones then immediately re-sync the
        /// external avatar from the vanilla skeleton so it returns to the game's own
        /// posture without waiting for the next LateUpdate.
        /// </summary>
        internal void RestoreOnSessionEnd()
        {
            // Positions are restored even for a dead player; only the re-sync is skipped for one.
            RestoreAllBindLocalPositions();

            if (player == null || player.isPlayerDead)
                return;

            SyncFromVanillaSkeleton();
        }

        /// <summary>
        /// Order: hide the vanilla arms, restore bind positions, let the provider's view-model
        /// updater run, then overwrite it from the source arms, then stabilize or restore. Only the
        /// local player with an active view model is handled.
        /// </summary>
        internal void SyncViewModelFromVanillaArmsNow(ActiveCustomSuitSessionState? state)
        {
            if (!HasActiveViewModel || !IsLocalPlayer(player))
                return;

            EnforceVanillaArmsHiddenForCustomViewModel();
            viewModelRig!.RestoreArmChainBindLocalPositions();

            if (mrBodyComponent != null)
            {
                try
                {
                    object? vmProxy = mrViewModelAvatarProp?.GetValue(mrBodyComponent);
                    if (vmProxy != null)
                    {
                        MethodInfo? method = mrViewModelUpdateDirectMethod ?? mrViewModelUpdateMethod;
                        method?.Invoke(vmProxy, null);
                    }
                }
                catch
                {
                }
            }

            Transform? dedicatedSourceRoot = state?.CustomArmsSourceRoot;
            Dictionary<string, Transform> sourceArmMap = ResolveActiveArmsBoneMap(dedicatedSourceRoot);
            // With no source bones, sub-upper-arm positions are reset and the provider's pose is
            // left as is.
            if (sourceArmMap.Count == 0)
            {
                viewModelRig.RestoreSubUpperArmBindLocalPositions();
                return;
            }

            // A dedicated source drives the whole arm chain. With only the vanilla arms, just the
            // fingers are copied and the provider's arm pose stays.
            if (dedicatedSourceRoot != null)
            {
                CopyArmRotationsToViewModel(viewModelRig, sourceArmMap);
            }
            else
            {
                CopyHandFingerRotations(viewModelRig, sourceArmMap, true);
                CopyHandFingerRotations(viewModelRig, sourceArmMap, false);
            }

            float fpWeight = state != null ? Mathf.Clamp01(state.FirstPersonArmsWeight) : 0f;
            if (CustomSuitKinematicsMath.ShouldStabilizeFirstPersonArms(CustomSuitSettings.StabilizeFirstPersonArms, fpWeight)
                && player.gameplayCamera != null)
            {
                // When a primary prop exists, the hand is held at the vanilla hand position during
                // stabilization.
                bool hasPrimaryProp = state?.PrimaryProp != null;
                StabilizeFirstPersonViewModelArm(
                    viewModelRig,
                    sourceArmMap,
                    player.gameplayCamera.transform,
                    true,
                    fpWeight,
                    lockHandToVanilla: hasPrimaryProp);
                StabilizeFirstPersonViewModelArm(
                    viewModelRig,
                    sourceArmMap,
                    player.gameplayCamera.transform,
                    false,
                    fpWeight,
                    lockHandToVanilla: hasPrimaryProp);
            }
            else if (mrBodyComponent == null)
            {
                viewModelRig.RestoreArmChainBindLocalPositions();
            }
            else
            {
                viewModelRig.RestoreSubUpperArmBindLocalPositions();
            }
        }

        /// <summary>
        /// Repeated calls in the same frame return at once. The vanilla lookup runs first because
        /// building a view-model cache reads armsSpine003 and vanillaArmsBones. The VRM provider is
        /// consulted only when no body model came from the replacement-model provider.
        /// </summary>
        internal void Refresh()
        {
            int frame = Time.frameCount;
            if (frame == lastRefreshFrame) return;
            lastRefreshFrame = frame;

            RefreshVanillaBoneLookup();
            RefreshModelReplacementApi();

            if (!HasActiveBodyModel)
            {
                RefreshBetterLethalVrm();
            }
        }

        /// <summary>
        /// Asks the provider's view state first, where 1 means third person. Otherwise it reports
        /// third person when any enabled, active body renderer that is not shadows-only sits on a
        /// layer in the gameplay camera's culling mask; for example, layer 3 tests mask bit 8.
        /// </summary>
        internal bool IsLocalThirdPerson()
        {
            if (mrViewStateComponent != null && mrGetViewStateMethod != null)
            {
                try
                {
                    object? viewState = mrGetViewStateMethod.Invoke(mrViewStateComponent, null);
                    if (viewState != null && Convert.ToInt32(viewState) == 1) // 1 = THIRD_PERSON
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            if (bodyRig?.Renderers != null && player.gameplayCamera != null)
            {
                int cullingMask = player.gameplayCamera.cullingMask;
                for (int i = 0; i < bodyRig.Renderers.Length; ++i)
                {
                    Renderer renderer = bodyRig.Renderers[i];
                    if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                    {
                        int layerBit = 1 << renderer.gameObject.layer;
                        if ((cullingMask & layerBit) != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        internal bool IsAnyBodyRendererVisible()
        {
            Renderer[]? renderers = bodyRig?.Renderers;
            if (renderers == null)
                return false;

            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer? renderer = renderers[i];
                if (renderer != null && renderer.enabled && renderer.isVisible)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each renderer's flags and layer go to LocalBodyPropCopy.IsBodyRenderedForCamera. The
        /// first renderer it accepts gives activeLayer.
        /// </summary>
        internal bool IsRenderedByCamera(Camera camera, out int activeLayer)
        {
            activeLayer = 0;
            Renderer[]? renderers = bodyRig?.Renderers;
            if (renderers == null || camera == null)
                return false;

            int cullingMask = camera.cullingMask;
            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer? renderer = renderers[i];
                if (renderer == null)
                    continue;

                GameObject rendererObject = renderer.gameObject;
                int layer = rendererObject.layer;
                if (!LocalBodyPropCopy.IsBodyRenderedForCamera(
                    renderer.enabled,
                    rendererObject.activeInHierarchy,
                    renderer.forceRenderingOff,
                    renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly,
                    cullingMask,
                    layer))
                {
                    continue;
                }

                activeLayer = layer;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Provider path: run the provider's updaters for avatar, shadow, view model and cosmetics,
        /// then overwrite the fingers from the vanilla body and arms. It returns early so the VRM
        /// path never also runs. Otherwise the VRM manager animates its bone pairs and the fingers
        /// are copied the same way.
        /// </summary>
        internal void SyncFromVanillaSkeleton()
        {
            // Ensure the unscaled vanilla skeleton is authoritative before importing
            // poses into external rigs. Even proportional providers (especially
            // MRAPI) can retain bind-local edits between frames, which otherwise
            // become the source of the "only the lower half moves" failure when a
            // third-person animator controls the vanilla body.
            RestoreAllBindLocalPositions();

            if (mrBodyComponent != null)
            {
                try
                {
                    // One try wraps every updater, so an exception stops the later updaters, while
                    // the finger sync after the catch still runs.
                    object? avatarProxy = mrAvatarProp?.GetValue(mrBodyComponent);
                    if (avatarProxy != null)
                    {
                        mrAvatarUpdateMethod?.Invoke(avatarProxy, null);
                    }

                    object? shadowProxy = mrShadowAvatarProp?.GetValue(mrBodyComponent);
                    if (shadowProxy != null)
                    {
                        mrAvatarUpdateMethod?.Invoke(shadowProxy, null);
                    }

                    object? vmProxy = mrViewModelAvatarProp?.GetValue(mrBodyComponent);
                    if (vmProxy != null)
                    {
                        MethodInfo? method = mrViewModelUpdateDirectMethod ?? mrViewModelUpdateMethod;
                        method?.Invoke(vmProxy, null);
                    }

                    EnforceVanillaArmsHiddenForCustomViewModel();

                    object? cosmeticManager = mrCosmeticManagerField?.GetValue(mrBodyComponent);
                    if (cosmeticManager != null)
                    {
                        mrCosmeticUpdateMethod?.Invoke(cosmeticManager, null);
                    }
                }
                catch
                {
                }

                // Apply finger synchronization last inside the MRAPI path so it overwrites
                // whatever the avatar updaters wrote to the finger bones.
                SyncBodyFingersFromVanillaMetarig(bodyRig);
                SyncBodyFingersFromVanillaMetarig(shadowRig);

                // View-model fingers follow the vanilla first-person arms, not the body rig.
                if (HasActiveViewModel && vanillaArmsBones.Count > 0)
                {
                    CopyHandFingerRotations(viewModelRig!, vanillaArmsBones, true);
                    CopyHandFingerRotations(viewModelRig!, vanillaArmsBones, false);
                }

                return;
            }

            // Reached only when there is no provider component. Both rigs may still be null, and
            // the finger sync then returns at once.
            if (betterVrmManager != null && betterVrmAnimateMethod != null)
            {
                try
                {
                    betterVrmAnimateMethod.Invoke(betterVrmManager, null);
                }
                catch
                {
                }
            }

            SyncBodyFingersFromVanillaMetarig(bodyRig);
            SyncBodyFingersFromVanillaMetarig(shadowRig);
        }

        /// <summary>
        /// Three stages: move body arms or fingers, place the third-person prop and bend the off
        /// hand, then drive the first-person view model. Weights are clamped to 0..1 before use.
        /// </summary>
        internal void ApplySessionAdaptations(ActiveCustomSuitSessionState state)
        {
            bool isLocal = IsLocalPlayer(player);
            float fpWeight = Mathf.Clamp01(state.FirstPersonArmsWeight);
            float tpWeight = Mathf.Clamp01(state.FullBodyWeight);

            bool transferredFpArmsToBody = false;
            Quaternion transferredLeftHandRot = Quaternion.identity;
            Quaternion transferredRightHandRot = Quaternion.identity;
            // Worked example: local, first-person weight 0.6, full-body weight 0 moves
            // first-person arms onto the body. A full-body weight of 0.3 instead blends vanilla
            // fingers at 0.3.
            if (isLocal && HasActiveBodyModel && tpWeight <= 0.001f && fpWeight > 0.001f)
            {
                Dictionary<string, Transform> sourceArmMap = ResolveActiveArmsBoneMap(state.CustomArmsSourceRoot);

                if (sourceArmMap.Count > 0)
                {
                    // Hands and fingers get 4 degrees of extra downward pitch, and shoulders and
                    // arms get 18. Both are computed from the current camera and player yaw.
                    Quaternion handAimFrame = ComputeFpToTpFrameRotation(player, 4f);
                    Quaternion shoulderCarryFrame = ComputeFpToTpFrameRotation(player, 18f);

                    TransferArmsPoseToCustomBody(
                        bodyRig!,
                        sourceArmMap,
                        shoulderCarryFrame,
                        handAimFrame,
                        fpWeight,
                        out transferredLeftHandRot,
                        out transferredRightHandRot);

                    // The shadow rig gets the same transfer; its hand rotations are not needed and
                    // are discarded.
                    if (shadowRig != null && shadowRig.Root != null)
                    {
                        TransferArmsPoseToCustomBody(
                            shadowRig,
                            sourceArmMap,
                            shoulderCarryFrame,
                            handAimFrame,
                            fpWeight,
                            out _,
                            out _);
                    }
                    transferredFpArmsToBody = true;
                }
            }
            else
            {
                // Also reached by remote players, and by the local player when the full-body
                // weight is positive.
                if (HasActiveBodyModel && tpWeight > 0.001f)
                {
                    SyncBodyFingersFromVanillaMetarig(bodyRig, tpWeight);
                    SyncBodyFingersFromVanillaMetarig(shadowRig, tpWeight);
                }
            }

            if (CustomSuitSettings.ProportionalThirdPersonProps && HasActiveBodyModel)
            {
                // The local player places its body-copy prop; other players place their primary
                // prop.
                GameObject? tpProp = isLocal ? state.BodyCopyProp : state.PrimaryProp;
                if (tpProp != null && !string.IsNullOrWhiteSpace(state.AttachBonePath))
                {
                    ApplyThirdPersonPropAndOffHandIk(
                        state,
                        tpProp,
                        isLocal,
                        fpWeight,
                        tpWeight,
                        transferredFpArmsToBody,
                        transferredLeftHandRot,
                        transferredRightHandRot);
                }
            }

            // Same shape as SyncViewModelFromVanillaArmsNow but without the provider's updater,
            // and stabilization also requires source bones.
            if (isLocal && HasActiveViewModel)
            {
                EnforceVanillaArmsHiddenForCustomViewModel();
                Dictionary<string, Transform> sourceArmMap = ResolveActiveArmsBoneMap(state.CustomArmsSourceRoot);

                if (state.CustomArmsSourceRoot != null && sourceArmMap.Count > 0)
                {
                    CopyArmRotationsToViewModel(viewModelRig!, sourceArmMap);
                }
                else if (sourceArmMap.Count > 0)
                {
                    CopyHandFingerRotations(viewModelRig!, sourceArmMap, true);
                    CopyHandFingerRotations(viewModelRig!, sourceArmMap, false);
                }

                if (CustomSuitKinematicsMath.ShouldStabilizeFirstPersonArms(CustomSuitSettings.StabilizeFirstPersonArms, fpWeight)
                    && player.gameplayCamera != null && sourceArmMap.Count > 0)
                {
                    bool hasPrimaryProp = state.PrimaryProp != null;
                    StabilizeFirstPersonViewModelArm(
                        viewModelRig!,
                        sourceArmMap,
                        player.gameplayCamera.transform,
                        true,
                        fpWeight,
                        lockHandToVanilla: hasPrimaryProp);
                    StabilizeFirstPersonViewModelArm(
                        viewModelRig!,
                        sourceArmMap,
                        player.gameplayCamera.transform,
                        false,
                        fpWeight,
                        lockHandToVanilla: hasPrimaryProp);
                }
                else if (mrBodyComponent == null)
                {
                    viewModelRig!.RestoreArmChainBindLocalPositions();
                }
                else
                {
                    viewModelRig!.RestoreSubUpperArmBindLocalPositions();
                }
            }
        }

        /// <summary>
        /// Places the third-person prop on the custom attach bone, scaled to the avatar, then bends
        /// the free arm toward it. It stops early when the attach path does not map to a humanoid
        /// bone, the rig lacks that bone, or the session has no vanilla attach bone.
        /// </summary>
        private void ApplyThirdPersonPropAndOffHandIk(
            ActiveCustomSuitSessionState state,
            GameObject tpProp,
            bool isLocal,
            float fpWeight,
            float tpWeight,
            bool transferredFpArmsToBody,
            Quaternion transferredLeftHandRot,
            Quaternion transferredRightHandRot)
        {
            if (!TryMapBoneNameToHumanBone(state.AttachBonePath, out HumanBodyBones attachBone, out bool isLeftAttach, out bool isRightAttach))
                return;

            if (!bodyRig!.BonesByHuman.TryGetValue(attachBone, out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) bodyAttachInfo) || bodyAttachInfo.Bone == null)
                return;

            Transform? vanillaAttachBone = state.VanillaBodyAttachBone;
            if (vanillaAttachBone == null) return;

            // Starts from the vanilla attach rotation. After a transfer, the transferred hand
            // rotation of the attached side is used instead, unless it is exactly identity, which
            // also marks a hand that was not transferred.
            Quaternion activeHandRot = vanillaAttachBone.rotation;
            if (transferredFpArmsToBody)
            {
                if (isRightAttach && transferredRightHandRot != Quaternion.identity)
                {
                    activeHandRot = transferredRightHandRot;
                }
                else if (isLeftAttach && transferredLeftHandRot != Quaternion.identity)
                {
                    activeHandRot = transferredLeftHandRot;
                }
            }

            // Worked example: PropLocalPosition (0, 0.1, 0), vanilla lossy scale (1, 1, 1) and
            // ratio 0.8 give an offset of (0, 0.08, 0). The local scale becomes PropBaseLocalScale
            // * 0.8.
            float heightRatio = CustomSuitSettings.ScalePropsWithAvatar ? bodyRig.HeightScaleRatio : 1f;
            Vector3 vanillaLossyScale = vanillaAttachBone.lossyScale;
            Vector3 adaptedLocalPos = Vector3.Scale(state.PropLocalPosition, vanillaLossyScale * heightRatio);

            // The offset is rotated by the hand rotation and added to the custom bone's position,
            // so the prop follows the custom hand's position and the vanilla or transferred
            // rotation.
            Vector3 tpWorldPos = bodyAttachInfo.Bone.position + activeHandRot * adaptedLocalPos;
            Quaternion tpWorldRot = activeHandRot * state.PropLocalRotation;

            tpProp.transform.SetPositionAndRotation(tpWorldPos, tpWorldRot);
            tpProp.transform.localScale = state.PropBaseLocalScale * heightRatio;

            // Non-hand attach points get the prop placement only.
            if (!isLeftAttach && !isRightAttach) return;

            // The off hand is the one the prop is not attached to.
            bool offHandIsLeft = isRightAttach;
            // For the local player, distance is measured against the first-person prop, in the
            // same space as the first-person hand map.
            GameObject detectionRoot = isLocal && state.PrimaryProp != null ? state.PrimaryProp : tpProp;
            // The local player reads the active arms map; remote players read the vanilla body
            // bones.
            Dictionary<string, Transform> fpSourceMap = isLocal ? ResolveActiveArmsBoneMap(state.CustomArmsSourceRoot) : vanillaBodyBones;

            string offHandKey = offHandIsLeft ? "hand.L" : "hand.R";
            if (!fpSourceMap.TryGetValue(offHandKey, out Transform? offHand) || offHand == null)
                return;

            float distToProp = ComputeClosestDistanceToProp(offHand.position, detectionRoot);
            // Worked example: a remote player with full-body weight 0 uses 1. The local player
            // uses the larger of its two weights.
            float activeWeight = isLocal ? Mathf.Max(fpWeight, tpWeight) : Mathf.Max(0.01f, (tpWeight > 0f ? tpWeight : 1.0f));
            float ikWeight = CustomSuitKinematicsMath.ComputeOffHandIkWeight(distToProp, activeWeight);
            if (ikWeight <= 0.001f) return;

            // The off hand's position relative to the detection prop is carried over to the same
            // relative spot on the third-person prop.
            Vector3 localHandInGrabber = detectionRoot.transform.InverseTransformPoint(offHand.position);
            Vector3 mappedHandPos = tpProp.transform.TransformPoint(localHandInGrabber);

            ApplyOffHandTwoBoneIk(bodyRig!, offHandIsLeft, mappedHandPos, ikWeight);
            if (shadowRig != null && shadowRig.Root != null)
                ApplyOffHandTwoBoneIk(shadowRig, offHandIsLeft, mappedHandPos, ikWeight);
        }

        /// <summary>
        /// Moves upper and lower arm toward a target hand position, blended by weight, while the
        /// hand keeps its world rotation. The locals named shBone and fbBone hold the upper and
        /// lower arm.
        /// </summary>
        private static void ApplyOffHandTwoBoneIk(CustomAvatarRigCache rig, bool isLeftArm, Vector3 targetHandWorldPos, float weight)
        {
            HumanBodyBones shBone = isLeftArm ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm;
            HumanBodyBones fbBone = isLeftArm ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm;
            HumanBodyBones hndBone = isLeftArm ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand;

            if (!rig.BonesByHuman.TryGetValue(shBone, out var shInfo) || shInfo.Bone == null ||
                !rig.BonesByHuman.TryGetValue(fbBone, out var fbInfo) || fbInfo.Bone == null ||
                !rig.BonesByHuman.TryGetValue(hndBone, out var hndInfo) || hndInfo.Bone == null)
                return;

            Quaternion preIkHandWorldRot = hndInfo.Bone.rotation;

            Vector3 shoulderPos = shInfo.Bone.position;
            Vector3 upperArmPos = fbInfo.Bone.position;
            Vector3 handNativePos = hndInfo.Bone.position;

            // The pole hint is the part of shoulder-to-elbow perpendicular to shoulder-to-hand, so
            // the elbow keeps bending to the same side. Example: shoulder (0,0,0), elbow
            // (0.3,-0.1,0) and hand (0.6,0,0) give a hint of (0,-0.1,0).
            Vector3 bindArmVec = handNativePos - shoulderPos;
            Vector3 bindPoleHintVec = Vector3.zero;
            if (bindArmVec.sqrMagnitude > 1e-6f)
            {
                Vector3 bindArmVecDir = bindArmVec.normalized;
                Vector3 shToEb = upperArmPos - shoulderPos;
                bindPoleHintVec = shToEb - Vector3.Dot(shToEb, bindArmVecDir) * bindArmVecDir;
            }

            // If the solver reports failure, the arm is left untouched.
            if (!CustomSuitKinematicsMath.SolveTwoBoneIkPositions(
                shoulderPos,
                upperArmPos,
                handNativePos,
                targetHandWorldPos,
                bindPoleHintVec,
                out Vector3 solvedElbowPos,
                out Vector3 solvedWristPos))
                return;

            // Upper arm aims at solved elbow (twist-free)
            Quaternion upperArmWorldRot = CustomSuitKinematicsMath.AimBoneSwing(
                shInfo.Bone.rotation,
                upperArmPos - shoulderPos,
                solvedElbowPos - shoulderPos);

            shInfo.Bone.rotation = Quaternion.Slerp(shInfo.Bone.rotation, upperArmWorldRot, weight);

            // Lower arm aims at solved wrist anchor (twist-free)
            Vector3 postUpperElbowPos = fbInfo.Bone.position;
            Vector3 postUpperHandPos = hndInfo.Bone.position;

            Quaternion lowerArmWorldRot = CustomSuitKinematicsMath.AimBoneSwing(
                fbInfo.Bone.rotation,
                postUpperHandPos - postUpperElbowPos,
                solvedWristPos - postUpperElbowPos);

            fbInfo.Bone.rotation = Quaternion.Slerp(fbInfo.Bone.rotation, lowerArmWorldRot, weight);

            // Preserve hand orientation (fingers and pitch are driven by other systems)
            hndInfo.Bone.rotation = preIkHandWorldRot;
        }

        /// <summary>
        /// Builds a rotation that re-expresses camera-relative bone rotations in a frame set by the
        /// player's yaw and a limited camera pitch, with extra downward pitch added. Example:
        /// looking 45 degrees down, forward.y is -0.707, so the pitch is 45. It is clamped to 35,
        /// and with an extra 4 the frame pitch is 39 degrees.
        /// </summary>
        private static Quaternion ComputeFpToTpFrameRotation(PlayerControllerB player, float extraPitchDownDeg)
        {
            if (player == null) return Quaternion.identity;

            Transform? fpCam = player.gameplayCamera != null ? player.gameplayCamera.transform : player.cameraContainerTransform;
            if (fpCam == null) return Quaternion.identity;

            Quaternion fpWorldRot = fpCam.rotation;
            float fpPitch = Mathf.Asin(Mathf.Clamp(-fpCam.forward.y, -0.85f, 0.85f)) * Mathf.Rad2Deg;
            float tpPitch = Mathf.Clamp(fpPitch, -35f, 35f);

            Quaternion tpFocusRot = Quaternion.Euler(tpPitch + extraPitchDownDeg, player.transform.eulerAngles.y, 0f);
            return tpFocusRot * Quaternion.Inverse(fpWorldRot);
        }

        /// <summary>
        /// Walks the arm chain parent-first, setting target = frame * firstPersonBone.rotation *
        /// BaseRot. A weight of 0.999 or more writes the target directly; lower weights slerp
        /// toward it. The outputs are the framed hand rotations without BaseRot, or identity when a
        /// source hand is missing.
        /// </summary>
        private static void TransferArmsPoseToCustomBody(
            CustomAvatarRigCache rig,
            Dictionary<string, Transform> fpArmMap,
            Quaternion armCarryFrame,
            Quaternion handAimFrame,
            float weight,
            out Quaternion transferredLeftHandVanillaWorldRot,
            out Quaternion transferredRightHandVanillaWorldRot)
        {
            transferredLeftHandVanillaWorldRot = Quaternion.identity;
            transferredRightHandVanillaWorldRot = Quaternion.identity;

            for (int i = 0; i < ArmChainBoneNames.Length; ++i)
            {
                string key = ArmChainBoneNames[i];
                if (!fpArmMap.TryGetValue(key, out Transform? fpBone) || fpBone == null)
                    continue;

                bool isHandOrFinger = key.StartsWith("hand.", StringComparison.Ordinal) || key.StartsWith("finger", StringComparison.Ordinal);
                Quaternion frame = isHandOrFinger ? handAimFrame : armCarryFrame;
                Quaternion activeWorldRot = frame * fpBone.rotation;

                // Recorded before the custom rig is checked, so the rotation is reported even when
                // this rig lacks the hand.
                if (key == "hand.L") transferredLeftHandVanillaWorldRot = activeWorldRot;
                else if (key == "hand.R") transferredRightHandVanillaWorldRot = activeWorldRot;

                if (!rig.BonesByLcName.TryGetValue(key, out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) tpInfo) || tpInfo.Bone == null)
                    continue;

                Quaternion targetRot = activeWorldRot * tpInfo.BaseRot;

                // The forearm receives part of the hand's twist, using the hand target computed
                // the same way the hand itself will be set later in this loop.
                if (key == "arm.L_lower" || key == "arm.R_lower")
                {
                    if (rig.TryGetWristTwistBind(key == "arm.L_lower", out Vector3 bindAxis, out Quaternion handInLowerBindRot))
                    {
                        string fingerKey = key == "arm.L_lower" ? "hand.L" : "hand.R";
                        if (fpArmMap.TryGetValue(fingerKey, out Transform? fpHand) && fpHand != null &&
                            rig.BonesByLcName.TryGetValue(fingerKey, out var tpHandInfo) && tpHandInfo.Bone != null)
                        {
                            Quaternion activeHandWorldRot = handAimFrame * fpHand.rotation * tpHandInfo.BaseRot;

                            // Distribute part of the hand's twist into the forearm.
                            targetRot = CustomSuitKinematicsMath.DistributeForearmTwist(
                                targetRot,
                                activeHandWorldRot,
                                handInLowerBindRot,
                                bindAxis,
                                0.55f);
                        }
                    }
                }

                tpInfo.Bone.rotation = weight >= 0.999f ? targetRot : Quaternion.Slerp(tpInfo.Bone.rotation, targetRot, weight);
            }
        }

        /// <summary>
        /// World rotations are copied parent-first with each bone's offset, and then a share of the
        /// wrist twist is moved into each forearm.
        /// </summary>
        private static void CopyArmRotationsToViewModel(CustomAvatarRigCache vmRig, Dictionary<string, Transform> sourceArmMap)
        {
            for (int i = 0; i < ArmChainBoneNames.Length; ++i)
            {
                string key = ArmChainBoneNames[i];
                if (!sourceArmMap.TryGetValue(key, out Transform? srcBone) || srcBone == null) continue;

                if (!vmRig.BonesByLcName.TryGetValue(key, out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) vmInfo) || vmInfo.Bone == null)
                    continue;

                vmInfo.Bone.rotation = srcBone.rotation * vmInfo.BaseRot;
            }

            ApplyViewModelWristTwist(vmRig, true);
            ApplyViewModelWristTwist(vmRig, false);
        }

        /// <summary>
        /// Rotating the forearm moves the hand, so the hand's copied world rotation is saved first
        /// and written back afterwards along with its bind local position.
        /// </summary>
        private static void ApplyViewModelWristTwist(CustomAvatarRigCache vmRig, bool isLeft)
        {
            string lowerKey = isLeft ? "arm.L_lower" : "arm.R_lower";
            string handKey = isLeft ? "hand.L" : "hand.R";

            if (!vmRig.TryGetWristTwistBind(isLeft, out Vector3 bindAxis, out Quaternion handInLowerBindRot))
                return;

            if (!vmRig.BonesByLcName.TryGetValue(lowerKey, out var lowerInfo) || lowerInfo.Bone == null ||
                !vmRig.BonesByLcName.TryGetValue(handKey, out var handInfo) || handInfo.Bone == null)
                return;

            // Save evaluated hand orientation to maintain absolute hand pitch/yaw without gimbal lock
            Quaternion handSourceWorldRot = handInfo.Bone.rotation;

            lowerInfo.Bone.rotation = CustomSuitKinematicsMath.DistributeForearmTwist(
                lowerInfo.Bone.rotation,
                handSourceWorldRot,
                handInLowerBindRot,
                bindAxis,
                0.55f);

            // Restore exact evaluated hand orientation and bind local position
            handInfo.Bone.localPosition = handInfo.BaseLocalPos;
            handInfo.Bone.rotation = handSourceWorldRot;
        }

        /// <summary>
        /// Rebuilds one view-model arm around the source hand and elbow, measured in camera space.
        /// Bone lengths are taken from the view model itself, and SolveStabilizedFirstPersonArmPose
        /// blends the current pose with the targets by weight. Missing source hand or lower arm, or
        /// missing view-model upper, lower or hand, returns without changes.
        /// </summary>
        private static void StabilizeFirstPersonViewModelArm(
            CustomAvatarRigCache vmRig,
            Dictionary<string, Transform> sourceArmMap,
            Transform cameraTransform,
            bool isLeft,
            float weight,
            bool lockHandToVanilla = false)
        {
            string shoulderKey = isLeft ? "shoulder.L" : "shoulder.R";
            string upperKey = isLeft ? "arm.L_upper" : "arm.R_upper";
            string lowerKey = isLeft ? "arm.L_lower" : "arm.R_lower";
            string handKey = isLeft ? "hand.L" : "hand.R";

            if (!sourceArmMap.TryGetValue(handKey, out Transform? srcHand) || srcHand == null ||
                !sourceArmMap.TryGetValue(lowerKey, out Transform? srcLower) || srcLower == null ||
                !vmRig.BonesByLcName.TryGetValue(upperKey, out var vmUpperInfo) || vmUpperInfo.Bone == null ||
                !vmRig.BonesByLcName.TryGetValue(lowerKey, out var vmLowerInfo) || vmLowerInfo.Bone == null ||
                !vmRig.BonesByLcName.TryGetValue(handKey, out var vmHandInfo) || vmHandInfo.Bone == null)
                return;

            // The shoulder is optional; when it is missing, the default tuple holds a null Bone.
            vmRig.BonesByLcName.TryGetValue(shoulderKey, out var vmShoulderInfo);

            // Rigidly lock detached bone distances to prevent sleeve over-extension or jitter
            vmLowerInfo.Bone.localPosition = vmLowerInfo.BaseLocalPos;
            vmHandInfo.Bone.localPosition = vmHandInfo.BaseLocalPos;

            // Worked example: a measured upper arm of 0.5 is clamped to 0.44, and a forearm of 0.1
            // is raised to 0.16.
            float armLen = Mathf.Clamp(Vector3.Distance(vmUpperInfo.Bone.position, vmLowerInfo.Bone.position), 0.16f, 0.44f);
            float forearmLen = Mathf.Clamp(Vector3.Distance(vmLowerInfo.Bone.position, vmHandInfo.Bone.position), 0.16f, 0.42f);

            // Targets are expressed in camera space, so the solver's result follows the camera
            // when converted back below.
            Vector3 tgtHandPos = cameraTransform.InverseTransformPoint(srcHand.position);
            Vector3 tgtElbowPos = cameraTransform.InverseTransformPoint(srcLower.position);

            CustomSuitKinematicsMath.FirstPersonArmTargets targets = CustomSuitKinematicsMath.ComputeFirstPersonArmTargets(
                tgtHandPos,
                tgtElbowPos,
                isLeft,
                forearmLen,
                armLen,
                lockHandToVanilla);

            Vector3 solvedShoulderPos = cameraTransform.TransformPoint(targets.ShoulderCamPos);
            Vector3 solvedUpperPos = cameraTransform.TransformPoint(targets.UpperArmCamPos);
            Vector3 solvedElbowPos = cameraTransform.TransformPoint(targets.ElbowCamPos);
            Vector3 solvedHandPos = cameraTransform.TransformPoint(targets.HandCamPos);

            Quaternion solvedHandRot = srcHand.rotation * vmHandInfo.BaseRot;

            bool hasShoulder = vmShoulderInfo.Bone != null;
            Vector3 shoulderPos = hasShoulder ? vmShoulderInfo.Bone!.position : Vector3.zero;
            Quaternion shoulderRot = hasShoulder ? vmShoulderInfo.Bone!.rotation : Quaternion.identity;
            Vector3 upperPos = vmUpperInfo.Bone.position;
            Vector3 lowerPos = vmLowerInfo.Bone.position;
            Vector3 handPos = vmHandInfo.Bone.position;
            Quaternion upperRot = vmUpperInfo.Bone.rotation;
            Quaternion lowerRot = vmLowerInfo.Bone.rotation;
            Quaternion handRot = vmHandInfo.Bone.rotation;

            // The upper arm follows the source upper arm when there is one, otherwise it keeps its
            // current rotation.
            sourceArmMap.TryGetValue(upperKey, out Transform? srcUpper);
            Quaternion solvedUpperRot = srcUpper != null ? srcUpper.rotation * vmUpperInfo.BaseRot : upperRot;

            Quaternion solvedLowerRot = srcLower.rotation * vmLowerInfo.BaseRot;
            // The forearm is first swung so its bind axis points at the solved hand, then given
            // its share of the hand twist.
            if (vmRig.TryGetWristTwistBind(isLeft, out Vector3 bindAxis, out Quaternion handInLowerBindRot))
            {
                solvedLowerRot = CustomSuitKinematicsMath.DistributeForearmTwist(
                    CustomSuitKinematicsMath.AimBoneSwingFromBase(solvedLowerRot, bindAxis, solvedHandPos - solvedElbowPos),
                    solvedHandRot,
                    handInLowerBindRot,
                    bindAxis,
                    0.55f);
            }

            CustomSuitKinematicsMath.StabilizedFirstPersonArmPose solved = CustomSuitKinematicsMath.SolveStabilizedFirstPersonArmPose(
                hasShoulder,
                shoulderPos,
                shoulderRot,
                upperPos,
                upperRot,
                lowerPos,
                lowerRot,
                handPos,
                handRot,
                solvedUpperRot,
                solvedLowerRot,
                solvedHandRot,
                solvedShoulderPos,
                solvedUpperPos,
                solvedElbowPos,
                solvedHandPos,
                weight);

            if (hasShoulder)
            {
                vmShoulderInfo.Bone!.SetPositionAndRotation(solved.ShoulderWorldPos, solved.ShoulderWorldRot);
            }

            vmUpperInfo.Bone.SetPositionAndRotation(solved.UpperWorldPos, solved.UpperWorldRot);
            // Lower arm and hand get their bind local positions back, so only their solved
            // rotations change the arm's shape.
            vmLowerInfo.Bone.localPosition = vmLowerInfo.BaseLocalPos;
            vmLowerInfo.Bone.rotation = solved.LowerWorldRot;
            vmHandInfo.Bone.localPosition = vmHandInfo.BaseLocalPos;
            vmHandInfo.Bone.rotation = solved.HandWorldRot;

            // Fingers are copied last because the hand's rotation was just replaced.
            CopyHandFingerRotations(vmRig, sourceArmMap, isLeft);
        }

        /// <summary>
        /// Finger-only version of ApplySessionAdaptations. The local player copies first-person
        /// fingers to the view model, and to the body when full-body weight is zero; a positive
        /// full-body weight blends vanilla body fingers instead.
        /// </summary>
        internal void SyncFingersOnly(ActiveCustomSuitSessionState state)
        {
            bool isLocal = IsLocalPlayer(player);
            float fpWeight = Mathf.Clamp01(state.FirstPersonArmsWeight);
            float tpWeight = Mathf.Clamp01(state.FullBodyWeight);

            if (isLocal && fpWeight > 0.001f)
            {
                EnforceVanillaArmsHiddenForCustomViewModel();
                Dictionary<string, Transform> sourceArmMap = ResolveActiveArmsBoneMap(state.CustomArmsSourceRoot);
                if (sourceArmMap.Count > 0)
                {
                    if (HasActiveViewModel)
                    {
                        CopyHandFingerRotations(viewModelRig!, sourceArmMap, true);
                        CopyHandFingerRotations(viewModelRig!, sourceArmMap, false);
                    }

                    if (HasActiveBodyModel && tpWeight <= 0.001f)
                    {
                        Quaternion handAimFrame = ComputeFpToTpFrameRotation(player, 4.0f);
                        TransferFingersWithAimFrame(bodyRig!, sourceArmMap, handAimFrame, fpWeight);
                        if (shadowRig != null && shadowRig.Root != null)
                            TransferFingersWithAimFrame(shadowRig, sourceArmMap, handAimFrame, fpWeight);
                    }
                }
            }

            if (HasActiveBodyModel && tpWeight > 0.001f)
            {
                SyncBodyFingersFromVanillaMetarig(bodyRig, tpWeight);
                SyncBodyFingersFromVanillaMetarig(shadowRig, tpWeight);
            }
        }

        /// <summary>
        /// Copies the vanilla body's finger world rotations onto a rig with its offsets, blended by
        /// weight. Distal curls are then derived for both hands.
        /// </summary>
        private void SyncBodyFingersFromVanillaMetarig(CustomAvatarRigCache? rig, float weight = 1f)
        {
            if (rig == null || rig.Root == null || vanillaBodyBones.Count == 0)
                return;
            float blend = Mathf.Clamp01(weight);
            if (blend <= 0.001f)
                return;

            for (int i = 0; i < FingerBoneNames.Length; ++i)
            {
                string key = FingerBoneNames[i];
                if (!vanillaBodyBones.TryGetValue(key, out Transform? vanillaBone) || vanillaBone == null)
                    continue;
                if (!rig.BonesByLcName.TryGetValue(key, out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) tpInfo) || tpInfo.Bone == null)
                    continue;

                Quaternion target = vanillaBone.rotation * tpInfo.BaseRot;
                tpInfo.Bone.rotation = blend >= 0.999f ? target : Quaternion.Slerp(tpInfo.Bone.rotation, target, blend);
            }

            PropagateDistalFingerCurls(rig, false, false, blend);
        }

        /// <summary>
        /// Same as the finger part of TransferArmsPoseToCustomBody, with the first-person rotations
        /// carried by the hand aim frame.
        /// </summary>
        private static void TransferFingersWithAimFrame(
            CustomAvatarRigCache rig,
            Dictionary<string, Transform> fpSourceMap,
            Quaternion handAimFrame,
            float weight)
        {
            for (int i = 0; i < FingerBoneNames.Length; ++i)
            {
                string key = FingerBoneNames[i];
                if (!fpSourceMap.TryGetValue(key, out Transform? fpBone) || fpBone == null)
                    continue;
                if (!rig.BonesByLcName.TryGetValue(key, out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) tpInfo) || tpInfo.Bone == null)
                    continue;

                Quaternion rot = handAimFrame * fpBone.rotation * tpInfo.BaseRot;
                tpInfo.Bone.rotation = weight >= 0.999f ? rot : Quaternion.Slerp(tpInfo.Bone.rotation, rot, weight);
            }

            PropagateDistalFingerCurls(rig, false, false, weight);
        }

        /// <summary>
        /// Always applies at full weight, resets each finger's local position, and derives distal
        /// curls for the chosen hand only.
        /// </summary>
        private static void CopyHandFingerRotations(
            CustomAvatarRigCache targetRig,
            Dictionary<string, Transform> sourceArmMap,
            bool isLeft)
        {
            // The left hand reads FingerBoneNames 0 to 9 and the right hand 10 to 19.
            int startIndex = isLeft ? 0 : 10;
            int endIndex = startIndex + 10;

            for (int i = startIndex; i < endIndex; ++i)
            {
                string key = FingerBoneNames[i];
                if (!sourceArmMap.TryGetValue(key, out Transform? srcBone) || srcBone == null)
                    continue;
                if (!targetRig.BonesByLcName.TryGetValue(key, out (Transform Bone, Quaternion BaseRot, Vector3 BaseLocalPos) targetInfo) || targetInfo.Bone == null)
                    continue;

                targetInfo.Bone.localPosition = targetInfo.BaseLocalPos;
                targetInfo.Bone.rotation = srcBone.rotation * targetInfo.BaseRot;
            }

            PropagateDistalFingerCurls(targetRig, true, isLeft, 1f);
        }

        /// <summary>
        /// Distal bones are not in BodyBoneMap, so their local rotation is computed from the
        /// intermediate bone's local rotation and the distal bone's rest rotation. Local positions
        /// are reset first.
        /// </summary>
        private static void PropagateDistalFingerCurls(CustomAvatarRigCache? rig, bool filterHand, bool isLeft, float weight)
        {
            if (rig == null || rig.DistalFingerLinks.Count == 0 || weight <= 0.001f)
                return;

            for (int i = 0; i < rig.DistalFingerLinks.Count; ++i)
            {
                var link = rig.DistalFingerLinks[i];
                if (filterHand && link.IsLeft != isLeft) continue;
                if (link.InterBone == null || link.DistalBone == null) continue;

                link.DistalBone.localPosition = link.BaseLocalPos;
                Quaternion targetLocalRot = CustomSuitKinematicsMath.ComputeDistalCurlLocalRotation(link.InterBone.localRotation, link.BaseRot, 0.65f);
                link.DistalBone.localRotation = weight >= 0.999f ? targetLocalRot : Quaternion.Slerp(link.DistalBone.localRotation, targetLocalRot, weight);
            }
        }

        /// <summary>
        /// Takes the smaller of the distance to the prop's pivot and the distance to each enabled,
        /// active child renderer's bounds. A hand inside a renderer's bounds gives 0, and a null
        /// prop gives float.MaxValue.
        /// </summary>
        private static float ComputeClosestDistanceToProp(Vector3 handPos, GameObject? propRoot)
        {
            if (propRoot == null) return float.MaxValue;

            float minDist = Vector3.Distance(handPos, propRoot.transform.position);
            Renderer[] renderers = propRoot.GetComponentsInChildren<Renderer>(false);

            for (int i = 0; i < renderers.Length; ++i)
            {
                Renderer r = renderers[i];
                if (r == null || !r.enabled) continue;

                Vector3 closest = r.bounds.ClosestPoint(handPos);
                float dist = Vector3.Distance(handPos, closest);
                if (dist < minDist)
                {
                    minDist = dist;
                }
            }

            return minDist;
        }

        /// <summary>
        /// Returns the shared dictionary itself rather than a copy. The dedicated map is rebuilt
        /// only when a different root reference arrives.
        /// </summary>
        private Dictionary<string, Transform> ResolveActiveArmsBoneMap(Transform? dedicatedSourceRoot)
        {
            if (dedicatedSourceRoot == null)
                return vanillaArmsBones;

            if (!ReferenceEquals(dedicatedSourceRoot, cachedDedicatedRoot))
            {
                cachedDedicatedRoot = dedicatedSourceRoot;
                dedicatedArmsBones.Clear();
                PopulateArmBonesRecursive(dedicatedSourceRoot, dedicatedArmsBones);
            }

            return dedicatedArmsBones;
        }

        /// <summary>
        /// Each lookup is rebuilt only when its root reference changes, as when the animator or
        /// arms metarig is replaced.
        /// </summary>
        private void RefreshVanillaBoneLookup()
        {
            Transform? currentBodyRoot = player.playerBodyAnimator != null ? player.playerBodyAnimator.transform : null;
            if (!ReferenceEquals(currentBodyRoot, cachedBodyRoot))
            {
                cachedBodyRoot = currentBodyRoot;
                vanillaBodyBones.Clear();
                bodySpine003 = null;
                if (currentBodyRoot != null)
                {
                    bodySpine003 = currentBodyRoot.Find("spine/spine.001/spine.002/spine.003");
                    PopulateAllBonesByName(currentBodyRoot, player.playerModelArmsMetarig, vanillaBodyBones);
                }
            }

            Transform? currentArmsRoot = player.playerModelArmsMetarig;
            if (!ReferenceEquals(currentArmsRoot, cachedArmsRoot))
            {
                cachedArmsRoot = currentArmsRoot;
                vanillaArmsBones.Clear();
                armsSpine003 = null;
                if (currentArmsRoot != null)
                {
                    // Tries a direct child named spine.003 first, then a depth-first search.
                    armsSpine003 = currentArmsRoot.Find("spine.003") ?? FindSpine003(currentArmsRoot);
                    PopulateArmBonesRecursive(currentArmsRoot, vanillaArmsBones);
                }
            }
        }

        /// <summary>
        /// Drops the provider component when its IsActive reads false or throws, then picks the
        /// first active component on the player. With none found, all rigs are restored and
        /// cleared. Otherwise each rig cache is rebuilt when its live root differs, restoring the
        /// old rig's positions first.
        /// </summary>
        private void RefreshModelReplacementApi()
        {
            if (mrBodyReplacementBaseType == null) return;

            if (mrBodyComponent != null && mrIsActiveField != null)
            {
                try
                {
                    object? val = mrIsActiveField.GetValue(mrBodyComponent);
                    if (val is bool active && !active)
                    {
                        mrBodyComponent = null;
                    }
                }
                catch
                {
                    mrBodyComponent = null;
                }
            }

            if (mrBodyComponent == null)
            {
                Component[] comps = player.GetComponents(mrBodyReplacementBaseType);
                for (int i = 0; i < comps.Length; ++i)
                {
                    Component c = comps[i];
                    if (c == null) continue;

                    if (mrIsActiveField != null)
                    {
                        // A component whose IsActive value is not a bool is treated as active.
                        object? val = mrIsActiveField.GetValue(c);
                        if (val is bool active && !active) continue;
                    }

                    mrBodyComponent = c;
                    break;
                }
            }

            // Looked up once and never cleared.
            if (mrViewStateComponent == null && mrViewStateManagerType != null)
            {
                mrViewStateComponent = player.GetComponent(mrViewStateManagerType);
            }

            if (mrBodyComponent == null)
            {
                RestoreAllBindLocalPositions();
                bodyRig = null;
                shadowRig = null;
                viewModelRig = null;
                return;
            }

            GameObject? liveRoot = mrReplacementModelField?.GetValue(mrBodyComponent) as GameObject;
            if (!ReferenceEquals(bodyRig?.Root, liveRoot))
            {
                bodyRig?.RestoreArmChainBindLocalPositions();
                bodyRig = liveRoot != null ? new CustomAvatarRigCache(liveRoot) : null;
            }

            GameObject? liveShadow = mrReplacementShadowField?.GetValue(mrBodyComponent) as GameObject;
            if (!ReferenceEquals(shadowRig?.Root, liveShadow))
            {
                shadowRig?.RestoreArmChainBindLocalPositions();
                shadowRig = liveShadow != null ? new CustomAvatarRigCache(liveShadow) : null;
            }

            GameObject? liveViewModel = mrReplacementViewModelField?.GetValue(mrBodyComponent) as GameObject;
            if (!ReferenceEquals(viewModelRig?.Root, liveViewModel))
            {
                viewModelRig?.RestoreArmChainBindLocalPositions();
                // The view-model cache is given the current vanilla arms references, which drive
                // its shoulder calibration.
                viewModelRig = liveViewModel != null ? new CustomAvatarRigCache(liveViewModel, armsSpine003, vanillaArmsBones) : null;
            }
        }

        /// <summary>
        /// Finds the VRM manager once, then looks up this player's entry by playerSteamId in its
        /// Instances dictionary. The body rig is rebuilt when the entry's root changes. A missing
        /// entry leaves the existing rig in place.
        /// </summary>
        private void RefreshBetterLethalVrm()
        {
            if (betterVrmManagerType == null || betterVrmInstancesField == null) return;

            if (betterVrmManager == null)
            {
                betterVrmManager = UnityEngine.Object.FindObjectOfType(betterVrmManagerType) as Component;
            }

            if (betterVrmManager == null) return;

            try
            {
                object? dictObj = betterVrmInstancesField.GetValue(betterVrmManager);
                if (dictObj is IDictionary instances && instances.Contains(player.playerSteamId))
                {
                    betterVrmEntry = instances[player.playerSteamId];
                    Component? instanceWrapper = betterVrmEntry != null ? betterVrmInstanceObjField?.GetValue(betterVrmEntry) as Component : null;
                    GameObject? liveRoot = instanceWrapper != null ? instanceWrapper.gameObject : null;

                    if (!ReferenceEquals(bodyRig?.Root, liveRoot))
                    {
                        bodyRig?.RestoreArmChainBindLocalPositions();
                        bodyRig = liveRoot != null ? new CustomAvatarRigCache(liveRoot) : null;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Depth-first search that returns the first transform named exactly spine.003.
        /// </summary>
        private static Transform? FindSpine003(Transform? root)
        {
            if (root == null) return null;
            if (string.Equals(root.name, "spine.003", StringComparison.Ordinal)) return root;

            for (int i = 0; i < root.childCount; ++i)
            {
                Transform? found = FindSpine003(root.GetChild(i));
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order fill where the first transform with a given name wins. The
        /// excluded branch and its children are skipped.
        /// </summary>
        private static void PopulateAllBonesByName(Transform? current, Transform? excludedBranch, Dictionary<string, Transform> target)
        {
            if (current == null || ReferenceEquals(current, excludedBranch)) return;
            if (!target.ContainsKey(current.name)) target[current.name] = current;

            for (int i = 0; i < current.childCount; ++i)
            {
                PopulateAllBonesByName(current.GetChild(i), excludedBranch, target);
            }
        }

        /// <summary>
        /// Fills the whole subtree with no exclusion. Names are normalized and the first transform
        /// with a normalized name wins.
        /// </summary>
        private static void PopulateArmBonesRecursive(Transform? current, Dictionary<string, Transform> target)
        {
            if (current == null) return;

            string key = NormalizeArmBoneAlias(current.name);
            if (!target.ContainsKey(key))
            {
                target[key] = current;
            }

            for (int i = 0; i < current.childCount; ++i)
            {
                PopulateArmBonesRecursive(current.GetChild(i), target);
            }
        }

        /// <summary>
        /// Maps alternate upper and lower arm names onto the keys used by ArmChainBoneNames. Any
        /// other name is returned unchanged.
        /// </summary>
        private static string NormalizeArmBoneAlias(string? rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return string.Empty;

            switch (rawName)
            {
                case "upper_arm.L":
                case "arm.L":
                    return "arm.L_upper";
                case "forearm.L":
                    return "arm.L_lower";
                case "upper_arm.R":
                case "arm.R":
                    return "arm.R_upper";
                case "forearm.R":
                    return "arm.R_lower";
                default:
                    return rawName;
            }
        }
    }

    /// <summary>
    /// Matches the last path segment case-insensitively. Example: a path ending in hand.L gives
    /// LeftHand with isLeftHand true. Either item-holder name maps to the right hand. A path ending
    /// in a slash is compared whole.
    /// </summary>
    internal static bool TryMapBoneNameToHumanBone(string boneNameOrPath, out HumanBodyBones humanBone, out bool isLeftHand, out bool isRightHand)
    {
        humanBone = HumanBodyBones.LastBone;
        isLeftHand = false;
        isRightHand = false;

        if (string.IsNullOrWhiteSpace(boneNameOrPath)) return false;

        string leafName = boneNameOrPath;
        int lastSlash = leafName.LastIndexOf('/');
        if (lastSlash >= 0 && lastSlash + 1 < leafName.Length)
            leafName = leafName.Substring(lastSlash + 1);

        if (string.Equals(leafName, "ServerItemHolder", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(leafName, "LocalItemHolder", StringComparison.OrdinalIgnoreCase))
        {
            humanBone = HumanBodyBones.RightHand;
            isRightHand = true;
            return true;
        }

        for (int i = 0; i < BodyBoneMap.Length; ++i)
        {
            if (string.Equals(BodyBoneMap[i].LcName, leafName, StringComparison.OrdinalIgnoreCase))
            {
                humanBone = BodyBoneMap[i].HumanBone;
                isLeftHand = humanBone == HumanBodyBones.LeftHand;
                isRightHand = humanBone == HumanBodyBones.RightHand;
                return true;
            }
        }

        return false;
    }
}
