/*
 * Forwards Photon's joined-room and player-property callbacks, plus Unity's per-frame Update, to
 * the static PairShuffle and RoleSwap handlers. Each call is wrapped so that an exception goes to
 * Guard.Report under the handler's name and does not escape the Unity or Photon callback.
 */
using Photon.Pun;
using Photon.Realtime;

namespace BetterCoop.Features
{
    internal sealed class PairShuffleLink : MonoBehaviourPunCallbacks
    {
        public override void OnJoinedRoom()
        {
            try { PairShuffle.OnJoinedRoom(); }
            catch (System.Exception fault) { Guard.Report("PairShuffle.OnJoinedRoom", fault); }
        }

        public override void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
        {
            try { RoleSwap.OnRequestChanged(targetPlayer, changedProps); }
            catch (System.Exception fault) { Guard.Report("RoleSwap.OnRequestChanged", fault); }
        }

        private void Update()
        {
            try { PairShuffle.Tick(); }
            catch (System.Exception fault) { Guard.Report("PairShuffle.Tick", fault); }
        }
    }
}
