// Stand-in for Photon PUN (PhotonUnityNetworking.dll), which is not served by any registry: only
// whether this client is the room's master client, which the host sets when it joins a room.
namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; }
    }
}
