// Stand-in for ModelReplacementAPI: suit registration, body replacement, view model, avatar updater, mesh helper.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Scripts;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        static SuitWatcher watcher;

        public static void RegisterSuitModelReplacement(string suitName, Type type)
        {
            suits[suitName] = type;
            if (!watcher) watcher = new GameObject("ModelReplacementAPI").AddComponent<SuitWatcher>();
        }

        // Each frame, gives every player the body replacement registered for the suit they wear.
        class SuitWatcher : MonoBehaviour
        {
            void Update()
            {
                StartOfRound round = StartOfRound.Instance;
                if (!round) return;
                List<UnlockableItem> list = round.unlockablesList.unlockables;
                foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    if (!p) continue;
                    int id = p.currentSuitID;
                    suits.TryGetValue(id >= 0 && id < list.Count ? list[id]?.unlockableName ?? "" : "", out Type want);
                    BodyReplacementBase body = p.GetComponent<BodyReplacementBase>();
                    if (body && body.GetType() == want) continue;
                    if (body) Destroy(body);
                    if (want != null) p.gameObject.AddComponent(want);
                }
            }
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        protected GameObject replacementModel;
        private GameObject replacementModelShadow, replacementViewModel, replacementDeadBody;
        public ViewModelUpdater viewModelAvatar = new ViewModelUpdater();
        private AvatarUpdater avatar = new AvatarUpdater();

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected abstract void AddModelScripts();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            GameObject model = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(model);
            avatar.AssignModelReplacement(gameObject, replacementModel);
            AddModelScripts();
            replacementModelShadow = Instantiate(model);
            foreach (Renderer r in replacementModelShadow.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            replacementViewModel = MeshHelper.ConvertModelToViewModel(Instantiate(model));
            viewModelAvatar.AssignViewModelReplacement(gameObject, replacementViewModel);
        }

        protected void LateUpdate()
        {
            avatar.UpdateModel();
            replacementModelShadow.transform.SetPositionAndRotation(replacementModel.transform.position, replacementModel.transform.rotation);
            viewModelAvatar.UpdateViewModel();
            if (controller.isPlayerDead && controller.deadBody && !replacementDeadBody) replacementDeadBody = LoadRagdollReplacement();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected GameObject LoadRagdollReplacement()
        {
            GameObject ragdoll = Instantiate(replacementModel);
            ragdoll.transform.SetParent(controller.deadBody.transform, false);
            ragdoll.transform.localPosition = Vector3.zero;
            ragdoll.transform.localRotation = Quaternion.identity;
            return ragdoll;
        }

        protected void OnDestroy()
        {
            foreach (GameObject o in new[] { replacementModel, replacementModelShadow, replacementViewModel, replacementDeadBody }) if (o) Destroy(o);
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class AvatarUpdater
    {
        private GameObject replacement;
        private SkinnedMeshRenderer playerModelRenderer;
        private Transform player;

        public void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            this.player = player.transform;
            playerModelRenderer = player.GetComponent<PlayerControllerB>().thisPlayerModel;
            this.replacement = replacement;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateModel()
        {
            // The stub only moves the whole replacement to the player's root position and rotation
            // each frame; ModelReplacementAPI's AvatarUpdater poses every bone of the replacement
            // after the matching bone of the player's rig.
            replacement.transform.SetPositionAndRotation(player.position, player.rotation);
        }
    }
}

namespace ModelReplacement.Scripts
{
    public static class MeshHelper
    {
        // First person: the view model casts no shadow (the body's shadow copy does).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject ConvertModelToViewModel(GameObject model)
        {
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
            return model;
        }
    }
}

namespace ModelReplacement.Scripts.Player
{
    public class ViewModelUpdater
    {
        public GameObject replacementViewModel;
        private PlayerControllerB player;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignViewModelReplacement(GameObject player, GameObject viewModel)
        {
            this.player = player.GetComponent<PlayerControllerB>();
            replacementViewModel = viewModel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateViewModel()
        {
            Transform rig = player.playerModelArmsMetarig;
            replacementViewModel.transform.SetPositionAndRotation(rig.position, rig.rotation);
        }
    }
}
