using UnityEngine;
using UnityEngine.Scripting;

namespace Uncover
{
    // Throttle state lives in the action data, which is per holding entity - a field on
    // the action itself would be shared by every player.
    [Preserve]
    public class UncoverKitActionData : ItemActionData
    {
        /// <summary>
        /// Far enough in the past that the first use is never throttled.
        /// </summary>
        public float LastUseTime = -999f;

        public UncoverKitActionData(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction) { }
    }

    // Primary action: with no progress saved this starts the reveal, while one is running
    // or paused it toggles it.
    [Preserve]
    public class ItemActionUncoverMapKit : ItemAction
    {
        const float Cooldown = 0.75f;

        /// <summary>
        /// ExecuteAction's cast depends on this override producing UncoverKitActionData.
        /// </summary>
        public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction) =>
            new UncoverKitActionData(_invData, _indexInEntityOfAction);

        public override void ExecuteAction(ItemActionData _actionData, bool _bReleased) {
            if (_bReleased)
                return;   // acts on press only

            var data = (UncoverKitActionData)_actionData;
            if (Time.time - data.LastUseTime < Cooldown)
                return;   // one accepted use per window; taps inside it are ignored, not queued
            // Stamped before the holder check, so a use rejected for a non-local holder still
            // starts the cooldown.
            data.LastUseTime = Time.time;

            var player = data.invData.holdingEntity as EntityPlayerLocal;
            if (player == null)
                return;

            Use(player, Request);
        }

        public override bool IsActionRunning(ItemActionData _actionData) => false;

        // Overridden by the status variant.
        protected virtual UncoverRequest Request => UncoverRequest.Toggle;

        // Shared with the status subclass.
        internal static void Use(EntityPlayerLocal _player, UncoverRequest _request) {
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null)
                return;

            // A client has no job of its own: the server owns the run and reports back.
            if (!cm.IsServer) {
                cm.SendToServer(NetPackageManager.GetPackage<NetPackageUncoverRequest>().Setup(_request), false);
                return;
            }

            // A host or single player acts on UncoverProcess directly.
            string message = _request == UncoverRequest.Status ? LocalStatus() : LocalToggle();
            if (!string.IsNullOrEmpty(message))
                GameManager.ShowTooltip(_player, message, false, false, 0f);
        }

        static string LocalToggle() {
            // Running -> pause. Anything with progress behind it (paused, or cut short by a
            // restart or an interruption) -> resume. Nothing -> start fresh.
            if (UncoverProcess.IsRunning) {
                // If the pause fails, its reason is shown and the HUD hint is left unchanged.
                if (!UncoverProcess.Pause(out string why))
                    return why;
                UncoverHud.PausedHint = "Paused — use the Map Uncover Kit to resume";
                return "Map uncover paused. Use the kit again to resume.";
            }

            // Progress from this session or from disk is resumed. The kit starts fresh only when
            // there is neither, whereas the console asks first.
            if (UncoverProcess.PausedInSession || UncoverProcess.HasSavedProgress) {
                if (!UncoverProcess.Resume(out string why))
                    return why;
                return "Resuming map uncover. Use the kit again to pause.";
            }

            if (!UncoverProcess.StartFresh(out string fail))
                return fail;
            return "Uncovering the whole map. Use the kit again to pause.";
        }

        static string LocalStatus() {
            if (UncoverProcess.IsRunning)
                return "Map uncover is running. Use the kit to pause it.";
            if (UncoverProcess.PausedInSession || UncoverProcess.HasSavedProgress)
                return $"Map uncover is paused at {UncoverProcess.SavedPercent}%. Use the kit to resume.";
            return "Use the kit (primary action) to uncover your whole map.";
        }
    }

    [Preserve]
    public class ItemActionUncoverMapKitStatus : ItemActionUncoverMapKit
    {
        /// <summary>
        /// Keeps the press-only and cooldown handling; only the request differs.
        /// </summary>
        protected override UncoverRequest Request => UncoverRequest.Status;
    }
}
