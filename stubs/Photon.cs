// Stand-in for Photon PUN (Photon.Pun), the game's network service: a PhotonView prints each RPC that it would send.
using System;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        Others
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine("[PhotonView " + ViewID + "] RPC " + methodName + " to " + target + ": " + string.Join(", ", parameters));
        }
    }
}
